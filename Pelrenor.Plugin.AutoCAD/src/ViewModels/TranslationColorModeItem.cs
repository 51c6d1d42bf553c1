/*
 * Immutable key and label pair whose ToString returns only the label.
 */
namespace Pelrenor.Plugin.AutoCAD.ViewModels;

public sealed record TranslationColorModeItem(string Key, string Label)
{
    public override string ToString()
    {
        return Label;
    }
}
