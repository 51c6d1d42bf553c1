/*
 * Builds one Serilog logger from the caller's level and console flag and installs it as the static
 * Log.Logger, replacing any earlier logger, so it is meant to run once at startup.
 */
using Serilog;
using Serilog.Events;

namespace Pelrenor.Core.Infrastructure;

/// <summary>
/// Process-wide Serilog setup for Pelrenor programs: a daily file under
/// LocalApplicationData/Pelrenor/logs (7 kept) and, when asked, the console. Console output goes to
/// stderr, so a program's own stdout stays readable.
/// </summary>
public static class LoggingConfig
{
    public static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Pelrenor",
        "logs");

    public static void Initialize(string applicationName, LogEventLevel minimumLevel, bool writeToConsole)
    {
        const string template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}";
        Directory.CreateDirectory(LogDirectory);
        // The overrides keep Microsoft and System.Net.Http sources at Warning even when
        // minimumLevel is Debug; rolling by day inserts the date between the dash and .log in each
        // file name.
        var configuration = new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("Application", applicationName)
            .WriteTo.File(
                Path.Combine(LogDirectory, applicationName + "-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                outputTemplate: template);
        if (writeToConsole)
        {
            // Verbose is the lowest level, so every console event goes to stderr.
            configuration = configuration.WriteTo.Console(outputTemplate: template, standardErrorFromLevel: LogEventLevel.Verbose);
        }

        Log.Logger = configuration.CreateLogger();
        // Only written when minimumLevel is Debug or lower.
        Log.Debug("{Application} logging initialized. Log directory: {LogDirectory}", applicationName, LogDirectory);
    }
}
