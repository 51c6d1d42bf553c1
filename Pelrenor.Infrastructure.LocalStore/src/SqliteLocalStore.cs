/*
 * Reads persisted workspace data back out of SQLite within a connection and transaction supplied
 * by the caller, and turns the rows into domain and stored-record objects. Translation units are
 * rebuilt from scalar columns plus two JSON columns. Operation, review and CAD writeback headers
 * are listed per workspace in revision order, or fetched singly by operation id. Review operation
 * items are checked column by column against the event's action, and a row whose payload shape
 * contradicts that action raises LocalStoreCorruptionException. The list and single-row readers
 * share their row mapping, so both rely on identical column layouts.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    /// <summary>
    /// Maps a row whose columns are, in order, unit id, source id, two text columns, protected-runs
    /// JSON and context JSON, so the caller's query must select exactly that layout. The context
    /// label is extended with each JSON column name, so a deserialization error can name both the
    /// row and the column being read.
    /// </summary>
    private static TranslationUnit ReadTranslationUnit(
        SqliteDataReader reader,
        string context)
    {
        var protectedRuns = DeserializeRequired<StoredProtectedRun[]>(
            reader.GetString(4),
            context + " protected_runs_json");
        var storedContext = DeserializeRequired<StoredUnitContext>(
            reader.GetString(5),
            context + " context_json");
        // Each protected run is rebuilt from its stored token and kind, and the stored
        // neighbouring texts become the unit's context.
        return TranslationUnit.Create(
            UnitId.Parse(reader.GetString(0)),
            SourceId.Parse(reader.GetString(1)),
            reader.GetString(2),
            reader.GetString(3),
            protectedRuns.Select(run => ProtectedRun.Create(run.Token, run.Kind)),
            new TranslationUnitContext(storedContext.PreviousText, storedContext.NextText));
    }

    /// <summary>
    /// Lists only operations with status 'completed' in one workspace, sorted by result_revision so
    /// that callers see them in the order they produced revisions.
    /// </summary>
    private static async Task<IReadOnlyList<StoredOperationHeader>> ReadCompletedOperationHeadersAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        WorkspaceId workspaceId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command that is not enlisted in the connection's
        // open transaction. Enlisting it also lets these reads see the caller's uncommitted
        // writes.
        command.Transaction = transaction;
        command.CommandText = """
SELECT operation_id, workspace_id, scope_id, base_revision, created_from,
       scope_created_at_utc, target_language, status, started_at_utc,
       finished_at_utc, result_revision, error_code, outcome, metrics_json
FROM operations
WHERE workspace_id = $workspace_id AND status = 'completed' ORDER BY result_revision;
""";
        // The id is bound as a parameter, so it is never spliced into the SQL text.
        command.Parameters.AddWithValue(
            "$workspace_id",
            workspaceId.Value);
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        var operations = new List<StoredOperationHeader>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The column order in the SELECT above must match the ordinals that
            // ReadOperationHeader reads.
            operations.Add(ReadOperationHeader(reader));
        }

        return operations;
    }

    /// <summary>
    /// No status filter applies here, unlike the translation listing: every review operation in the
    /// workspace is returned, ordered by result_revision.
    /// </summary>
    private static async Task<IReadOnlyList<StoredReviewOperationHeader>> ReadReviewOperationHeadersAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        WorkspaceId workspaceId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT operation_id, workspace_id, scope_id, base_revision, created_from,
                   scope_created_at_utc, action, applied_at_utc, result_revision
            FROM review_operations
            WHERE workspace_id = $workspace_id
            ORDER BY result_revision;
            """;
        command.Parameters.AddWithValue(
            "$workspace_id",
            workspaceId.Value);
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        var operations = new List<StoredReviewOperationHeader>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Every column is read as required and none is checked with IsDBNull, so the
            // review_operations layout must hold a value in all nine.
            operations.Add(new StoredReviewOperationHeader(
                OperationId.Parse(reader.GetString(0)),
                WorkspaceId.Parse(reader.GetString(1)),
                ScopeId.Parse(reader.GetString(2)),
                WorkspaceRevision.From(reader.GetInt64(3)),
                ParseScopeOrigin(reader.GetString(4)),
                ParseStorageTime(reader.GetString(5)),
                ParseReviewAction(reader.GetString(6)),
                ParseStorageTime(reader.GetString(7)),
                WorkspaceRevision.From(reader.GetInt64(8))
            ));
        }
        return operations;
    }

    /// <summary>
    /// Reads the per-unit items of one review operation in ordinal order and validates each row
    /// against the operation's action before adding it.
    /// </summary>
    private static async Task<IReadOnlyList<StoredReviewOperationItem>> ReadReviewOperationItemsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OperationId operationId,
        ReviewAction action,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT unit_id, candidate_id, candidate_kind, source_fingerprint, target_text,
       source, intent, confidence, qa_json, created_at_utc, decision, protection
       , reason, target_language
FROM review_operation_items
WHERE operation_id = $operation_id
ORDER BY ordinal;
""";
        command.Parameters.AddWithValue("$operation_id", operationId.Value);
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        var items = new List<StoredReviewOperationItem>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var unitId = UnitId.Parse(reader.GetString(0));
            // candidate_id and candidate_kind are both optional, and what they mean depends on the
            // kind and on the action checks below.
            var candidateId = reader.IsDBNull(1) ? (CandidateId?)null : CandidateId.Parse(reader.GetString(1));
            var candidateKind = reader.IsDBNull(2) ? null : reader.GetString(2);
            TranslationCandidate? candidate = null;
            // A manual candidate carries its full payload in this row: fingerprint, target text,
            // source, intent, qa_json, created time and target language must all be present, while
            // confidence in column 7 may be NULL.
            if (string.Equals(candidateKind, "manual", StringComparison.Ordinal))
            {
                if (candidateId is null ||
                    reader.IsDBNull(3) ||
                    reader.IsDBNull(4) ||
                    reader.IsDBNull(5) ||
                    reader.IsDBNull(6) ||
                    reader.IsDBNull(8) ||
                    reader.IsDBNull(9) ||
                    reader.IsDBNull(13))
                {
                    throw new LocalStoreCorruptionException(
                        $"Manual review candidate '{candidateId?.Value}' is incomplete.");
                }
                // The argument order differs from the column order: target_language (13) is passed
                // before the created time, and intent (6) comes last, so a change to the SELECT or
                // to this call must keep them aligned.
                candidate = TranslationCandidate.Create(
                    candidateId.Value,
                    unitId,
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetString(13),
                    ParseStorageTime(reader.GetString(9)),
                    reader.IsDBNull(7)
                        ? (double?)null
                        : reader.GetDouble(7),
                    DeserializeRequired<StoredQaFinding[]>(
                        reader.GetString(8),
                        "review candidate qa_json")
                    .Select(finding => TranslationQaFinding.Create(
                        finding.Code,
                        finding.Severity,
                        finding.Message)),
                    reader.GetString(6));
            }
            else if (string.Equals(candidateKind, "existing", StringComparison.Ordinal))
            {
                if (candidateId is null ||
                    !reader.IsDBNull(3) ||
                    !reader.IsDBNull(4) ||
                    !reader.IsDBNull(5) ||
                    !reader.IsDBNull(6) ||
                    !reader.IsDBNull(7) ||
                    !reader.IsDBNull(8) ||
                    !reader.IsDBNull(9) ||
                    !reader.IsDBNull(13))
                {
                    throw new LocalStoreCorruptionException(
                        "Existing review candidate payload is invalid.");
                }
            }
            else if (action == ReviewAction.ApplyCandidate)
            {
                throw new LocalStoreCorruptionException(
                    "Candidate review event is missing candidate payload.");
            }
            // Any other action must have no candidate kind and no payload columns at all, while
            // candidate_id is left to the per-action checks below. For example, a SetProtection
            // row with kind 'existing' fails at this point.
            if (action != ReviewAction.ApplyCandidate &&
                (candidateKind is not null ||
                 !reader.IsDBNull(3) ||
                 !reader.IsDBNull(4) ||
                 !reader.IsDBNull(5) ||
                 !reader.IsDBNull(6) ||
                 !reader.IsDBNull(7) ||
                 !reader.IsDBNull(8) ||
                 !reader.IsDBNull(9) ||
                 !reader.IsDBNull(13)))
            {
                throw new LocalStoreCorruptionException(
                    "Non-candidate review event contains candidate payload.");
            }
            // decision, protection and reason are optional columns, parsed only when they hold a
            // value.
            var decision = reader.IsDBNull(10)
                ? (ReviewDecision?)null
                : ParseReviewDecision(reader.GetString(10));
            var protection = reader.IsDBNull(11)
                ? (ProtectionPolicy?)null
                : ParseProtectionPolicy(reader.GetString(11));
            var reason = reader.IsDBNull(12)
                ? null
                : reader.GetString(12);
            // A decision event needs a decision and a non-blank reason of at most 1024 characters,
            // with no NUL character and no leading or trailing whitespace. It must not reference a
            // candidate or carry a protection. A reason of " ok" fails because it differs from its
            // trimmed form.
            if (action == ReviewAction.SetReviewDecision)
            {
                if (candidateId is not null ||
                    candidate is not null ||
                    decision is null ||
                    protection is not null ||
                    string.IsNullOrWhiteSpace(reason) ||
                    reason.Length > 1024 || reason.IndexOf('\0') >= 0 || reason != reason.Trim())
                {
                    throw new LocalStoreCorruptionException(
                        "Decision review event payload is invalid.");
                }
            }
            // A protection event carries only a protection policy, so decision, reason and any
            // candidate must be absent.
            if (action == ReviewAction.SetProtection)
            {
                if (candidateId is not null ||
                    candidate is not null ||
                    decision is not null ||
                    protection is null ||
                    reason is not null)
                {
                    throw new LocalStoreCorruptionException(
                        "Protection review event payload is invalid.");
                }
            }
            // An applied candidate must not also carry a decision, protection or reason. Together
            // with the earlier checks, this gives each action its own set of filled columns.
            if (action == ReviewAction.ApplyCandidate &&
                (decision is not null ||
                 protection is not null ||
                 reason is not null))
            {
                throw new LocalStoreCorruptionException(
                    "Candidate review event contains unrelated state payload.");
            }
            // Items are added in the order of the ordinal column.
            items.Add(new StoredReviewOperationItem(unitId, candidateId, candidate, decision, reason, protection));
        }

        return items;
    }

    /// <summary>
    /// Fetches one translation operation by id, whatever its status. When no row matches, the
    /// result is null instead of an exception.
    /// </summary>
    private static async Task<StoredOperationHeader> ReadOperationHeaderAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OperationId operationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT operation_id, workspace_id, scope_id, base_revision, created_from,
       scope_created_at_utc, target_language, status, started_at_utc,
       finished_at_utc, result_revision, error_code, outcome, metrics_json
FROM operations
WHERE operation_id = $operation_id;
""";
        command.Parameters.AddWithValue("$operation_id", operationId.Value);
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? ReadOperationHeader(reader)
            : null;
    }

    /// <summary>
    /// Ordinals 0 to 13 must match the SELECT lists in both translation header readers. Columns 9
    /// to 13 may be NULL, in which case finish time, result revision, error code, outcome and
    /// metrics stay null; the earlier columns are required.
    /// </summary>
    private static StoredOperationHeader ReadOperationHeader(SqliteDataReader reader)
    {
        var operationId = OperationId.Parse(reader.GetString(0));
        var workspaceId = WorkspaceId.Parse(reader.GetString(1));
        var scopeId = ScopeId.Parse(reader.GetString(2));
        var baseRevision = WorkspaceRevision.From(reader.GetInt64(3));
        var createdFrom = ParseScopeOrigin(reader.GetString(4));
        var scopeCreatedAtUtc = ParseStorageTime(reader.GetString(5));
        var targetLanguage = reader.GetString(6);
        var status = ParseOperationStatus(reader.GetString(7));
        var startedAtUtc = ParseStorageTime(reader.GetString(8));
        var finishedAtUtc = reader.IsDBNull(9)
            ? (DateTimeOffset?)null
            : ParseStorageTime(reader.GetString(9));
        var resultRevision = reader.IsDBNull(10)
            ? (WorkspaceRevision?)null
            : WorkspaceRevision.From(reader.GetInt64(10));
        var errorCode = reader.IsDBNull(11) ? null : reader.GetString(11);
        var outcome = reader.IsDBNull(12)
            ? (TranslationOperationOutcome?)null
            : ParseTranslationOutcome(reader.GetString(12));
        // Metrics are stored as JSON and are parsed with DeserializeMetrics only when the column
        // holds a value.
        TranslationOperationMetrics? metrics =
            reader.IsDBNull(13)
                ? null
                : DeserializeMetrics(reader.GetString(13));
        return new StoredOperationHeader(
            operationId, workspaceId, scopeId, baseRevision, createdFrom,
            scopeCreatedAtUtc, targetLanguage, status, startedAtUtc,
            finishedAtUtc, resultRevision, errorCode, outcome, metrics);
    }

    /// <summary>
    /// Lists every CAD writeback operation in the workspace, ordered by plan_result_revision, the
    /// revision stored with the plan. Receipt revisions have no effect on this order.
    /// </summary>
    private static async Task<
        IReadOnlyList<StoredCadWritebackOperationHeader>>
        ReadCadWritebackOperationHeadersAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            WorkspaceId workspaceId,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT operation_id, workspace_id, scope_id, base_revision, created_from,
       scope_created_at_utc, drawing_identity, drawing_instance_id, mode,
       target_language, target_layer, delivery_policy, plan_hash, planned_at_utc,
       plan_result_revision, receipt_completed_at_utc, receipt_result_revision,
       host_version
FROM cad_writeback_operations
WHERE workspace_id = $workspace_id ORDER BY plan_result_revision;
""";
        command.Parameters.AddWithValue("$workspace_id", workspaceId.Value);
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        var operations = new List<StoredCadWritebackOperationHeader>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            operations.Add(ReadCadWritebackOperationHeader(reader));
        }

        return operations;
    }

    /// <summary>
    /// Single-row variant of the listing above, which returns null when the id has no writeback
    /// row.
    /// </summary>
    private static async Task<StoredCadWritebackOperationHeader?>
        ReadCadWritebackOperationHeaderAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            OperationId operationId,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT operation_id, workspace_id, scope_id, base_revision, created_from,
       scope_created_at_utc, drawing_identity, drawing_instance_id, mode,
       target_language, target_layer, delivery_policy, plan_hash, planned_at_utc,
       plan_result_revision, receipt_completed_at_utc, receipt_result_revision,
       host_version
FROM cad_writeback_operations
WHERE operation_id = $operation_id;
""";
        command.Parameters.AddWithValue("$operation_id", operationId.Value);
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? ReadCadWritebackOperationHeader(reader)
            : null;
    }

    /// <summary>
    /// The first six columns share the layout of the other operation headers. Drawing identity,
    /// instance, mode, language, layer, delivery policy and plan hash are kept as raw strings
    /// without parsing. Only the receipt completion time, receipt revision and host version (15 to
    /// 17) may be NULL, so a planned writeback with no receipt yet reads back with those three as
    /// null.
    /// </summary>
    private static StoredCadWritebackOperationHeader ReadCadWritebackOperationHeader(
        SqliteDataReader reader)
    {
        var operationId = OperationId.Parse(reader.GetString(0));
        var workspaceId = WorkspaceId.Parse(reader.GetString(1));
        var scopeId = ScopeId.Parse(reader.GetString(2));
        var baseRevision = WorkspaceRevision.From(reader.GetInt64(3));
        var createdFrom = ParseScopeOrigin(reader.GetString(4));
        var scopeCreatedAtUtc = ParseStorageTime(reader.GetString(5));
        var drawingIdentity = reader.GetString(6);
        var drawingInstanceId = reader.GetString(7);
        var mode = reader.GetString(8);
        var targetLanguage = reader.GetString(9);
        var targetLayer = reader.GetString(10);
        var deliveryPolicy = reader.GetString(11);
        var planHash = reader.GetString(12);
        var plannedAtUtc = ParseStorageTime(reader.GetString(13));
        var planResultRevision = WorkspaceRevision.From(reader.GetInt64(14));
        var receiptCompletedAtUtc = reader.IsDBNull(15)
            ? (DateTimeOffset?)null
            : ParseStorageTime(reader.GetString(15));
        var receiptResultRevision = reader.IsDBNull(16)
            ? (WorkspaceRevision?)null
            : WorkspaceRevision.From(reader.GetInt64(16));
        var hostVersion = reader.IsDBNull(17) ? null : reader.GetString(17);
        return new StoredCadWritebackOperationHeader(
            operationId, workspaceId, scopeId, baseRevision, createdFrom,
            scopeCreatedAtUtc, drawingIdentity, drawingInstanceId, mode,
            targetLanguage, targetLayer, deliveryPolicy, planHash, plannedAtUtc,
            planResultRevision, receiptCompletedAtUtc, receiptResultRevision,
            hostVersion);
    }
}
