/*
 * Glossary choice for the editor. ToString returns DisplayName for list display, and DetailText
 * states whether the glossary is loaded.
 */
namespace Pelrenor.Plugin.AutoCAD.ViewModels;

[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record WorkspaceEditorGlossaryOption(string DisplayName, string FilePath, bool IsLoaded)
{
    public string DetailText => IsLoaded ? "已用于当前工作区" : "仅作为维护术语表";

    public override string ToString()
    {
        return DisplayName;
    }
}
