/*
 * Holds the outcome of one LocalHost diagnostic run as flat flags, identifiers, error fields,
 * timings and stage messages. LocalHostDiagnosticService fills it step by step and serializes the
 * whole object to JSON at ResultPath, so each property here becomes a field of that file.
 */
namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// AutoCAD 侧内部诊断结果。严禁写入用户请求体、生成文本或任何源文本内容。
/// </summary>
internal sealed class LocalHostDiagnosticResult
{
    /// <summary>
    /// Starts at 4 on every new instance, and the diagnostic service does not change it, so each
    /// written result carries that value.
    /// </summary>
    public int SchemaVersion { get; set; } = 4;

    /// <summary>
    /// Set true only when the handshake and status probe succeeded and any requested fixture also
    /// passed; it stays false after any caught error.
    /// </summary>
    public bool Success { get; set; }

    public bool HandshakeSucceeded { get; set; }

    public bool StatusProbeSucceeded { get; set; }

    public bool TranslationFixtureRequested { get; set; }

    public bool TranslationFixtureSucceeded { get; set; }

    public int TranslationCandidateCount { get; set; }

    public string TranslationOutcome { get; set; } = string.Empty;

    public string HostBuild { get; set; } = string.Empty;

    public string HostInstanceId { get; set; } = string.Empty;

    public string HostMode { get; set; } = string.Empty;

    public bool UiInitializationSkipped { get; set; }

    public bool LegacyQuickConfigInitializationAttempted { get; set; }

    public string StatusProbe { get; set; } = string.Empty;

    public string ErrorCode { get; set; } = string.Empty;

    public string ErrorType { get; set; } = string.Empty;

    public string ErrorMessage { get; set; } = string.Empty;

    public bool RequestAccepted { get; set; }

    public DateTimeOffset StartedAt { get; set; }

    public DateTimeOffset FinishedAt { get; set; }

    public long DurationMilliseconds { get; set; }

    public List<string> Stages { get; set; } = [];

    public string ResultPath { get; set; } = string.Empty;

    public string LogPath { get; set; } = string.Empty;
}
