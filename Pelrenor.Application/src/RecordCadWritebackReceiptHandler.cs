/*
 * Records a CAD writeback receipt against a writeback operation already stored in a workspace. It
 * returns the resulting workspace revision together with counts of item outcomes. HandleAsync
 * loads the workspace and finds the operation by the receipt's operation id. If a receipt was
 * already recorded for that operation, it replays that result instead of writing again. A new
 * receipt is checked against the expected revision, applied through the workspace, and committed
 * with the loaded revision as the concurrency guard. Every failure, including unexpected
 * exceptions, comes back as an ApplicationResult instead of propagating.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed class RecordCadWritebackReceiptHandler
{
    private readonly IWorkspaceStore _store;

    public RecordCadWritebackReceiptHandler(IWorkspaceStore store)
    {
        _store = store ?? throw new System.ArgumentNullException("store");
    }

    public async System.Threading.Tasks.Task<ApplicationResult<RecordCadWritebackReceiptResult>> HandleAsync(
        RecordCadWritebackReceiptCommand command,
        System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(command, "command");
        try
        {
            Workspace workspace = await _store
                .LoadAsync(command.WorkspaceId, cancellationToken)
                .ConfigureAwait(false);
            if (workspace is null)
            {
                return ApplicationResult<RecordCadWritebackReceiptResult>.Failure(
                    new ApplicationError("workspace.not_found", "Workspace was not found."));
            }

            // If two operations share the id, SingleOrDefault throws InvalidOperationException,
            // and the outer catch reports that as store.failed.
            CompletedCadWritebackOperation completed = System.Linq.Enumerable.SingleOrDefault(
                workspace.CadWritebackOperations,
                item => item.Plan.OperationId == command.Receipt.OperationId);
            if (completed is null)
            {
                return ApplicationResult<RecordCadWritebackReceiptResult>.Failure(
                    new ApplicationError("writeback.operation_not_found", "写回计划不存在。"));
            }

            // A repeated submission with the same facts returns the revision stored when the
            // receipt was first recorded, and it skips the revision check, so retries are
            // idempotent; a receipt with different facts is rejected.
            if (completed.Receipt is not null)
            {
                return completed.Receipt.HasSameFacts(command.Receipt)
                    ? ApplicationResult<RecordCadWritebackReceiptResult>.Success(
                        CreateResult(
                            completed.ReceiptResultRevision.Value,
                            completed.Receipt))
                    : ApplicationResult<RecordCadWritebackReceiptResult>.Failure(
                        new ApplicationError("writeback.receipt_invalid", "该计划已登记不同的回执。"));
            }

            // This check runs after the replay branch, so a retry that arrives after other edits
            // to the workspace still succeeds.
            if (workspace.Revision != command.ExpectedRevision)
            {
                return ApplicationResult<RecordCadWritebackReceiptResult>.Failure(
                    new ApplicationError(
                        "workspace.revision_conflict",
                        "Expected workspace revision does not match the current revision.",
                        retryable: true,
                        currentRevision: workspace.Revision.Value));
            }

            Workspace updated;
            // CompleteCadWriteback reports a receipt that does not match its plan with
            // InvalidOperationException; only that type maps to receipt_invalid, and any other
            // exception falls to the outer catch.
            try
            {
                updated = workspace.CompleteCadWriteback(command.Receipt);
            }
            catch (System.InvalidOperationException)
            {
                return ApplicationResult<RecordCadWritebackReceiptResult>.Failure(
                    new ApplicationError(
                        "writeback.receipt_invalid",
                        "CAD writeback receipt did not match its persisted plan."));
            }

            // The revision the workspace was loaded at is passed as the expected revision; on
            // RevisionConflict the store's current revision is forwarded and may be null.
            WorkspaceStoreWriteResult write = await _store.CommitCadWritebackReceiptAsync(
                updated,
                workspace.Revision,
                command.Receipt.OperationId,
                cancellationToken).ConfigureAwait(false);
            if (write.Status == WorkspaceStoreWriteStatus.RevisionConflict)
            {
                return ApplicationResult<RecordCadWritebackReceiptResult>.Failure(
                    new ApplicationError(
                        "workspace.revision_conflict",
                        "Expected workspace revision does not match the current revision.",
                        retryable: true,
                        currentRevision: write.CurrentRevision?.Value));
            }

            if (write.Status == WorkspaceStoreWriteStatus.NotFound)
            {
                return ApplicationResult<RecordCadWritebackReceiptResult>.Failure(
                    new ApplicationError("writeback.operation_not_found", "Writeback operation was not found."));
            }

            // Any status other than Committed, RevisionConflict and NotFound is treated as a
            // retryable store failure.
            if (write.Status != WorkspaceStoreWriteStatus.Committed)
            {
                return ApplicationResult<RecordCadWritebackReceiptResult>.Failure(
                    new ApplicationError("store.failed", "CAD receipt was not persisted.", retryable: true));
            }
            return ApplicationResult<RecordCadWritebackReceiptResult>.Success(
                CreateResult(updated.Revision, command.Receipt));
        }
        catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ApplicationResult<RecordCadWritebackReceiptResult>.Canceled();
        }
        catch
        {
            return ApplicationResult<RecordCadWritebackReceiptResult>.Failure(
                new ApplicationError("store.failed", "CAD receipt state could not be persisted.", retryable: true));
        }
    }

    /// <summary>
    /// Each item counts once, as Applied, Skipped or Failed.
    /// </summary>
    private static RecordCadWritebackReceiptResult CreateResult(
        WorkspaceRevision revision,
        CadWritebackReceipt receipt)
    {
        // Makes three passes over Items; for example, outcomes Applied, Applied, Failed yield 2
        // applied, 0 skipped and 1 failed.
        return new RecordCadWritebackReceiptResult(
            revision,
            System.Linq.Enumerable.Count(receipt.Items, item => item.Outcome == CadWritebackItemOutcome.Applied),
            System.Linq.Enumerable.Count(receipt.Items, item => item.Outcome == CadWritebackItemOutcome.Skipped),
            System.Linq.Enumerable.Count(receipt.Items, item => item.Outcome == CadWritebackItemOutcome.Failed));
    }
}
