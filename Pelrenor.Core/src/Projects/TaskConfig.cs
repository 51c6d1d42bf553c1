using System.Reflection;
using Pelrenor.Core.Writeback;

namespace Pelrenor.Core.Projects;

/// <summary>
/// One drawing's translation task settings in a project. Blank languages and domain leave the
/// choice to the translator configuration.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record TaskConfig
{
    public string DrawingId { get; init; } = string.Empty;

    public string? SourceLanguage { get; init; }

    public string? TargetLanguage { get; init; }

    public string? Domain { get; init; }

    public string WritebackMode { get; init; } = WritebackModes.CloneToLayer;

    public bool ConsolidateLayer { get; init; }

    public string TranslationColorMode { get; init; } = TranslationColorModes.PreserveSource;

    /// <summary>
    /// The per-type layers and styles apply only while this is on.
    /// </summary>
    public bool AdvancedWritebackEnabled { get; init; }

    public WritebackLayerSettings WritebackLayers { get; init; } = new();

    public WritebackStyleSettings WritebackStyles { get; init; } = new();

    public static TaskConfig CreateDefault(string drawingId) => new() { DrawingId = drawingId ?? string.Empty };
}
