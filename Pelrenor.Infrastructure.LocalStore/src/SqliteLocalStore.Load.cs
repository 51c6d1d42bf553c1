/*
 * Rebuilds one workspace from the SQLite store by replaying its recorded events in revision order,
 * all inside a single transaction. It reads the workspace header, the base CAD sources and units,
 * and any stored CAD scope snapshots. It then reads the headers of translation, writeback and
 * review operations and indexes each kind by the revision it produced. A loop walks revisions 2 up
 * to the header's revision and applies exactly one matching event per step to the immutable
 * Workspace, checking the resulting revision and, for writeback plans, the plan hash. Any gap,
 * duplicate or mismatch raises LocalStoreCorruptionException; a missing header yields null.
 */
using System.Buffers.Binary;
using System.Data;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    /// <summary>
    /// Returns null when no header row exists for the id. Otherwise it returns the fully replayed
    /// workspace, or throws LocalStoreCorruptionException when the stored events cannot reproduce
    /// the header's revision.
    /// </summary>
    private async Task<Workspace?> LoadCoreAsync(
        WorkspaceId workspaceId,
        CancellationToken cancellationToken)
    {
        EnsureInitialized();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Every read below uses this one transaction, so all queries see the same snapshot of the
        // database. It is committed only after every check has passed; any throw or early return
        // disposes it without a commit.
        await using var transaction = connection.BeginTransaction();
        if (await ReadWorkspaceHeaderAsync(
                connection,
                transaction,
                workspaceId,
                cancellationToken).ConfigureAwait(false)
            is not { } header)
        {
            // Only reads have happened so far, so leaving without a commit loses nothing.
            return null;
        }

        var cadSources = await ReadCadSourcesAsync(
            connection,
            transaction,
            workspaceId,
            cancellationToken).ConfigureAwait(false);
        var units = await ReadWorkspaceUnitsAsync(
            connection,
            transaction,
            workspaceId,
            cancellationToken).ConfigureAwait(false);
        // The scope event headers are buffered and the reader is closed before the per-revision
        // snapshot queries run on the same connection and transaction.
        var cadScopeEventHeaders = new List<StoredCadScopeEventHeader>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Ordering by revision makes the later dictionary fill in ascending order. Replay does
            // not depend on this order, because the replay loop looks events up by revision
            // number.
            command.CommandText = """
                SELECT revision, instance_id, extracted_at_utc,
                       legacy_translation_skipped_count
                FROM cad_scope_events
                WHERE workspace_id=$id
                ORDER BY revision;
                """;
            command.Parameters.AddWithValue("$id", workspaceId.Value);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                cadScopeEventHeaders.Add(new StoredCadScopeEventHeader(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    ParseStorageTime(reader.GetString(2)),
                    reader.GetInt32(3)));
            }
        }

        var cadScopeEvents = new Dictionary<long, StoredCadScopeEvent>();
        foreach (var scopeHeader in cadScopeEventHeaders)
        {
            var scopedSources = await ReadCadScopeSourcesAsync(
                connection,
                transaction,
                workspaceId,
                scopeHeader.Revision,
                cancellationToken).ConfigureAwait(false);
            var scopedUnits = await ReadCadScopeUnitsAsync(
                connection,
                transaction,
                workspaceId,
                scopeHeader.Revision,
                cancellationToken).ConfigureAwait(false);
            // A snapshot must contain at least one source and as many unit rows as source rows.
            // For example, 3 sources with 2 units is rejected as an incomplete snapshot.
            if (scopedSources.Count == 0 || scopedSources.Count != scopedUnits.Count)
            {
                throw new LocalStoreCorruptionException(
                    $"范围事件 revision {scopeHeader.Revision} 的快照不完整。");
            }

            // Dictionary.Add throws ArgumentException if two scope rows share the same revision.
            cadScopeEvents.Add(
                scopeHeader.Revision,
                new StoredCadScopeEvent(
                    scopeHeader.InstanceId,
                    scopeHeader.ExtractedAt,
                    scopeHeader.LegacyTranslationSkippedCount,
                    scopedSources,
                    scopedUnits));
        }

        // The replay loop below starts at revision 2, so this freshly built workspace, made from
        // the header's drawing data and the base sources and units, serves as the state before any
        // recorded event.
        var workspace = Workspace.Create(
            workspaceId,
            CadLayoutDocument.Create(
                header.DrawingIdentity,
                header.DrawingInstanceId,
                cadSources,
                header.LegacyTranslationSkippedCount,
                header.ExtractedAt),
            units);
        var translationHeaders = await ReadCompletedOperationHeadersAsync(
            connection,
            transaction,
            workspaceId,
            cancellationToken).ConfigureAwait(false);
        var cadOperationHeaders = await ReadCadWritebackOperationHeadersAsync(
            connection,
            transaction,
            workspaceId,
            cancellationToken).ConfigureAwait(false);
        var reviewHeaders = await ReadReviewOperationHeadersAsync(
            connection,
            transaction,
            workspaceId,
            cancellationToken).ConfigureAwait(false);
        // Each index maps a produced revision number to its operation, so the replay loop can find
        // the event for a revision in one lookup. ToDictionary throws ArgumentException if two
        // operations of the same kind claim the same revision.
        var operationByResultRevision = translationHeaders.ToDictionary(
            static translation => translation.ResultRevision!.Value.Value);
        var cadOperationByResultRevision = cadOperationHeaders.ToDictionary(
            static operation => operation.PlanResultRevision.Value);
        // Only writeback operations that already have a receipt get a second entry here, keyed by
        // the receipt's revision. One writeback can therefore occupy two revisions: one for its
        // plan and a later one for its receipt.
        var cadReceiptByResultRevision = cadOperationHeaders
            .Where(static operation => operation.ReceiptResultRevision is not null)
            .ToDictionary(static operation => operation.ReceiptResultRevision!.Value.Value);
        // Review headers are indexed by hand so that a duplicate revision surfaces as a corruption
        // error with a clear message rather than as ArgumentException.
        var reviewOperationByResultRevision = new Dictionary<long, StoredReviewOperationHeader>();
        foreach (var reviewHeader in reviewHeaders)
        {
            if (!reviewOperationByResultRevision.TryAdd(
                    reviewHeader.ResultRevision.Value,
                    reviewHeader))
            {
                throw new LocalStoreCorruptionException(
                    $"Workspace has multiple review operations at revision {reviewHeader.ResultRevision.Value}.");
            }
        }

        // Before any replay, every event of every kind is registered in this one map under its
        // revision, together with a kind label and the header's final revision.
        var revisionEvents = new Dictionary<long, string>();
        foreach (var completedHeader in translationHeaders)
        {
            RegisterRevisionEvent(
                revisionEvents,
                completedHeader.ResultRevision!.Value.Value,
                "translation",
                header.Revision.Value);
        }

        foreach (var planHeader in cadOperationHeaders)
        {
            RegisterRevisionEvent(
                revisionEvents,
                planHeader.PlanResultRevision!.Value,
                "writeback_plan",
                header.Revision.Value);
            if (planHeader.ReceiptResultRevision is { } receiptRevision)
            {
                RegisterRevisionEvent(
                    revisionEvents,
                    receiptRevision.Value,
                    "writeback_receipt",
                    header.Revision.Value);
            }
        }

        foreach (var reviewHeader in reviewHeaders)
        {
            RegisterRevisionEvent(
                revisionEvents,
                reviewHeader.ResultRevision!.Value,
                "review",
                header.Revision.Value);
        }

        foreach (var cadScopeRevision in cadScopeEvents.Keys)
        {
            RegisterRevisionEvent(
                revisionEvents,
                cadScopeRevision,
                "cad_scope",
                header.Revision.Value);
        }

        // Each revision from 2 to the header's revision is replayed exactly once. Sources are
        // tried in a fixed order: scope snapshot, translation, writeback plan, writeback receipt,
        // review. The first match is applied, and continue moves to the next revision. For
        // example, a header revision of 5 replays revisions 2, 3, 4 and 5, and a header revision
        // of 1 skips the loop entirely.
        for (long revision = 2; revision <= header.Revision.Value; revision++)
        {
            if (cadScopeEvents.TryGetValue(revision, out var cadScopeEvent))
            {
                // A scope event replaces the layout document with its stored snapshot. It keeps
                // the header's drawing identity but uses the snapshot's own instance id, sources,
                // skipped count and extraction time.
                workspace = workspace.AttachCadScope(
                    CadLayoutDocument.Create(
                        header.DrawingIdentity,
                        cadScopeEvent.InstanceId,
                        cadScopeEvent.Sources,
                        cadScopeEvent.LegacyTranslationSkippedCount,
                        cadScopeEvent.ExtractedAt),
                    cadScopeEvent.Units);
                continue;
            }

            if (operationByResultRevision.TryGetValue(revision, out var translationHeader))
            {
                var scopedUnitIds = await ReadScopeUnitsAsync(
                    connection,
                    transaction,
                    translationHeader.OperationId,
                    cancellationToken).ConfigureAwait(false);
                var scope = OperationScope.Create(
                    translationHeader.ScopeId,
                    translationHeader.WorkspaceId,
                    translationHeader.BaseRevision,
                    scopedUnitIds,
                    translationHeader.CreatedFrom,
                    translationHeader.ScopeCreatedAt);
                var candidates = await ReadCandidatesAsync(
                    connection,
                    transaction,
                    translationHeader.OperationId,
                    cancellationToken).ConfigureAwait(false);
                // These stored fields are checked before the domain call, so a damaged row is
                // reported as corruption rather than failing inside CompleteTranslation.
                if (translationHeader.FinishedAt is null)
                {
                    throw new LocalStoreCorruptionException(
                        $"Completed translation operation '{translationHeader.OperationId}' has no completion time.");
                }

                // Every candidate must carry the operation's target language. An empty candidate
                // list passes this check.
                if (candidates.Any(candidate => candidate.TargetLanguage != translationHeader.TargetLanguage))
                {
                    throw new LocalStoreCorruptionException(
                        "Candidate language does not match its translation operation.");
                }

                // Outcome and metrics are required for a completed translation; a null for either
                // throws corruption inline through the ?? operator.
                workspace = workspace.CompleteTranslation(
                    translationHeader.OperationId,
                    scope,
                    candidates,
                    translationHeader.FinishedAt.Value,
                    translationHeader.Outcome ?? throw new LocalStoreCorruptionException(
                        $"Completed translation operation '{translationHeader.OperationId}' has no outcome."),
                    translationHeader.Metrics ?? throw new LocalStoreCorruptionException(
                        $"Completed translation operation '{translationHeader.OperationId}' has no metrics."));
                continue;
            }

            if (cadOperationByResultRevision.TryGetValue(
                    revision,
                    out var cadHeader))
            {
                var selections = await ReadCadWritebackSelectionsAsync(
                    connection,
                    transaction,
                    cadHeader.OperationId,
                    cadHeader.DrawingInstanceId,
                    cancellationToken).ConfigureAwait(false);
                // The writeback scope is rebuilt from the unit ids of the stored selections rather
                // than from a separate scope table.
                var scope = OperationScope.Create(
                    cadHeader.ScopeId,
                    cadHeader.WorkspaceId,
                    cadHeader.BaseRevision,
                    selections.Select(static selection => selection.UnitId),
                    cadHeader.CreatedFrom,
                    cadHeader.ScopeCreatedAt);
                // The plan is rebuilt by the domain from the stored inputs, not copied from
                // storage, so the next lines can compare the result with the stored plan.
                workspace = workspace.PlanCadWriteback(
                    cadHeader.OperationId,
                    scope,
                    selections,
                    cadHeader.Mode,
                    cadHeader.TargetLanguage,
                    cadHeader.TargetLayer,
                    cadHeader.DeliveryPolicy,
                    cadHeader.PlannedAt);
                // Single throws if the rebuilt workspace holds no writeback operation with this
                // id, or more than one.
                var plan = workspace.CadWritebackOperations
                    .Single(operation => operation.Plan.OperationId == cadHeader.OperationId)
                    .Plan;
                // The recomputed plan must land exactly on its recorded revision, and its hash
                // must match the stored hash character for character. This detects stored inputs
                // that no longer reproduce the same plan.
                if (workspace.Revision != cadHeader.PlanResultRevision ||
                    !string.Equals(
                        plan.PlanHash,
                        cadHeader.PlanHash,
                        StringComparison.Ordinal))
                {
                    throw new LocalStoreCorruptionException(
                        $"Writeback plan '{cadHeader.OperationId}' failed revision or hash validation.");
                }

                continue;
            }

            if (cadReceiptByResultRevision.TryGetValue(
                    revision,
                    out var cadReceiptHeader))
            {
                var receipt = await ReadCadWritebackReceiptAsync(
                    connection,
                    transaction,
                    cadReceiptHeader,
                    cancellationToken).ConfigureAwait(false);
                // Applying the receipt must advance the workspace exactly to the revision the
                // receipt recorded; otherwise the receipt is out of sequence.
                workspace = workspace.CompleteCadWriteback(receipt);
                if (workspace.Revision !=
                        cadReceiptHeader.ReceiptResultRevision)
                {
                    throw new LocalStoreCorruptionException(
                        $"Writeback receipt '{cadReceiptHeader.OperationId}' has a non-sequential revision.");
                }

                continue;
            }

            if (reviewOperationByResultRevision.TryGetValue(
                    revision,
                    out var reviewHeader))
            {
                // The review action is passed to the item read so each item is read for the fields
                // that action uses.
                var reviewItems = await ReadReviewOperationItemsAsync(
                    connection,
                    transaction,
                    reviewHeader.OperationId,
                    reviewHeader.Action,
                    cancellationToken).ConfigureAwait(false);
                var reviewScope = OperationScope.Create(
                    reviewHeader.ScopeId,
                    reviewHeader.WorkspaceId,
                    reviewHeader.BaseRevision,
                    reviewItems.Select(static item => item.UnitId),
                    reviewHeader.CreatedFrom,
                    reviewHeader.ScopeCreatedAt);
                // InvalidOperationException thrown by the domain during replay is rewrapped as
                // corruption, with the original kept as the inner exception. Other exception types
                // pass through unchanged.
                try
                {
                    workspace = reviewHeader.Action switch
                    {
                        ReviewAction.ApplyCandidate => workspace.ApplyCandidate(
                            reviewHeader.OperationId,
                            reviewScope,
                            reviewItems
                                .Select(static item => item.ManualCandidate is not null
                                    ? CandidateSelection.Manual(item.ManualCandidate)
                                    : CandidateSelection.Existing(item.UnitId, item.CandidateId!.Value))
                                .ToArray(),
                            reviewHeader.AppliedAt),
                        ReviewAction.SetReviewDecision => workspace.SetReviewDecision(
                            reviewHeader.OperationId,
                            reviewScope,
                            reviewItems.Select(static item =>
                                new ReviewDecisionSelection(
                                    item.UnitId,
                                    item.Decision!.Value,
                                    item.Reason)),
                            reviewHeader.AppliedAt),
                        ReviewAction.SetProtection => workspace.SetProtection(
                            reviewHeader.OperationId,
                            reviewScope,
                            reviewItems.Select(static item =>
                                new ProtectionSelection(
                                    item.UnitId,
                                    item.Protection!.Value)),
                            reviewHeader.AppliedAt),
                        _ => throw new LocalStoreCorruptionException(
                            $"Review operation '{reviewHeader.OperationId}' has an unsupported action.")
                    };
                }
                catch (InvalidOperationException exception)
                {
                    throw new LocalStoreCorruptionException(
                        $"Review operation '{reviewHeader.OperationId}' failed domain replay validation.",
                        exception);
                }

                // Each review must move the workspace exactly to the revision recorded for it.
                if (workspace.Revision != reviewHeader.ResultRevision)
                {
                    throw new LocalStoreCorruptionException(
                        $"Review operation '{reviewHeader.OperationId}' has a non-sequential revision.");
                }

                continue;
            }

            // No source claimed this revision, so the event history has a gap.
            throw new LocalStoreCorruptionException(
                $"Workspace '{workspaceId}' is missing revision event {revision}.");
        }

        // Final cross-check: after replay, or straight after the base state when the loop did not
        // run, the workspace revision must equal the header's stored revision.
        if (workspace.Revision != header.Revision)
        {
            throw new LocalStoreCorruptionException(
                $"Workspace '{workspaceId}' revision does not match its completed operation ledger.");
        }

        // The workspace is returned only after the commit succeeds.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return workspace;
    }
}
