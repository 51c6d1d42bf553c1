/*
 * Sets up process-wide Serilog output to a daily rolling file under local application data, and
 * attaches handlers that log crashes and unobserved task faults. Initialize checks a flag, then
 * checks it again under a shared lock, so repeated or concurrent calls build the logger only once.
 * It then registers the handlers under their own flag.
 */
using Serilog;
using Serilog.Events;

namespace Pelrenor.Plugin.AutoCAD;

internal static class PluginLogging
{
    private static readonly object Sync = new();
    /// <summary>
    /// Volatile so that the check made outside the lock sees the value another thread wrote inside
    /// it.
    /// </summary>
    private static volatile bool _initialized;
    private static bool _exceptionHandlersRegistered;

    public static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Pelrenor",
        "logs");

    /// <summary>
    /// With daily rolling, Serilog inserts a date stamp after the hyphen, so each day gets its own
    /// file.
    /// </summary>
    public static string LogFilePath => Path.Combine(LogDirectory, "pelrenor-.log");

    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        lock (Sync)
        {
            if (_initialized)
            {
                return;
            }

            Directory.CreateDirectory(LogDirectory);
            // Keeps seven files, each capped at 1024 * 1024 * 1024 = 1,073,741,824 bytes before
            // rolling to a new file. Microsoft and System.Net.Http sources log only at Warning and
            // above.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .MinimumLevel.Override("System.Net.Http", LogEventLevel.Warning)
                .Enrich.FromLogContext()
                .Enrich.WithProperty("Application", "Pelrenor.Plugin.AutoCAD")
                .WriteTo.File(
                    LogFilePath,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollOnFileSizeLimit: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
            // Set only after the logger is built, so if CreateDirectory or the configuration
            // throws, the flag stays false and the next call tries again.
            _initialized = true;
        }

        RegisterExceptionHandlers();
        Log.Debug("AutoCAD plugin logging initialized. Log path: {LogPath}", LogFilePath);
    }

    private static void RegisterExceptionHandlers()
    {
        lock (Sync)
        {
            if (_exceptionHandlersRegistered)
            {
                return;
            }

            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            _exceptionHandlersRegistered = true;
        }
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            if (e.ExceptionObject is Exception exception)
            {
                Log.Fatal(exception, "Unhandled exception escaped the AutoCAD plugin boundary. IsTerminating={IsTerminating}", e.IsTerminating);
            }
            else
            {
                Log.Fatal("Unhandled non-Exception object escaped the AutoCAD plugin boundary. IsTerminating={IsTerminating}: {ExceptionObject}", e.IsTerminating, e.ExceptionObject);
            }

            // Flushes buffered events to disk, because the process may end right after this
            // handler returns.
            Log.CloseAndFlush();
        }
        catch
        {
            // Never suppress the original AppDomain failure because logging also failed.
        }
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            Log.Error(e.Exception, "Unobserved task exception in the AutoCAD plugin");
            // Marks the exception observed so the runtime does not escalate it under its
            // unobserved-exception policy.
            e.SetObserved();
        }
        catch
        {
            // Keep the task scheduler intact if diagnostic logging itself cannot run.
        }
    }
}
