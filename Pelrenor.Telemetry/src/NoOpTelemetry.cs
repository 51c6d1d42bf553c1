/*
 * Null-object ITelemetry whose members do nothing and which reports itself disabled;
 * SentryTelemetry.Create and TelemetryController hand out its one shared instance when telemetry
 * is off or cannot start.
 */
using System;
using System.Threading.Tasks;

namespace Pelrenor.Telemetry;

public sealed class NoOpTelemetry : ITelemetry
{
    public static NoOpTelemetry Instance { get; } = new NoOpTelemetry();

    /// <summary>
    /// Private, so Instance is the only object; disposing it is harmless because Dispose does
    /// nothing.
    /// </summary>
    private NoOpTelemetry()
    {
    }

    public bool IsEnabled => false;

    public void CaptureStartup(TelemetryOperation operation)
    {
    }

    public void CaptureException(
        Exception exception,
        TelemetryOperation operation,
        TelemetryFailureCode failureCode = TelemetryFailureCode.Unexpected)
    {
    }

    public Task FlushAsync(TimeSpan timeout)
    {
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }
}
