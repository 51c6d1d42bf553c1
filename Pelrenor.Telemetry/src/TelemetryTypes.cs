/*
 * Declares the telemetry contract shared by the Sentry, no-op and controller implementations, plus
 * the operation and failure codes they attach to events.
 */
using System;
using System.Threading.Tasks;

namespace Pelrenor.Telemetry;

public interface ITelemetry : IDisposable
{
    bool IsEnabled { get; }

    void CaptureStartup(TelemetryOperation operation);

    void CaptureException(
        Exception exception,
        TelemetryOperation operation,
        TelemetryFailureCode failureCode = TelemetryFailureCode.Unexpected);

    Task FlushAsync(TimeSpan timeout);
}

/// <summary>
/// Member names become tag and fingerprint text through ToString, so renaming one changes how
/// Sentry groups events.
/// </summary>
public enum TelemetryOperation
{
    StudioStartup,
    PipeServerStart,
    PluginInitialize,
    ProjectLoad,
    SessionLoad,
    Extract,
    Translate,
    Writeback,
    Save,
    CadCommand,
    UnhandledException,
    UnobservedTask,
}

public enum TelemetryFailureCode
{
    Unexpected,
    InitializationFailed,
    IoFailed,
    ProviderFailed,
    Timeout,
    TransactionFailed,
    HostApiFailed,
}
