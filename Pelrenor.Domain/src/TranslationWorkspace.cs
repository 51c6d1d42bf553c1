/*
 * Defines an immutable translation unit that callers can only build through Create, which
 * validates the source text, its fingerprint and its protected runs first. Also defines a record
 * holding the result of a finished translation operation.
 */
namespace Pelrenor.Domain;
public sealed record TranslationUnit
{
    /// <summary>
    /// Length limit in UTF-16 chars, so a 20001-char source text is rejected.
    /// </summary>
    private const int MaxSourceTextCharacters = 20000;
    private TranslationUnit(UnitId id, SourceId sourceId, string sourceText, string sourceFingerprint, IReadOnlyList<ProtectedRun> protectedRuns, TranslationUnitContext context)
    { Id=id; SourceId=sourceId; SourceText=sourceText; SourceFingerprint=sourceFingerprint; ProtectedRuns=protectedRuns; Context=context; }
    public UnitId Id { get; } public SourceId SourceId { get; } public string SourceText { get; } public string SourceFingerprint { get; }
    public IReadOnlyList<ProtectedRun> ProtectedRuns { get; } public TranslationUnitContext Context { get; }
    /// <summary>
    /// Rejects blank, over-long or NUL-containing text, and fingerprints failing IsLowerSha256. A
    /// null run list becomes empty. Every run must be non-null, have an ordinally distinct token
    /// (two "A" tokens fail) and have that token occur in the text. Missing context falls back to
    /// Empty.
    /// </summary>
    public static TranslationUnit Create(UnitId id,SourceId sourceId,string sourceText,string sourceFingerprint,IEnumerable<ProtectedRun>? protectedRuns=null,TranslationUnitContext? context=null)
    { if(string.IsNullOrWhiteSpace(sourceText)||sourceText.Length>MaxSourceTextCharacters||sourceText.IndexOf('\0')>=0)throw new ArgumentException("Source text cannot be empty.",nameof(sourceText)); if(!IsLowerSha256(sourceFingerprint))throw new ArgumentException("Source fingerprint must be lowercase SHA256.",nameof(sourceFingerprint)); var runs=(protectedRuns ?? Array.Empty<ProtectedRun>()).ToArray(); if(runs.Any(run=>run is null)||runs.Select(run=>run.Token).Distinct(StringComparer.Ordinal).Count()!=runs.Length||runs.Any(run=>sourceText.IndexOf(run.Token,StringComparison.Ordinal)<0))throw new ArgumentException("ProtectedRun tokens must be unique and present in source text.",nameof(protectedRuns)); return new(id,sourceId,sourceText,sourceFingerprint.Trim(),Array.AsReadOnly(runs),context??TranslationUnitContext.Empty); }
    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and a-f, so null and uppercase hex both fail.
    /// </summary>
    internal static bool IsLowerSha256(string? value)=>value is { Length :64 } && value.All(character=>character is >='0' and <='9' or >='a' and <='f');
}
/// <summary>
/// Pairs an operation's candidates with its resulting workspace revision, completion time, outcome
/// and metrics.
/// </summary>
public sealed record CompletedTranslationOperation(OperationId OperationId,OperationScope Scope,IReadOnlyList<TranslationCandidate> Candidates,WorkspaceRevision ResultRevision,DateTimeOffset CompletedAt,TranslationOperationOutcome Outcome,TranslationOperationMetrics Metrics);
