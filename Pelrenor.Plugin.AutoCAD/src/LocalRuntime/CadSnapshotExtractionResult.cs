using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// One extraction pass: the layout document with its source snapshots, one workspace unit seed per
/// source, and how many selected entities had no readable text.
/// </summary>
internal sealed record CadSnapshotExtractionResult(
    CadLayoutDocumentDto CadDocument,
    IReadOnlyList<WorkspaceUnitSeedDto> Units,
    int UnsupportedSkippedCount);
