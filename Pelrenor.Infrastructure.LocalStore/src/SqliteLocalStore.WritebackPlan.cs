/*
 * Persists a newly planned CAD writeback operation for a workspace in one SQLite transaction. It
 * first checks in memory that the workspace holds a single matching plan with no receipt, and that
 * the plan's base and result revisions match the expected revision and the workspace's advanced
 * revision. Inside the transaction it rereads the stored revision and rolls back for an unknown
 * workspace, a stale revision or a reused operation id. Otherwise it advances the revision,
 * inserts one header row and one row per plan item, then commits. The returned status says which
 * outcome happened and carries the persisted revision where one is known.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    /// <summary>
    /// Optimistic concurrency: the caller passes the revision it loaded as expectedRevision and a
    /// workspace already advanced past it. The write succeeds only if storage still holds
    /// expectedRevision.
    /// </summary>
    public async Task<WorkspaceStoreWriteResult> SaveNewWritebackPlanAsync(
        OperationId operationId,
        Workspace workspace,
        WorkspaceRevision expectedRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        EnsureInitialized();

        // The workspace must sit exactly one step past the expected revision, as defined by
        // Next(). A workspace that skipped or repeated a step is a caller error, so this throws
        // rather than returning a status.
        if (workspace.Revision != expectedRevision.Next())
            throw new ArgumentException("Committed writeback plan must advance revision exactly once.", nameof(workspace));

        // SingleOrDefault throws if two operations share the id and yields null if none match, so
        // exactly one plan can be selected.
        CompletedCadWritebackOperation? planOperation = workspace.CadWritebackOperations
            .SingleOrDefault(operation => operation.Plan.OperationId == operationId);
        // A plan counts as new only if it has no receipt yet. Its scope must be based on
        // expectedRevision, and its result revision must equal the workspace's new revision. For
        // example, expected 4 and workspace 5 require BaseRevision 4 and ResultRevision 5.
        if (planOperation is null ||
            planOperation.Receipt is not null ||
            planOperation.Plan.Scope.BaseRevision != expectedRevision ||
            planOperation.Plan.ResultRevision != workspace.Revision)
        {
            throw new ArgumentException(
                "Workspace does not contain the requested new writeback plan.",
                nameof(workspace));
        }

        // The connection and transaction are disposed on every exit path, including the early
        // conflict returns below.
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction();

        // The revision is read inside the same transaction that later updates it, so the check and
        // the write see the same stored state.
        WorkspaceRevision? persistedRevision = await ReadWorkspaceRevisionAsync(
            connection,
            transaction,
            workspace.Id,
            cancellationToken).ConfigureAwait(false);
        // No stored revision means the workspace row does not exist. The result then carries no
        // revision.
        if (!persistedRevision.HasValue)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new WorkspaceStoreWriteResult(WorkspaceStoreWriteStatus.NotFound);
        }

        // A differing stored revision means another writer got there first. The stored value is
        // returned so the caller can reload from it.
        if (persistedRevision.Value != expectedRevision)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new WorkspaceStoreWriteResult(
                WorkspaceStoreWriteStatus.RevisionConflict,
                persistedRevision.Value);
        }

        // An operation id must be unused in both the general operation table and the writeback
        // table. The || skips the second query when the first already finds a match.
        if (await OperationExistsAsync(connection, transaction, operationId, cancellationToken)
                .ConfigureAwait(false) ||
            await CadWritebackOperationExistsAsync(
                connection,
                transaction,
                operationId,
                cancellationToken).ConfigureAwait(false))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new WorkspaceStoreWriteResult(
                WorkspaceStoreWriteStatus.OperationConflict,
                persistedRevision);
        }

        // The stored revision moves from expectedRevision to the workspace's revision before any
        // plan rows are written. Nothing becomes visible until the commit at the end.
        await UpdateWorkspaceRevisionAsync(
            connection,
            transaction,
            workspace.Id,
            expectedRevision,
            workspace.Revision,
            cancellationToken).ConfigureAwait(false);

        // Only the plan selected by the validation above is written. Other writeback operations in
        // the workspace are not touched here.
        CadWritebackPlan plan = planOperation.Plan;
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The receipt columns and host_version are written as NULL because the plan was
            // checked to have no receipt. They are left for completion to fill.
            command.CommandText = """
INSERT INTO cad_writeback_operations(
    operation_id, workspace_id, scope_id, base_revision, created_from,
    scope_created_at_utc, drawing_identity, drawing_instance_id, mode,
    target_language, target_layer, delivery_policy, plan_hash, planned_at_utc,
    plan_result_revision, receipt_completed_at_utc, receipt_result_revision, host_version)
VALUES (
    $operation_id, $workspace_id, $scope_id, $base_revision, $created_from,
    $scope_created_at_utc, $drawing_identity, $drawing_instance_id, $mode,
    $target_language, $target_layer, $delivery_policy, $plan_hash, $planned_at_utc,
    $plan_result_revision, NULL, NULL, NULL);
""";
            command.Parameters.AddWithValue("$operation_id", plan.OperationId.Value);
            command.Parameters.AddWithValue("$workspace_id", workspace.Id.Value);
            command.Parameters.AddWithValue("$scope_id", plan.Scope.Id.Value);
            command.Parameters.AddWithValue("$base_revision", plan.Scope.BaseRevision.Value);
            // Enum-like scope and layout values go through ToStorageValue, and timestamps go
            // through ToStorageTime, so stored text follows one conversion for each kind.
            command.Parameters.AddWithValue("$created_from", ToStorageValue(plan.Scope.CreatedFrom));
            command.Parameters.AddWithValue("$scope_created_at_utc", ToStorageTime(plan.Scope.CreatedAt));
            command.Parameters.AddWithValue("$drawing_identity", plan.DrawingIdentity);
            command.Parameters.AddWithValue("$drawing_instance_id", plan.DrawingInstanceId);
            command.Parameters.AddWithValue("$mode", plan.Mode);
            command.Parameters.AddWithValue("$target_language", plan.TargetLanguage);
            command.Parameters.AddWithValue("$target_layer", plan.TargetLayer);
            command.Parameters.AddWithValue("$delivery_policy", plan.DeliveryPolicy);
            command.Parameters.AddWithValue("$plan_hash", plan.PlanHash);
            command.Parameters.AddWithValue("$planned_at_utc", ToStorageTime(plan.CreatedAt));
            command.Parameters.AddWithValue("$plan_result_revision", plan.ResultRevision.Value);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Each item's list index is stored as its ordinal, so the third item gets ordinal 2 and
        // plan order can be rebuilt. With an empty Items list, only the header row is inserted.
        for (int ordinal = 0; ordinal < plan.Items.Count; ordinal++)
        {
            CadWritebackPlanItem item = plan.Items[ordinal];
            // A fresh command is created for each item, so parameters from the previous item
            // cannot carry over.
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO cad_writeback_plan_items(
    operation_id, unit_id, candidate_id, ordinal, source_id, source_handle,
    source_object_type, source_fingerprint, target_text, target_layer,
    protected_runs_json, layout_candidate_id, layout_candidate_hash,
    layout_adoption_source, layout_strategy, layout_priority, layout_text_height, layout_width_factor,
    layout_mtext_width, layout_position_policy, layout_policy_version,
    layout_probe_version, layout_style_fingerprint, layout_geometry_fingerprint,
    layout_measurement_json, layout_fit_evidence_json, layout_measured_at_utc)
VALUES (
    $operation_id, $unit_id, $candidate_id, $ordinal, $source_id, $source_handle,
    $source_object_type, $source_fingerprint, $target_text, $target_layer,
    $protected_runs_json, $layout_candidate_id, $layout_candidate_hash,
    $layout_adoption_source, $layout_strategy, $layout_priority, $layout_text_height, $layout_width_factor,
    $layout_mtext_width, $layout_position_policy, $layout_policy_version,
    $layout_probe_version, $layout_style_fingerprint, $layout_geometry_fingerprint,
    $layout_measurement_json, $layout_fit_evidence_json, $layout_measured_at_utc);
""";
            command.Parameters.AddWithValue("$operation_id", plan.OperationId.Value);
            command.Parameters.AddWithValue("$unit_id", item.UnitId.Value);
            command.Parameters.AddWithValue("$candidate_id", item.CandidateId.Value);
            command.Parameters.AddWithValue("$ordinal", ordinal);
            command.Parameters.AddWithValue("$source_id", item.SourceId.Value);
            command.Parameters.AddWithValue("$source_handle", item.SourceHandle);
            command.Parameters.AddWithValue("$source_object_type", item.SourceObjectType);
            command.Parameters.AddWithValue("$source_fingerprint", item.SourceFingerprint);
            command.Parameters.AddWithValue("$target_text", item.TargetText);
            command.Parameters.AddWithValue("$target_layer", item.TargetLayer);
            // Protected runs are stored as JSON text in one column instead of child rows.
            command.Parameters.AddWithValue(
                "$protected_runs_json",
                SerializeCadProtectedRuns(item.ProtectedRuns));
            command.Parameters.AddWithValue("$layout_candidate_id", item.Layout.CandidateId);
            command.Parameters.AddWithValue("$layout_candidate_hash", item.Layout.CandidateHash);
            command.Parameters.AddWithValue(
                "$layout_adoption_source",
                ToStorageValue(item.Layout.AdoptionSource));
            command.Parameters.AddWithValue(
                "$layout_strategy",
                ToStorageValue(item.Layout.Strategy));
            command.Parameters.AddWithValue("$layout_priority", item.Layout.Priority);
            command.Parameters.AddWithValue("$layout_text_height", item.Layout.TextHeight);
            command.Parameters.AddWithValue("$layout_width_factor", item.Layout.WidthFactor);
            // MTextWidth is optional. It is bound with an explicit REAL type and DBNull.Value so
            // that a missing width becomes SQL NULL.
            command.Parameters.Add("$layout_mtext_width", SqliteType.Real).Value =
                item.Layout.MTextWidth is null ? DBNull.Value : item.Layout.MTextWidth.Value;
            command.Parameters.AddWithValue(
                "$layout_position_policy",
                item.Layout.PositionPolicy);
            command.Parameters.AddWithValue(
                "$layout_policy_version",
                item.Layout.PolicyVersion);
            command.Parameters.AddWithValue(
                "$layout_probe_version",
                item.Layout.ProbeVersion);
            command.Parameters.AddWithValue(
                "$layout_style_fingerprint",
                item.Layout.StyleFingerprint);
            command.Parameters.AddWithValue(
                "$layout_geometry_fingerprint",
                item.Layout.GeometryFingerprint);
            // Measurement and fit evidence are serialized to JSON columns beside the scalar layout
            // fields copied from the same item.Layout.
            command.Parameters.AddWithValue(
                "$layout_measurement_json",
                SerializeCadNativeMeasurement(item.Layout.Measurement));
            command.Parameters.AddWithValue(
                "$layout_fit_evidence_json",
                SerializeCadLayoutFitEvidence(item.Layout.FitEvidence));
            command.Parameters.AddWithValue(
                "$layout_measured_at_utc",
                ToStorageTime(item.Layout.MeasuredAt));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Committing publishes the revision change, the header row and all item rows together.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // On success the result carries the new workspace revision, not the expected one.
        return new WorkspaceStoreWriteResult(
            WorkspaceStoreWriteStatus.Committed,
            workspace.Revision);
    }
}
