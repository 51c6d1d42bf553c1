namespace Pelrenor.Plugin.AutoCAD.ViewModels;

/// <summary>
/// The outcome of adding the current row to the maintenance glossary.
/// </summary>
public enum WorkspaceEditorGlossaryAddStatus
{
    Added,
    Duplicate,
    AlternativeTargetNeedsConfirmation,
    MissingSelection,
    Failed
}
