/*
 * Immutable pair of a code and a label; ToString returns only the label.
 */
namespace Pelrenor.Plugin.AutoCAD.ViewModels;

public sealed record LanguageItem(string Code, string Label)
{
    public override string ToString()
    {
        return Label;
    }
}
