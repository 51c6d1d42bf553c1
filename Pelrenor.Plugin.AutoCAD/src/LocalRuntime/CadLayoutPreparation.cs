/*
 * Bundles a layout preparation's translation, optional shortening result, initial and final
 * layouts, and workspace state.
 */
namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal sealed record CadLayoutPreparation(
    string WorkspaceId,
    long CreatedRevision,
    Pelrenor.Contracts.Local.TranslateScopeResultDto Translation,
    Pelrenor.Contracts.Local.TranslateScopeResultDto? Shortening,
    CadLayoutCycle InitialLayout,
    CadLayoutCycle FinalLayout,
    int ShorteningRequestedCount,
    WorkspaceProjection Projection,
    WorkspaceBinding Binding)
{
    /// <summary>
    /// Falls back to the translation revision when no shortening ran.
    /// </summary>
    public long FinalRevision => Shortening?.Revision ?? Translation.Revision;
}
