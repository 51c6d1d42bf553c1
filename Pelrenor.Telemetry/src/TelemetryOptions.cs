/*
 * Builds the settings for a telemetry client by merging environment variables, a
 * configs/telemetry.json found near the base directory, and the version of the releasing assembly.
 * Load is the entry point; ResolveDsn and LoadInstalledConfig supply its DSN and file values. The
 * record is immutable, and TelemetryController derives changed copies with a with-expression.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrenor.Telemetry;

public sealed record TelemetryOptions
{
    public const string DefaultDsn =
        "https://<public-key>@<organization>.ingest.sentry.io/<project-id>";

    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Initialized only to satisfy nullability; Load always sets it through ResolveDsn.
    /// </summary>
    public string Dsn { get; init; } = null!;

    public string Environment { get; init; } = "development";

    public string Release { get; init; } = "pelrenor@0.0.0";

    public string Component { get; init; } = "unknown";

    public string Host { get; init; } = "unknown";

    public string? CadVersion { get; init; }

    public string TargetFramework { get; init; } = "unknown";

    public static TelemetryOptions Load(
        string baseDirectory,
        bool enabled,
        string component,
        string host,
        Assembly releaseAssembly,
        string targetFramework,
        string? cadVersion = null)
    {
        var installedConfig = LoadInstalledConfig(baseDirectory);
        var dsn = ResolveDsn(System.Environment.GetEnvironmentVariable("TW_SENTRY_DSN"), installedConfig?.Dsn);
        // Unlike the DSN, only null falls through here, so an empty TW_SENTRY_ENVIRONMENT is used
        // as is.
        var environment = System.Environment.GetEnvironmentVariable("TW_SENTRY_ENVIRONMENT")
            ?? installedConfig?.Environment
            ?? "development";

        var releaseVersion = releaseAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                             ?.InformationalVersion
                             ?.Split('+')[0]
            ?? releaseAssembly.GetName().Version?.ToString()
            ?? "0.0.0";

        return new TelemetryOptions
        {
            Enabled = enabled,
            Dsn = dsn,
            Environment = environment,
            Release = "pelrenor@" + releaseVersion,
            Component = component,
            Host = host,
            CadVersion = cadVersion,
            TargetFramework = targetFramework,
        };
    }

    internal static string ResolveDsn(string? environmentDsn, string? installedDsn)
    {
        // Precedence is environment variable, then installed file, then DefaultDsn; a blank or
        // whitespace value counts as absent at each step.
        if (!string.IsNullOrWhiteSpace(environmentDsn))
        {
            return environmentDsn;
        }

        if (!string.IsNullOrWhiteSpace(installedDsn))
        {
            return installedDsn;
        }

        return DefaultDsn;
    }

    private static InstalledTelemetryConfig? LoadInstalledConfig(string baseDirectory)
    {
        var directory = new DirectoryInfo(baseDirectory);
        // Checks the base directory and at most three ancestors; from app/bin/x64 it tries
        // app/bin/x64, app/bin, app and the folder above app.
        for (var depth = 0; depth < 4 && directory is not null; depth++, directory = directory.Parent)
        {
            var path = Path.Combine(directory.FullName, "configs", "telemetry.json");
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                // The nearest existing file wins even if it lacks a value, and a JSON null literal
                // yields null.
                return JsonSerializer.Deserialize<InstalledTelemetryConfig>(File.ReadAllText(path));
            }
            catch (Exception exception)
                when (
                    exception is JsonException
                    or IOException
                    or UnauthorizedAccessException)
            {
                // An unreadable or malformed file ends the search instead of trying higher
                // directories.
                return null;
            }
        }

        return null;
    }

    private sealed record InstalledTelemetryConfig
    {
        [JsonPropertyName("dsn")]
        public string? Dsn { get; init; }

        [JsonPropertyName("environment")]
        public string? Environment { get; init; }
    }
}
