/*
 * Immutable inputs for a translation worker: protected token runs, neighbouring text context, and
 * length and line limits measured against a reference candidate.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record TranslationWorkerProtectedRun(string Token, string Kind);

public sealed record TranslationWorkerContext(
    string? PreviousText,
    string? NextText)
{
    /// <summary>
    /// Shared instance with no neighbouring text on either side.
    /// </summary>
    public static TranslationWorkerContext Empty { get; } = new(null, null);
}

public sealed record TranslationWorkerShorteningConstraint(
    CandidateId ReferenceCandidateId,
    string ReferenceTargetText,
    double MaxLengthRatio,
    int MaxLineCount);
