/*
 * Record pairing read-only lists of layer names and text style names, with a shared empty
 * instance.
 */
namespace Pelrenor.Plugin.AutoCAD.Writeback;

internal sealed record WritebackSettingsCatalog(
    IReadOnlyList<string> LayerNames,
    IReadOnlyList<string> TextStyleNames)
{
    /// <summary>
    /// One instance is created once and reused, so both lists are non-null and have zero entries.
    /// </summary>
    public static WritebackSettingsCatalog Empty { get; } = new(
        LayerNames: Array.Empty<string>(),
        TextStyleNames: Array.Empty<string>());
}
