/*
 * Pairs a writeback mode key with the label that ToString shows.
 */
namespace Pelrenor.Plugin.AutoCAD.ViewModels;

public sealed record WritebackModeItem(string Key, string Label)
{
    public override string ToString() => Label;
}
