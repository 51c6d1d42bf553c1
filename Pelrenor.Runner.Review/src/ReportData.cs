/*
 * Immutable record pairing a report's path with its summary, drawing data and review units.
 */
namespace Pelrenor.Runner.Review;

[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ReportData(
    string ReportPath,
    SummaryData Summary,
    DrawingData Drawing,
    IReadOnlyList<ReviewUnit> Units);
