/*
 * Applies an optional style override to a translation entity that has already been committed,
 * inside the caller's transaction. Height and width factor are set according to the entity kind, a
 * text style is chosen by name for DBText and MText, and then a color is applied. Color strings
 * are read by TryParseColor, which accepts "bylayer", "byblock", "aci:N" or "#RRGGBB".
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Core.Writeback;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

/// <summary>
/// Applies post-add text styling to committed translation entities.
/// </summary>
internal static class TranslationStyleController
{
    public static void Apply(
        Entity target,
        WritebackStyleOverride? style,
        Database database,
        Transaction transaction)
    {
        // With no target, no override, or an override that reports no values, nothing is changed.
        if (target is null || style is null || !style.HasAnyValue)
        {
            return;
        }

        switch (target)
        {
            case DBText dbText:
            {
                // A missing or non-positive value is skipped, so a zero height or width never
                // collapses the text.
                if (style.Height is > 0)
                {
                    dbText.Height = style.Height.Value;
                }

                if (style.WidthFactor is > 0)
                {
                    dbText.WidthFactor = style.WidthFactor.Value;
                }

                break;
            }
            case MText mText:
            {
                if (style.Height is > 0)
                {
                    mText.TextHeight = style.Height.Value;
                }

                break;
            }
            case Dimension dimension:
            {
                if (style.Height is > 0)
                {
                    // For dimensions, the height goes to the dimension's own text height override,
                    // Dimtxt.
                    dimension.Dimtxt = style.Height.Value;
                }

                break;
            }
        }

        // The font value is used as a text style name in the drawing's text style table. A name
        // that is not found is skipped silently, and dimensions never get a text style here.
        var fontName = style.Font?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(fontName)
            && (target is DBText || target is MText))
        {
            var textStyleTable = (TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead);
            if (textStyleTable.Has(fontName))
            {
                var textStyleId = textStyleTable[fontName];
                switch (target)
                {
                    case DBText dbText:
                        dbText.TextStyleId = textStyleId;
                        break;
                    case MText mText:
                        mText.TextStyleId = textStyleId;
                        break;
                }
            }
        }

        // If the color cannot be parsed, the entity keeps its color. For a dimension, the text,
        // dimension line and extension line colors are set as well.
        if (TryParseColor(style.Color, out var entityColor))
        {
            target.Color = entityColor;

            if (target is Dimension dimension)
            {
                dimension.Dimclrt = entityColor;
                dimension.Dimclrd = entityColor;
                dimension.Dimclre = entityColor;
            }
        }
    }

    private static bool TryParseColor(string? value, out Color color)
    {
        // ByLayer is the default, so the "bylayer" branch can return true without assigning again.
        color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        if (string.Equals(normalized, "bylayer", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(normalized, "byblock", StringComparison.OrdinalIgnoreCase))
        {
            color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            return true;
        }

        // For example, "aci:7" gives ACI 7, "aci:0" gives ByBlock and "aci:256" gives ByLayer.
        // "aci:300" fails the range check and goes on to the later checks.
        if (normalized.StartsWith("aci:", StringComparison.OrdinalIgnoreCase)
            && short.TryParse(normalized[4..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
            && index is >= 0 and <= 256)
        {
            color = index switch
            {
                256 => Color.FromColorIndex(ColorMethod.ByLayer, 256),
                0 => Color.FromColorIndex(ColorMethod.ByBlock, 0),
                _ => Color.FromColorIndex(ColorMethod.ByAci, index),
            };
            return true;
        }

        // For example, "#FF8000" gives RGB(255,128,0). A short form such as "#F80" fails the
        // length check.
        if (normalized.StartsWith("#", StringComparison.Ordinal)
            && normalized.Length == 7
            && byte.TryParse(normalized.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var red)
            && byte.TryParse(normalized.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var green)
            && byte.TryParse(normalized.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var blue))
        {
            color = Color.FromRgb(red, green, blue);
            return true;
        }

        // Any other format returns false, leaving color at the ByLayer default, which the caller
        // ignores.
        return false;
    }
}
