/*
 * Reads and writes the visible text of attribute references, single-line text, multiline text and
 * dimensions, and picks the normalizer or writeback preparer each one needs. Dimension text is
 * read as prefix, measurement text and suffix joined together, and written back as a single
 * override with prefix and suffix cleared. Extraction skips blank text and dimensions that show
 * only their default measurement. Other entity types read as null and throw on write.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Core.Documents;

namespace Pelrenor.Plugin.AutoCAD;

internal static class CadEntityTextSupport
{
    public static string? ReadText(Entity entity)
    {
        return entity switch
        {
            AttributeReference attribute => attribute.TextString,
            DBText text => text.TextString,
            MText text => text.Contents,
            Dimension dimension => ReadDimensionText(dimension),
            _ => null
        };
    }

    public static void WriteText(Entity entity, string targetText)
    {
        switch (entity)
        {
                case AttributeReference attribute:
                    attribute.TextString = targetText;
                    return;
                case DBText text:
                    text.TextString = targetText;
                    return;
                case MText text:
                    text.Contents = targetText;
                    return;
                case Dimension dimension:
                    // ReadText folds the prefix and suffix into the string it returns, so they are
                    // cleared here; keeping them would wrap the written text in them a second
                    // time.
                    dimension.Prefix = string.Empty;
                    dimension.Suffix = string.Empty;
                    dimension.DimensionText = targetText;
                    return;
                default:
                    throw new NotSupportedException($"Unsupported entity type for text update: {entity.GetType().Name}");
        }
    }

    public static bool IsExtractable(Entity entity)
    {
            var text = ReadText(entity);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // For example, a dimension with no override, prefix or suffix reads as "<>" and is
            // skipped once the protector reports that text as the default measurement.
            if (entity is Dimension dimension && Pelrenor.Core.Documents.DimensionTextProtector.IsDefaultMeasurement(text))
            {
                return false;
            }

            return true;
        }

    public static (string NormalizedText, IReadOnlyList<PlaceholderToken> Placeholders) ExtractForTranslation(Entity entity, string text)
    {
        var result = ExistingTranslationTextNormalizer.Normalize(entity.GetType().Name, text);
        return (result.NormalizedText, result.Placeholders);
    }

    public static MTextWritebackText PrepareForWriteback(
        Entity entity,
        string targetText,
        IEnumerable<PlaceholderToken> placeholders)
    {
        return entity is Dimension
            ? DimensionTextProtector.PrepareForWriteback(targetText, placeholders)
            : MTextFormatProtector.PrepareForWriteback(targetText, placeholders);
    }

    private static string ReadDimensionText(Dimension dimension)
    {
        var measurementText = dimension.DimensionText;
        if (string.IsNullOrEmpty(measurementText))
        {
            // An empty override is shown as "<>", AutoCAD's placeholder for the measured value;
            // with prefix "R" and suffix "mm" the result is "R<>mm".
            measurementText = "<>";
        }

        var prefix = dimension.Prefix ?? string.Empty;
        var suffix = dimension.Suffix ?? string.Empty;
        return prefix + measurementText + suffix;
    }
}
