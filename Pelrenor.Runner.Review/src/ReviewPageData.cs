/*
 * Immutable record of a review page's inputs; its GeneratedAt is a DateTimeOffset, unlike the
 * manifest's string timestamp.
 */
namespace Pelrenor.Runner.Review;

[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ReviewPageData(
    DateTimeOffset GeneratedAt,
    ManifestData Manifest,
    string QaReportPath,
    SummaryData Summary,
    DrawingData Drawing,
    IReadOnlyList<ReviewUnit> Units,
    IReadOnlyList<string> Warnings);
