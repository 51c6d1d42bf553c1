namespace Pelrenor.Domain;

/// <summary>Fresh target observed after an append-only adapter marker is committed.</summary>
public sealed record CadRecognizedSourceObservedTarget(
    string LineId,
    string Handle,
    string TargetFingerprint,
    string MarkerGenerationSha256,
    string MarkerReceiptSha256);

/// <summary>Public audit projection for one source line.</summary>
public sealed record CadRecognizedSourceAuditRow(string LineId, string Status, IReadOnlyList<string> Handles);
