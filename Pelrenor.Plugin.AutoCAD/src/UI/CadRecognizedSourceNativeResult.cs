/*
 * Immutable record carrying the optional results of a recognized-source step. Every positional
 * parameter has a default, so a caller sets only the values it has, by name or with a `with`
 * expression.
 */
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed record CadRecognizedSourceNativeResult(
    List<string>? MemberIds = null,
    RecognizedSourceStyleDto? Style = null,
    CadVector3Dto? Offset = null,
    RecognizedSourceNativeProbeDto? Probe = null,
    string? DisplaySessionId = null,
    DateTimeOffset? DisplayedAt = null,
    bool UserConfirmed = false,
    RecognizedSourceReceiptDto? Receipt = null,
    AuditRecognizedSourceTargetsRequestDto? Audit = null,
    string? WorkspaceId = null,
    int WorkspaceObjectCount = 0,
    List<RecognitionSplitPartDto>? SplitParts = null,
    RecognitionShxInputDto? ShxInput = null);
