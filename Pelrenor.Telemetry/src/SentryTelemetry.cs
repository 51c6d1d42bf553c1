/*
 * Sends error and startup events to Sentry through a privately owned SentryClient and Scope, both
 * built from one TelemetryOptions. Create is the entry point and returns the no-op singleton when
 * telemetry is off, the DSN is blank, or construction throws. Each capture builds an event with a
 * fixed fingerprint and sends it with the shared scope, so the scope's component, host and
 * framework tags ride on every event. Every public call returns early once disposed and discards
 * any exception from the SDK, so reporting does not throw into the caller.
 */
using System;
using System.Threading.Tasks;
using Sentry;

namespace Pelrenor.Telemetry;

/// <summary>
/// Sentry implementation. Transactions, logs and metrics are disabled at the SDK level.
/// </summary>
public sealed class SentryTelemetry : ITelemetry
{
    private readonly SentryClient _client;
    private readonly Scope _scope;
    private bool _disposed;

    private SentryTelemetry(TelemetryOptions telemetryOptions)
    {
        // Client and scope come from the same options object, so both see the same DSN,
        // environment and release.
        var sentryOptions = CreateSentryOptions(telemetryOptions);
        _client = new SentryClient(sentryOptions);
        _scope = new Scope(sentryOptions);
        _scope.SetTag("component", telemetryOptions.Component);
        _scope.SetTag("host", telemetryOptions.Host);
        _scope.SetTag("target_framework", telemetryOptions.TargetFramework);
        // cad_version is tagged only when a non-blank value was given, so hosts without one send
        // no such tag.
        if (!string.IsNullOrWhiteSpace(telemetryOptions.CadVersion))
        {
            _scope.SetTag("cad_version", telemetryOptions.CadVersion);
        }
    }

    /// <summary>
    /// False after Dispose even if the client itself still reports enabled.
    /// </summary>
    public bool IsEnabled => !_disposed && _client.IsEnabled;

    public static ITelemetry Create(TelemetryOptions options)
    {
        // A whitespace DSN counts as absent, so Enabled true with Dsn " " still yields the no-op
        // instance.
        if (!options.Enabled || string.IsNullOrWhiteSpace(options.Dsn))
        {
            return NoOpTelemetry.Instance;
        }

        try
        {
            return new SentryTelemetry(options);
        }
        catch
        {
            // Any exception from building the client or scope degrades to no telemetry rather than
            // reaching the caller.
            return NoOpTelemetry.Instance;
        }
    }

    public void CaptureStartup(TelemetryOperation operation)
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            // The scope is passed on each call because it is held here, not bound to the client.
            _client.CaptureEvent(CreateStartupEvent(operation), _scope);
        }
        catch
        {
        }
    }

    public void CaptureException(
        Exception exception,
        TelemetryOperation operation,
        TelemetryFailureCode failureCode = TelemetryFailureCode.Unexpected)
    {
        if (_disposed || exception is null)
        {
            return;
        }

        try
        {
            var sentryEvent = CreateEvent(exception, operation, failureCode);
            _client.CaptureEvent(sentryEvent, _scope);
        }
        catch
        {
        }
    }

    public async Task FlushAsync(TimeSpan timeout)
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            await _client.FlushAsync(timeout).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the client is disposed, so later calls return early even if the
        // client's Dispose throws.
        _disposed = true;

        try
        {
            _client.Dispose();
        }
        catch
        {
        }
    }

    internal static SentryOptions CreateSentryOptions(TelemetryOptions telemetryOptions)
    {
        // TracesSampleRate 0.0 sends no transactions, MaxBreadcrumbs 0 keeps no breadcrumbs, and
        // AttachStacktrace also adds a stack trace to message-only events such as the startup
        // event.
        return new SentryOptions
        {
            Dsn = telemetryOptions.Dsn,
            Environment = telemetryOptions.Environment,
            Release = telemetryOptions.Release,
            SendDefaultPii = false,
            MaxBreadcrumbs = 0,
            TracesSampleRate = 0.0,
            AttachStacktrace = true,
            CacheDirectoryPath = null,
            EnableLogs = false,
            EnableMetrics = false,
            DeduplicateMode = DeduplicateMode.All,
            Debug = false,
        };
    }

    internal static SentryEvent CreateEvent(
        Exception exception,
        TelemetryOperation operation,
        TelemetryFailureCode failureCode)
    {
        var sentryEvent = new SentryEvent(exception);
        sentryEvent.SetTag("event_kind", "error");
        sentryEvent.SetTag("operation", operation.ToString());
        sentryEvent.SetTag("failure_code", failureCode.ToString());
        // Grouping ignores message and stack, so an IOException during Save with IoFailed groups
        // as ["Save", "System.IO.IOException", "IoFailed"] wherever it was thrown.
        sentryEvent.Fingerprint = new[]
        {
            operation.ToString(),
            exception.GetType().FullName ?? exception.GetType().Name,
            failureCode.ToString(),
        };
        return sentryEvent;
    }

    internal static SentryEvent CreateStartupEvent(TelemetryOperation operation)
    {
        var sentryEvent = new SentryEvent
        {
            Level = SentryLevel.Info,
            Logger = "pelrenor.startup",
            Message = "Pelrenor host started",
        };
        sentryEvent.SetTag("event_kind", "startup");
        sentryEvent.SetTag("operation", operation.ToString());
        // All startups of one operation fall into one group, such as ["startup", "StudioStartup"].
        sentryEvent.Fingerprint = new[]
        {
            "startup",
            operation.ToString(),
        };
        return sentryEvent;
    }
}
