/*
 * Wraps a replaceable ITelemetry behind a lock so callers keep one object while the enabled
 * setting changes underneath. The lock guards only reading or swapping the inner client; captures
 * and disposal of a client run after it is released, so a slow send does not hold up a swap. The
 * factory runs at construction and again on each real change of the enabled flag, and Dispose
 * swaps in the no-op singleton.
 */
using System;
using System.Threading.Tasks;

namespace Pelrenor.Telemetry;

/// <summary>
/// Session-scoped owner of the active telemetry client. A settings change replaces the client and disposes the
/// previous one.
/// </summary>
public sealed class TelemetryController : ITelemetry
{
    private readonly object _sync = new();
    private readonly Func<TelemetryOptions, ITelemetry> _telemetryFactory;
    private TelemetryOptions _options;
    private ITelemetry _inner;
    private bool _startupCaptured;
    private bool _disposed;

    public TelemetryController(TelemetryOptions options)
        : this(options, SentryTelemetry.Create)
    {
    }

    internal TelemetryController(
        TelemetryOptions options,
        Func<TelemetryOptions, ITelemetry> telemetryFactory)
    {
        // The options are not checked here; the factory receives them as given.
        _telemetryFactory = telemetryFactory ?? throw new ArgumentNullException(nameof(telemetryFactory));
        _options = options;
        _inner = _telemetryFactory(options);
    }

    public bool IsEnabled
    {
        get
        {
            lock (_sync)
            {
                return !_disposed && _inner.IsEnabled;
            }
        }
    }

    public void SetEnabled(bool enabled)
    {
        ITelemetry oldInner;
        lock (_sync)
        {
            // Setting the current value again is a no-op, so the client is not rebuilt; with the
            // default factory, SetEnabled(false) replaces a Sentry client with the no-op instance.
            if (_disposed || _options.Enabled == enabled)
            {
                return;
            }

            _options = _options with { Enabled = enabled };
            oldInner = _inner;
            _inner = _telemetryFactory(_options);
        }

        // The old client is disposed outside the lock, so a capture that took it just before the
        // swap may find it already disposed.
        oldInner.Dispose();
    }

    public void CaptureStartup(TelemetryOperation operation)
    {
        ITelemetry inner;
        lock (_sync)
        {
            // Startup is reported at most once per controller, even across client swaps, and the
            // flag is set even when the current client is the no-op one.
            if (_disposed || _startupCaptured)
            {
                return;
            }

            _startupCaptured = true;
            inner = _inner;
        }

        inner.CaptureStartup(operation);
    }

    public void CaptureException(
        Exception exception,
        TelemetryOperation operation,
        TelemetryFailureCode failureCode = TelemetryFailureCode.Unexpected)
    {
        ITelemetry inner;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            inner = _inner;
        }

        inner.CaptureException(exception, operation, failureCode);
    }

    public Task FlushAsync(TimeSpan timeout)
    {
        lock (_sync)
        {
            // Inner's FlushAsync is started inside the lock; only the returned task is awaited by
            // the caller.
            return _disposed ? Task.CompletedTask : _inner.FlushAsync(timeout);
        }
    }

    public void Dispose()
    {
        ITelemetry inner;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            inner = _inner;
            _inner = NoOpTelemetry.Instance;
        }

        inner.Dispose();
    }
}
