using System.Reflection;
using Pelrenor.Core.Documents;

namespace Pelrenor.Core.Writeback;

/// <summary>
/// What to write into the drawing: one operation per unit that passed the checks, and the units
/// held back with their reasons.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record WritebackPlan(
    string SessionId,
    DrawingSnapshot Drawing,
    string TargetLanguage,
    string TranslationColorMode,
    bool ConsolidateTargetLayer,
    IReadOnlyList<WritebackOperation> Operations,
    IReadOnlyList<WritebackBlockedUnit> BlockedUnits);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record WritebackOperation(
    string UnitId,
    string SourceEntityId,
    string SourceHandle,
    string TargetText,
    string TargetSourceFingerprint,
    string SourceObjectType,
    string WritebackMode,
    string TargetLayer,
    AnchorSnapshot Anchor,
    TextStyleSnapshot Style,
    WritebackStyleOverride? StyleOverride);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record WritebackBlockedUnit(string UnitId, IReadOnlyList<string> Reasons);

/// <summary>
/// Target layer per source object type; a blank value keeps the plan's default layer.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record WritebackLayerSettings
{
    public string DbText { get; init; } = string.Empty;
    public string MText { get; init; } = string.Empty;
    public string AttributeReference { get; init; } = string.Empty;
    public string Dimension { get; init; } = string.Empty;
}

/// <summary>
/// Style override per source object type; null keeps the source style.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record WritebackStyleSettings
{
    public WritebackStyleOverride? DbText { get; init; }
    public WritebackStyleOverride? MText { get; init; }
    public WritebackStyleOverride? AttributeReference { get; init; }
    public WritebackStyleOverride? Dimension { get; init; }
}

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record WritebackStyleOverride
{
    public string Font { get; init; } = string.Empty;
    public double? Height { get; init; }
    public double? WidthFactor { get; init; }
    public string Color { get; init; } = string.Empty;

    public bool HasAnyValue => !string.IsNullOrWhiteSpace(Font) || Height is not null || WidthFactor is not null || !string.IsNullOrWhiteSpace(Color);
}

public static class WritebackModes
{
    public const string CloneToLayer = "clone_to_layer";
    public const string ReplaceSource = "replace_source";
    public const string BilingualAppend = "bilingual_append";

    /// <summary>
    /// Known modes ignoring case and surrounding space; anything else becomes clone_to_layer.
    /// </summary>
    public static string NormalizeOrDefault(string? mode)
        => (mode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            ReplaceSource => ReplaceSource,
            BilingualAppend => BilingualAppend,
            _ => CloneToLayer
        };
}

public static class TranslationColorModes
{
    public const string PreserveSource = "preserve_source";
    public const string TranslationLayer = "translation_layer";

    public static string Normalize(string? mode)
        => string.Equals(mode?.Trim(), TranslationLayer, StringComparison.OrdinalIgnoreCase) ? TranslationLayer : PreserveSource;
}
