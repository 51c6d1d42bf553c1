namespace Pelrenor.Core.Documents;

/// <summary>
/// Protects dimension text: the measured-value marker &lt;&gt; becomes a {{M1}} placeholder and the
/// MText formatting a dimension text may carry is protected as in MTextFormatProtector.
/// </summary>
public static class DimensionTextProtector
{
    public const string MeasurementKind = "DimensionMeasurement";

    /// <summary>
    /// Every dimension class name ends in "Dimension" (RotatedDimension, AlignedDimension ...).
    /// </summary>
    public static bool IsDimensionType(string objectType)
        => !string.IsNullOrWhiteSpace(objectType) && objectType.EndsWith("Dimension", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the text shows nothing but the measured value (and formatting around it).
    /// </summary>
    public static bool IsDefaultMeasurement(string text)
    {
        var (normalized, placeholders) = Extract(text);
        return placeholders.Aggregate(normalized, static (visible, token) => visible.Replace(token.NormalizedText, string.Empty)).Trim().Length == 0;
    }

    /// <summary>
    /// Placeholders are listed in the order their tokens appear in the text.
    /// </summary>
    public static (string Text, IReadOnlyList<PlaceholderToken> Placeholders) Extract(string text)
    {
        var (normalized, formats) = MTextFormatProtector.Extract(text ?? string.Empty);
        var placeholders = new List<PlaceholderToken>(formats);
        var parts = normalized.Split("<>");
        var builder = new System.Text.StringBuilder(parts[0]);
        for (var index = 1; index < parts.Length; index++)
        {
            var token = $"{{{{M{index}}}}}";
            placeholders.Add(new PlaceholderToken(MeasurementKind, "<>", token));
            builder.Append(token).Append(parts[index]);
        }

        var result = builder.ToString();
        return (result, placeholders.OrderBy(token => result.IndexOf(token.NormalizedText, StringComparison.Ordinal)).ToArray());
    }

    /// <summary>
    /// As MTextFormatProtector.PrepareForWriteback, except that in the plain-text fallback the
    /// measured value is still kept wherever its token survived.
    /// </summary>
    public static MTextWritebackText PrepareForWriteback(string text, IEnumerable<PlaceholderToken> placeholders)
    {
        var tokens = (placeholders ?? []).ToArray();
        var prepared = MTextFormatProtector.PrepareForWriteback(text, tokens);
        if (prepared.FormatPreserved)
        {
            return prepared;
        }

        var measurements = tokens.Where(static token => token.Kind == MeasurementKind).ToArray();
        var withMeasurement = measurements.Aggregate(text ?? string.Empty, static (current, token) => current.Replace(token.NormalizedText, token.OriginalText));
        return MTextFormatProtector.PrepareForWriteback(withMeasurement, tokens.Except(measurements)) with { FormatPreserved = false };
    }
}
