/*
 * Runs one translation of a scope. It checks that the workspace is at the scope's revision, builds
 * worker units from the stored units and any shortening constraints, registers the operation in
 * the ledger, calls the worker, turns its candidates into domain candidates and commits the
 * advanced workspace. The local started flag records whether the ledger entry exists, and that
 * decides whether a later error or cancellation must also close that entry. Errors before the
 * ledger start are returned directly. Most errors after it go through FailAsync, which marks the
 * entry failed on a best-effort basis.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// Translates the scope's units through the translation worker. The operation is recorded as
/// running in the ledger first, and ends either committed with its candidates or marked failed or
/// canceled.
/// </summary>
public sealed class TranslateScopeHandler
{
    /// <summary>
    /// Applied when the command carries no deadline.
    /// </summary>
    private static readonly TimeSpan DefaultDeadline = TimeSpan.FromMinutes(10);

    private readonly IWorkspaceStore _store;
    private readonly IOperationLedger _ledger;
    private readonly ITranslationWorkerClient _worker;

    public TranslateScopeHandler(
        IWorkspaceStore store,
        IOperationLedger ledger,
        ITranslationWorkerClient worker)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _worker = worker ?? throw new ArgumentNullException(nameof(worker));
    }

    public async Task<ApplicationResult<TranslateScopeResult>> HandleAsync(
        TranslateScopeCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        var operationId = command.OperationId;
        // Becomes true only after the ledger accepts the entry. The catch blocks read it so that
        // an entry that was never created is not failed or canceled.
        var started = false;
        try
        {
            // A scope is usable only at its base revision, so a stale scope fails here before
            // anything is written.
            var loaded = await WorkspaceErrors.LoadScopeAsync(_store, command.Scope, cancellationToken).ConfigureAwait(false);
            if (loaded.Value is not { } workspace)
            {
                return Failure(loaded.Error!);
            }

            // startedAt feeds both the ledger entry and the default deadline. A command with no
            // deadline gives the worker startedAt plus ten minutes.
            var startedAt = DateTimeOffset.UtcNow;
            OperationLedgerEntry entry;
            IReadOnlyList<TranslationWorkerUnit> units;
            // Validation errors here become translation.invalid_request with no ledger call,
            // because nothing has been started yet.
            try
            {
                units = CreateUnits(workspace, command);
                // Later steps read the target language from this entry rather than from the
                // command, so the request and the candidates use the entry's value.
                entry = OperationLedgerEntry.Start(operationId, command.Scope, command.TargetLanguage, startedAt);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                return Failure(new ApplicationError("translation.invalid_request", exception.Message));
            }

            var start = await _ledger.TryStartRunningOperationAsync(entry, cancellationToken).ConfigureAwait(false);
            // Accepted matches no case and falls through to the translation. The other three
            // statuses return before the ledger holds a running entry.
            switch (start.Status)
            {
                case OperationStartStatus.WorkspaceMissing:
                    return Failure(WorkspaceErrors.NotFound());
                case OperationStartStatus.WorkspaceRevisionMismatch:
                    return Failure(WorkspaceErrors.RevisionConflict(start.CurrentRevision));
                case OperationStartStatus.DuplicateOperation:
                    return Failure(WorkspaceErrors.DuplicateOperation());
            }

            // From here on the ledger holds a running entry, and every exit below either fails,
            // cancels or commits it, except the operation.not_running path.
            started = true;
            // A null knowledge snapshot becomes the empty snapshot, and a null deadline becomes
            // startedAt plus DefaultDeadline.
            var request = new TranslationWorkerRequest(
                operationId,
                command.SourceLanguage,
                entry.TargetLanguage,
                command.Domain,
                command.Intent,
                command.DeadlineUtc ?? startedAt + DefaultDeadline,
                units,
                command.KnowledgeSnapshot ?? TranslationWorkerKnowledgeSnapshot.Empty);
            TranslationWorkerResult result;
            try
            {
                // Caller cancellation thrown from here reaches the outer catch, which cancels the
                // ledger entry.
                result = await _worker.TranslateAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (TranslationWorkerException exception)
            {
                // Worker faults keep their own code, message and retryable flag in the error
                // returned to the caller.
                return await FailAsync(new ApplicationError(exception.Code, exception.Message, exception.Retryable))
                    .ConfigureAwait(false);
            }

            // A provider failure arrives as an ordinary result, not as an exception. A missing
            // ProviderFailure reports category unknown and is not retryable.
            if (result.Outcome == TranslationWorkerOutcome.ProviderFailed)
            {
                return await FailAsync(new ApplicationError(
                        "worker.provider_failed",
                        $"Translation provider failed ({result.ProviderFailure?.Category ?? "unknown"}).",
                        result.ProviderFailure?.Retryable ?? false))
                    .ConfigureAwait(false);
            }

            // One completion time is shared by every candidate and by the workspace's completion
            // record.
            var completedAt = DateTimeOffset.UtcNow;
            Workspace updated;
            try
            {
                // Each candidate ID comes from CreateCandidateId, so the same operation and unit
                // always give the same ID. Every candidate carries the entry's target language and
                // the command's intent.
                var candidates = result.Candidates.Select(candidate => TranslationCandidate.Create(
                    CreateCandidateId(operationId, candidate.UnitId),
                    candidate.UnitId,
                    candidate.SourceFingerprint,
                    candidate.TargetText,
                    candidate.Source,
                    entry.TargetLanguage,
                    completedAt,
                    candidate.Confidence,
                    candidate.QaFindings.Select(finding =>
                        TranslationQaFinding.Create(finding.Code, finding.Severity, finding.Message)),
                    command.Intent)).ToArray();
                var metrics = result.Metrics;
                // Any outcome other than NeedsReview maps to Passed, and ProviderFailed never
                // reaches here because it returned above. Validation errors thrown by the Create
                // calls or by CompleteTranslation become worker.result_invalid.
                updated = workspace.CompleteTranslation(
                    operationId,
                    command.Scope,
                    candidates,
                    completedAt,
                    result.Outcome == TranslationWorkerOutcome.NeedsReview
                        ? TranslationOperationOutcome.NeedsReview
                        : TranslationOperationOutcome.Passed,
                    new TranslationOperationMetrics(
                        metrics.TotalElapsedMs,
                        metrics.ProviderElapsedMs,
                        metrics.InputUnitCount,
                        metrics.OutputUnitCount,
                        metrics.PromptCharacters,
                        metrics.ResponseCharacters,
                        metrics.PromptTokens,
                        metrics.CompletionTokens,
                        metrics.CacheHitTokens,
                        metrics.CacheMissTokens,
                        metrics.ReasoningTokens,
                        metrics.ActualModel,
                        metrics.ProviderRequestCount));
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                return await FailAsync(new ApplicationError("worker.result_invalid", exception.Message))
                    .ConfigureAwait(false);
            }

            // The commit is conditional on the revision the workspace was loaded at. A write by
            // someone else since then comes back as a status, not an exception.
            var write = await _store.CommitCompletedOperationAsync(
                operationId,
                updated,
                workspace.Revision,
                cancellationToken).ConfigureAwait(false);
            // Checked before FromWrite, whose switch would map this status to store.failed. The
            // entry is not failed here because FailOperationAsync would find nothing running.
            if (write.Status == WorkspaceStoreWriteStatus.OperationNotRunning)
            {
                return Failure(new ApplicationError("operation.not_running", "Operation is no longer running."));
            }

            if (WorkspaceErrors.FromWrite(write) is { } error)
            {
                return await FailAsync(error).ConfigureAwait(false);
            }

            // Single picks the record that CompleteTranslation added for this operation. Its
            // revision, candidates, outcome and metrics form the reply.
            var completed = updated.TranslationOperations.Single(operation => operation.OperationId == operationId);
            return ApplicationResult<TranslateScopeResult>.Success(new TranslateScopeResult(
                completed.ResultRevision,
                completed.Candidates,
                completed.Outcome,
                completed.Metrics));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation before the ledger start needs no cleanup. After it, the entry is
            // canceled with CancellationToken.None, because the caller's token is already
            // canceled.
            if (started)
            {
                await _ledger.CancelOperationAsync(operationId, DateTimeOffset.UtcNow, CancellationToken.None)
                    .ConfigureAwait(false);
            }

            return ApplicationResult<TranslateScopeResult>.Canceled();
        }
        catch
        {
            // Any other exception, including a cancellation this token did not cause, is reported
            // as store.failed. If the entry was started, it is failed as well.
            return started
                ? await FailAsync(WorkspaceErrors.StoreFailed()).ConfigureAwait(false)
                : Failure(WorkspaceErrors.StoreFailed());
        }

        // Captures operationId from HandleAsync. The ledger stores only the error code, while the
        // caller receives the full error.
        async Task<ApplicationResult<TranslateScopeResult>> FailAsync(ApplicationError error)
        {
            // Best effort: the error goes back to the caller even when the ledger cannot be
            // updated, and the next host start marks a still-running entry interrupted.
            try
            {
                await _ledger.FailOperationAsync(operationId, error.Code, DateTimeOffset.UtcNow, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch
            {
            }

            return Failure(error);
        }
    }

    private static ApplicationResult<TranslateScopeResult> Failure(ApplicationError error) =>
        ApplicationResult<TranslateScopeResult>.Failure(error);

    /// <summary>
    /// One worker unit per explicit unit, in scope order. A shortening constraint must name a unit
    /// of the scope and a candidate that unit already has.
    /// </summary>
    private static IReadOnlyList<TranslationWorkerUnit> CreateUnits(Workspace workspace, TranslateScopeCommand command)
    {
        // Each check in this method throws ArgumentException, and HandleAsync maps that to
        // translation.invalid_request.
        if (command.Scope.ExplicitUnitIds.Count == 0)
        {
            throw new ArgumentException("Translation scope cannot be empty.");
        }

        if (!TranslationIntents.IsSupported(command.Intent))
        {
            throw new ArgumentException("Translation intent is unsupported.");
        }

        // A null list counts as no constraints. Two constraints for the same unit make
        // ToDictionary throw ArgumentException, so duplicates are rejected as an invalid request
        // too.
        var constraints = (command.ShorteningConstraints ?? []).ToDictionary(static item => item.UnitId);
        if (constraints.Keys.Any(unitId => !command.Scope.ExplicitUnitIds.Contains(unitId)))
        {
            throw new ArgumentException("Shortening constraint names a unit outside the scope.");
        }

        var units = new List<TranslationWorkerUnit>(command.Scope.ExplicitUnitIds.Count);
        foreach (var unitId in command.Scope.ExplicitUnitIds)
        {
            // A scope unit that is missing from the workspace fails the whole request; it is not
            // skipped.
            if (!workspace.TryGetUnit(unitId, out var unit))
            {
                throw new ArgumentException($"Unit '{unitId}' is not in the workspace.");
            }

            TranslationWorkerShorteningConstraint? shortening = null;
            if (constraints.TryGetValue(unitId, out var constraint))
            {
                // If two candidates share the reference ID, SingleOrDefault throws
                // InvalidOperationException, which is also treated as an invalid request. The
                // reference's target text is copied into the constraint so the worker receives the
                // text to shorten.
                var reference = workspace.GetCandidates(unitId)
                    .SingleOrDefault(candidate => candidate.Id == constraint.ReferenceCandidateId)
                    ?? throw new ArgumentException("Shortening reference candidate does not exist for the unit.");
                shortening = new TranslationWorkerShorteningConstraint(
                    reference.Id,
                    reference.TargetText,
                    constraint.MaxLengthRatio,
                    constraint.MaxLineCount);
            }

            // Units without a constraint send a null shortening. Protected runs and neighbouring
            // context are copied into worker records.
            units.Add(new TranslationWorkerUnit(
                unit.Id,
                unit.SourceText,
                unit.SourceFingerprint,
                unit.ProtectedRuns.Select(static run => new TranslationWorkerProtectedRun(run.Token, run.Kind)).ToArray(),
                new TranslationWorkerContext(unit.Context.PreviousText, unit.Context.NextText),
                shortening));
        }

        return units;
    }

    /// <summary>
    /// Candidate IDs derive from the operation and unit, so one operation yields one stable ID per
    /// unit. Fields are length-prefixed before hashing.
    /// </summary>
    private static CandidateId CreateCandidateId(OperationId operationId, UnitId unitId)
    {
        // Length prefixes keep field boundaries unambiguous. Without them, operation op1 with unit
        // 2ab and operation op12 with unit ab both read op12ab. With them, the two become
        // 3:op13:2ab and 4:op122:ab.
        var text = operationId.Value.Length.ToString(CultureInfo.InvariantCulture) + ":" + operationId.Value +
                   unitId.Value.Length.ToString(CultureInfo.InvariantCulture) + ":" + unitId.Value;
        // The 64 hex characters of the SHA-256 digest are lowercased, and only the first 32, which
        // is 128 bits, follow the candidate_ prefix.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        return CandidateId.Parse("candidate_" + hash[..32]);
    }
}
