/*
 * Immutable entry holding a key, a label and an optional batch number; ToString returns only the
 * label.
 */
namespace Pelrenor.Plugin.AutoCAD.ViewModels;

public sealed record BatchFilterItem(string Key, string Label, int? BatchNumber)
{
    public override string ToString()
    {
        return Label;
    }
}
