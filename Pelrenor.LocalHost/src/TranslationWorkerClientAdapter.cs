using Pelrenor.Application;
using Pelrenor.Contracts.TranslationWorker;
using Pelrenor.Domain;

namespace Pelrenor.LocalHost;

/// <summary>
/// The application's worker port over the worker supervisor: maps the request to the wire
/// message and the result event back, and forwards the worker's progress to the pipe operation
/// that is running the translation.
/// </summary>
internal sealed class TranslationWorkerClientAdapter : ITranslationWorkerClient
{
    private readonly TranslationWorkerSupervisor _supervisor;

    public TranslationWorkerClientAdapter(TranslationWorkerSupervisor supervisor)
    {
        _supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
    }

    public async Task<TranslationWorkerResult> TranslateAsync(
        TranslationWorkerRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var wire = new WorkerTranslateRequest
        {
            RequestId = "translate_" + Guid.NewGuid().ToString("N"),
            OperationId = request.OperationId.Value,
            SourceLanguage = request.SourceLanguage,
            TargetLanguage = request.TargetLanguage,
            Domain = request.Domain,
            Intent = request.Intent,
            DeadlineUtc = request.DeadlineUtc,
            Units = request.Units.Select(unit => new WorkerTranslationUnitDto
            {
                UnitId = unit.UnitId.Value,
                SourceText = unit.SourceText,
                SourceFingerprint = unit.SourceFingerprint,
                ShorteningConstraint = unit.ShorteningConstraint is { } constraint
                    ? new WorkerShorteningConstraintDto
                    {
                        MaxLengthRatio = constraint.MaxLengthRatio,
                        MaxLineCount = constraint.MaxLineCount,
                        ReferenceCandidateId = constraint.ReferenceCandidateId.Value,
                        ReferenceTargetText = constraint.ReferenceTargetText
                    }
                    : null,
                ProtectedRuns = unit.ProtectedRuns.Select(run => new WorkerProtectedRunDto { Token = run.Token, Kind = run.Kind }).ToList(),
                Context = new WorkerMinimalContextDto { PreviousText = unit.Context.PreviousText, NextText = unit.Context.NextText }
            }).ToList(),
            KnowledgeSnapshot = new WorkerKnowledgeSnapshotDto
            {
                SnapshotId = request.KnowledgeSnapshot.SnapshotId,
                Assets = request.KnowledgeSnapshot.Assets.Select(asset => new WorkerKnowledgeAssetDto
                {
                    AssetId = asset.AssetId,
                    Kind = asset.Kind,
                    ContentSha256 = asset.ContentSha256,
                    ContentSizeBytes = asset.ContentSizeBytes,
                    ManagedContentPath = asset.ManagedContentPath
                }).ToList()
            }
        };
        var result = await _supervisor.TranslateAsync(wire, LocalOperationProgress.Current, cancellationToken).ConfigureAwait(false);
        try
        {
            return new TranslationWorkerResult(
                result.Outcome switch
                {
                    WorkerOutcomes.Passed => TranslationWorkerOutcome.Passed,
                    WorkerOutcomes.NeedsReview => TranslationWorkerOutcome.NeedsReview,
                    WorkerOutcomes.ProviderFailed => TranslationWorkerOutcome.ProviderFailed,
                    _ => throw new ArgumentException("Unknown worker outcome.")
                },
                result.Candidates.Select(candidate => new TranslationWorkerCandidate(
                    UnitId.Parse(candidate.UnitId),
                    candidate.SourceFingerprint,
                    candidate.TargetText,
                    candidate.Source,
                    candidate.Confidence,
                    candidate.QaFindings.Select(finding => new TranslationWorkerQaFinding(finding.Code, finding.Severity, finding.Message)).ToArray())).ToArray(),
                result.ProviderFailure is { } failure
                    ? new TranslationWorkerProviderFailure(failure.Category, failure.Retryable, failure.HttpStatus)
                    : null,
                new TranslationWorkerMetrics(
                    result.Metrics.TotalElapsedMs,
                    result.Metrics.ProviderElapsedMs,
                    result.Metrics.InputUnitCount,
                    result.Metrics.OutputUnitCount,
                    result.Metrics.PromptCharacters,
                    result.Metrics.ResponseCharacters,
                    result.Metrics.PromptTokens,
                    result.Metrics.CompletionTokens,
                    result.Metrics.CacheHitTokens,
                    result.Metrics.CacheMissTokens,
                    result.Metrics.ReasoningTokens,
                    result.Metrics.ActualModel,
                    result.Metrics.ProviderRequestCount));
        }
        catch (ArgumentException exception)
        {
            throw new TranslationWorkerException("worker.result_invalid", "Translation worker result is malformed.", retryable: false, exception);
        }
    }
}
