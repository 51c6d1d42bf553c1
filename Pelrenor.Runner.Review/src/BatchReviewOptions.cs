namespace Pelrenor.Runner.Review;

/// <summary>
/// ManifestPath is the run's manifest.json; OutputPath is where the review page is written.
/// </summary>
public sealed record BatchReviewOptions(string ManifestPath, string OutputPath);

/// <summary>
/// OutputPath is the full path of the written page; Warnings lists what was missing from the inputs.
/// </summary>
public sealed record BatchReviewResult(string OutputPath, IReadOnlyList<string> Warnings);
