/*
 * Holds a sidecar session's identifier, its capability names and an optional report directory, all
 * fixed at construction.
 */
namespace Pelrenor.Sidecar.Runtime;

public sealed class SidecarSessionState
{
    private static readonly string[] DefaultCapabilities =
    [
        "translate.mock",
        "translate.glossary",
        "translate.deepseek",
        "qa.placeholder",
        "qa.glossary",
        "report.json",
    ];

    public SidecarSessionState(
        string sessionId,
        IReadOnlyList<string>? capabilities = null,
        string? reportDirectory = null)
    {
        SessionId = sessionId;
        // Only null falls back to the shared default list; an empty list is kept as given.
        Capabilities = capabilities ?? DefaultCapabilities;
        // Whitespace-only paths become null, and relative paths are resolved against the process's
        // current directory.
        ReportDirectory = string.IsNullOrWhiteSpace(reportDirectory)
            ? null
            : Path.GetFullPath(reportDirectory);
    }

    public string SessionId { get; }

    public IReadOnlyList<string> Capabilities { get; }

    public string? ReportDirectory { get; }

    public static SidecarSessionState CreateDefault()
    {
        return new SidecarSessionState("tw_session_0001");
    }
}
