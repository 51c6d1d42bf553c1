/*
 * Immutable record of one run's manifest: status, paths, languages, reports, named logs, named
 * boolean acceptance flags and a writeback tally. ErrorMessage and FailedStage default to empty
 * strings, so callers may omit them.
 */
namespace Pelrenor.Runner.Review;

[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ManifestData(
    string Schema,
    string Status,
    string GeneratedAt,
    string WorkDir,
    string ManifestPath,
    string InputDwg,
    string OutputDwg,
    string SourceLanguage,
    string TargetLanguage,
    string ExpectedTargetLayer,
    bool GeneratedFixture,
    IReadOnlyList<string> Reports,
    IReadOnlyDictionary<string, string> Logs,
    IReadOnlyDictionary<string, bool> Acceptance,
    WritebackData Writeback,
    string ErrorMessage = "",
    string FailedStage = "");

/// <summary>
/// Holds the counts of written and failed items, with no range checks.
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record WritebackData(int Written, int Failed);
