/*
 * Records carry the writeback settings editor's values: the mode, layer and colour choices, and
 * the advanced layer, style, height, width and colour as strings.
 */
using Pelrenor.Core.Writeback;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed record WritebackSettingsEditorState(
    string WritebackMode,
    bool ConsolidateLayer,
    string TranslationColorMode,
    bool AdvancedEnabled,
    WritebackLayerSettings Layers,
    WritebackStyleSettings Styles);

internal sealed record WritebackAdvancedEditorValues(
    string Layer,
    string Style,
    string Height,
    string Width,
    string Color);
