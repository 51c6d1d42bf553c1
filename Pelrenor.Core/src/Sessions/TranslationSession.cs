using System.Reflection;
using Pelrenor.Core.Documents;

namespace Pelrenor.Core.Sessions;

/// <summary>
/// One drawing's extracted text and its translation state. Round-trips through PipeJson's
/// snake_case options (SessionJsonStore, the pipe).
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record TranslationSession(
    string SessionId,
    DrawingSnapshot Drawing,
    IReadOnlyList<TranslationUnit> Units,
    DateTimeOffset ExtractedAt)
{
    public string? TargetLanguage { get; init; }

    /// <summary>
    /// Raised by each writeback result that wrote at least one unit.
    /// </summary>
    public int WritebackVersion { get; init; }

    /// <summary>
    /// Raised by each writeback result that touched any unit.
    /// </summary>
    public int Revision { get; init; }

    /// <summary>
    /// The plug-in's project binding: the drawing file, its project and drawing ids in the
    /// ProjectStore, and the glossary files attached to it.
    /// </summary>
    public string? DwgFilePath { get; init; }

    public string? ProjectId { get; init; }

    public string? DrawingId { get; init; }

    public string[]? GlossaryRefs { get; init; }

    /// <summary>
    /// One entry per extraction run into this session; units list the batches that found them.
    /// </summary>
    public IReadOnlyList<ExtractionBatch>? ExtractionBatches { get; init; }
}

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record TranslationUnit(
    string UnitId,
    CadTextEntity SourceEntity,
    string SourceText,
    string NormalizedText,
    string TargetText,
    TranslationUnitStatus Status,
    IReadOnlyList<QaFinding> QaFindings)
{
    /// <summary>
    /// Who produced TargetText: a translator label (mock, deepseek ...), glossary, tm, correction,
    /// manual, or drawing for a translation read back from the drawing.
    /// </summary>
    public string TranslationSource { get; init; } = string.Empty;

    public double? Confidence { get; init; }

    /// <summary>
    /// Fingerprint of the source text TargetText was made from; see TranslationResultSafety.
    /// </summary>
    public string TargetSourceFingerprint { get; init; } = string.Empty;

    /// <summary>
    /// Numbers of the extraction batches (TranslationSession.ExtractionBatches) that found this unit.
    /// </summary>
    public int[]? ExtractionBatches { get; init; }
}

/// <summary>
/// Severity is blocker, high, medium or low.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record QaFinding(string Code, string Severity, string Message);
