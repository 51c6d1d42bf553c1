/*
 * Bundles a workspace session, projection, local client, layout selections, target language and
 * layer, and two boolean callbacks into one record.
 */
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal sealed record CadWorkspaceLayoutRequest(
    CadWorkspaceSession Session,
    WorkspaceProjection Projection,
    LocalClient Client,
    IReadOnlyList<CadLayoutTranslationSelectionDto> Selections,
    string TargetLanguage,
    string TargetLayer,
    Func<bool> IsCurrent,
    Func<bool> SourceIsCurrent);
