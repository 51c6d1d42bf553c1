/*
 * Helpers for a SQLite-backed workspace store that rebuild domain objects from the rows of one
 * operation, write translation candidates, check whether an operation exists, and move the
 * workspace revision forward. Each database helper runs on the caller's connection and
 * transaction. They rely on the caller to commit or roll back. Child rows are written with an
 * `ordinal` equal to their list position, and every reader sorts by `ordinal`, so lists come back
 * in the order they were written. Stored text that matches no known value raises
 * `LocalStoreCorruptionException`. An enum value with no mapping raises
 * `ArgumentOutOfRangeException` when it is written. Times are stored as UTC round-trip strings.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore :
    IWorkspaceStore,
    IOperationLedger
{
    /// <summary>
    /// Rebuilds each writeback plan item of the operation into a selection that pairs a layout
    /// candidate with the layout probe result stored alongside it. The drawing instance id is not a
    /// column; it comes from the caller and is stamped onto every probe. Of the layout columns,
    /// only `layout_mtext_width` is checked for NULL. All the other columns, including the
    /// measurement JSON and the timestamp, are read as non-null values. An operation with no plan
    /// items yields an empty list.
    /// </summary>
    private static async Task<IReadOnlyList<CadWritebackSelection>> ReadCadWritebackSelectionsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OperationId operationId,
        string drawingInstanceId,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT unit_id, candidate_id, source_fingerprint, target_text,
       layout_candidate_id, layout_candidate_hash, layout_adoption_source,
       layout_strategy, layout_priority,
       layout_text_height, layout_width_factor, layout_mtext_width,
       layout_position_policy, layout_policy_version, layout_probe_version,
       layout_style_fingerprint, layout_geometry_fingerprint,
       layout_measurement_json, layout_fit_evidence_json, layout_measured_at_utc
FROM cad_writeback_plan_items
WHERE operation_id = $operation_id
ORDER BY ordinal;
""";
        command.Parameters.AddWithValue("$operation_id", operationId.Value);

        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        List<CadWritebackSelection> selections = [];
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            UnitId unitId = UnitId.Parse(reader.GetString(0));
            CandidateId candidateId = CandidateId.Parse(reader.GetString(1));
            var sourceFingerprint = reader.GetString(2);
            // The candidate hash is read once and passed to both the layout candidate and the
            // probe, so the two objects carry the same hash.
            var candidateHash = reader.GetString(5);
            var adoptionSource = ParseCadLayoutAdoptionSource(reader.GetString(6));
            // The measurement JSON is always turned into a value, but the fit-evidence
            // deserializer may return null, so a selection can carry a probe without fit evidence.
            CadNativeTextMeasurement measurement = DeserializeCadNativeMeasurement(
                reader.GetString(17));
            CadLayoutFitEvidence? fitEvidence = DeserializeCadLayoutFitEvidence(
                reader.GetString(18));
            // The layout candidate id (column 4) and the hash (column 5) are passed by position as
            // the first and last arguments. The columns in between are passed by name, so their
            // order here does not follow the SELECT list.
            var candidate = new CadLayoutCandidate(
                reader.GetString(4),
                UnitId: unitId,
                TranslationCandidateId: candidateId,
                SourceFingerprint: sourceFingerprint,
                TargetText: reader.GetString(3),
                Strategy: ParseCadLayoutStrategy(reader.GetString(7)),
                Priority: reader.GetInt32(8),
                TextHeight: reader.GetDouble(9),
                WidthFactor: reader.GetDouble(10),
                MTextWidth: reader.IsDBNull(11) ? null : reader.GetDouble(11),
                PositionPolicy: reader.GetString(12),
                PolicyVersion: reader.GetString(13),
                candidateHash);
            // The probe is rebuilt from its stored fields rather than measured again. The probe
            // version (column 14) comes first, the style and geometry fingerprints come next, and
            // the time it was measured comes from column 19.
            var storedProbe = CadLayoutProbeResult.Create(
                reader.GetString(14),
                drawingInstanceId,
                sourceFingerprint,
                reader.GetString(15),
                reader.GetString(16),
                candidateHash,
                true,
                measurement,
                fitEvidence,
                null,
                ParseStorageTime(reader.GetString(19)));
            selections.Add(new CadWritebackSelection(
                UnitId: unitId,
                CandidateId: candidateId,
                LayoutCandidate: candidate,
                LayoutProbe: storedProbe,
                AdoptionSource: adoptionSource));
        }

        return selections;
    }

    /// <summary>
    /// Rebuilds the completed receipt of a writeback operation from its header and its ordered
    /// receipt items. The header must have a completion time, a result revision and a non-blank
    /// host version. If any of these is missing, the method throws before it runs a query.
    /// </summary>
    private static async Task<CadWritebackReceipt> ReadCadWritebackReceiptAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        StoredCadWritebackOperationHeader header,
        CancellationToken cancellationToken)
    {
        if (header.ReceiptCompletedAt is null ||
            header.ReceiptResultRevision is null ||
            string.IsNullOrWhiteSpace(header.HostVersion))
        {
            throw new LocalStoreCorruptionException(
                $"Writeback operation '{header.OperationId}' has incomplete receipt metadata.");
        }

        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT unit_id, outcome, source_handle, target_handle, error_code,
       source_unchanged, committed_at_utc
FROM cad_writeback_receipt_items
WHERE operation_id = $operation_id
ORDER BY ordinal;
""";
        command.Parameters.AddWithValue("$operation_id", header.OperationId.Value);

        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var items = new List<CadWritebackReceiptItem>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // `target_handle`, `error_code` and `committed_at_utc` may be NULL. `source_unchanged`
            // is stored as an integer, and any non-zero value reads as true: 1 gives true, 0 gives
            // false.
            items.Add(CadWritebackReceiptItem.Create(
                unitId: UnitId.Parse(reader.GetString(0)),
                outcome: ParseCadWritebackOutcome(reader.GetString(1)),
                sourceHandle: reader.GetString(2),
                targetHandle: reader.IsDBNull(3) ? null : reader.GetString(3),
                errorCode: reader.IsDBNull(4) ? null : reader.GetString(4),
                sourceUnchanged: reader.GetInt32(5) != 0,
                committedAt: reader.IsDBNull(6) ? null : ParseStorageTime(reader.GetString(6))));
        }

        // `ReceiptCompletedAt.Value` cannot be null here, because the guard at the top of the
        // method throws in that case.
        return CadWritebackReceipt.Create(
            operationId: header.OperationId,
            planHash: header.PlanHash,
            drawingIdentity: header.DrawingIdentity,
            drawingInstanceId: header.DrawingInstanceId,
            hostVersion: header.HostVersion,
            items: items,
            completedAt: header.ReceiptCompletedAt.Value);
    }

    /// <summary>
    /// Returns the unit ids in the operation's scope, in the order they were stored. If there are
    /// no scope rows, the result is an empty list.
    /// </summary>
    private static async Task<IReadOnlyList<UnitId>> ReadScopeUnitsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OperationId operationId,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT unit_id
FROM operation_scope_units
WHERE operation_id = $operation_id
ORDER BY ordinal;
""";
        command.Parameters.AddWithValue("$operation_id", operationId.Value);

        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        List<UnitId> unitIds = [];
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            unitIds.Add(UnitId.Parse(reader.GetString(0)));
        }

        return unitIds;
    }

    /// <summary>
    /// Rebuilds the translation candidates of an operation in `ordinal` order, which is the order
    /// `InsertCandidatesAsync` wrote them. `qa_json` must deserialize to an array of stored
    /// findings; `DeserializeRequired` gets a label to use in its error. Only `confidence` may be
    /// NULL.
    /// </summary>
    private static async Task<IReadOnlyList<TranslationCandidate>> ReadCandidatesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OperationId operationId,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT candidate_id, unit_id, source_fingerprint, target_text, source, intent,
       created_at_utc, confidence, qa_json, target_language
FROM translation_candidates
WHERE operation_id = $operation_id
ORDER BY ordinal;
""";
        command.Parameters.AddWithValue("$operation_id", operationId.Value);

        await using SqliteDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        List<TranslationCandidate> candidates = [];
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            candidates.Add(TranslationCandidate.Create(
                id: CandidateId.Parse(reader.GetString(0)),
                unitId: UnitId.Parse(reader.GetString(1)),
                sourceFingerprint: reader.GetString(2),
                targetText: reader.GetString(3),
                source: reader.GetString(4),
                targetLanguage: reader.GetString(9),
                createdAt: ParseStorageTime(reader.GetString(6)),
                confidence: reader.IsDBNull(7) ? null : reader.GetDouble(7),
                qaFindings: DeserializeRequired<StoredQaFinding[]>(reader.GetString(8), "candidate qa_json")
                    .Select(finding => TranslationQaFinding.Create(
                        finding.Code, finding.Severity, finding.Message)),
                intent: reader.GetString(5)));
        }

        return candidates;
    }

    /// <summary>
    /// Inserts one row per candidate, using a new command for each, all inside the caller's
    /// transaction. The ordinal is the candidate's index in the list: the third candidate gets
    /// ordinal 2. Readers sort by this value to restore the list order. A second insert with the
    /// same keys is left to the table's constraints.
    /// </summary>
    private static async Task InsertCandidatesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OperationId operationId,
        IReadOnlyList<TranslationCandidate> candidates,
        CancellationToken cancellationToken)
    {
        for (var index = 0; index < candidates.Count; index++)
        {
            TranslationCandidate candidate = candidates[index];
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO translation_candidates(
    candidate_id, operation_id, unit_id, ordinal, source_fingerprint,
    target_text, source, intent, created_at_utc, confidence, qa_json, target_language)
VALUES (
    $candidate_id, $operation_id, $unit_id, $ordinal, $source_fingerprint,
    $target_text, $source, $intent, $created_at_utc, $confidence, $qa_json, $target_language);
""";
            command.Parameters.AddWithValue("$candidate_id", candidate.Id.Value);
            command.Parameters.AddWithValue("$operation_id", operationId.Value);
            command.Parameters.AddWithValue("$unit_id", candidate.UnitId.Value);
            command.Parameters.AddWithValue("$ordinal", index);
            command.Parameters.AddWithValue("$source_fingerprint", candidate.SourceFingerprint);
            command.Parameters.AddWithValue("$target_text", candidate.TargetText);
            command.Parameters.AddWithValue("$target_language", candidate.TargetLanguage);
            command.Parameters.AddWithValue("$source", candidate.Source);
            command.Parameters.AddWithValue("$intent", candidate.Intent);
            command.Parameters.AddWithValue("$created_at_utc", ToStorageTime(candidate.CreatedAt));
            // The parameter is typed `Real` explicitly, so a missing confidence is bound as SQL
            // NULL. Otherwise the value goes in as a floating-point number.
            command.Parameters.Add("$confidence", SqliteType.Real).Value =
                candidate.Confidence.HasValue ? candidate.Confidence.Value : DBNull.Value;
            // QA findings are projected to `StoredQaFinding` records and serialized with the
            // shared `StorageJson` options. This is the array shape that `ReadCandidatesAsync`
            // deserializes.
            command.Parameters.AddWithValue("$qa_json", JsonSerializer.Serialize(
                candidate.QaFindings.Select(finding =>
                    new StoredQaFinding(finding.Code, finding.Severity, finding.Message)),
                StorageJson));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Looks only in the `operations` table. `ExecuteScalarAsync` returns null when no row matches,
    /// so a null result means the operation does not exist.
    /// </summary>
    private static async Task<bool> OperationExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OperationId operationId,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM operations WHERE operation_id = $operation_id;";
        command.Parameters.AddWithValue("$operation_id", operationId.Value);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is not null;
    }

    /// <summary>
    /// Returns true if the id appears in any of the review, translation-operation or writeback
    /// tables. `LIMIT 1` applies to the whole `UNION ALL`, so at most one row comes back, even if
    /// the id is present in several tables.
    /// </summary>
    private static async Task<bool> AnyOperationExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OperationId operationId,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT 1 FROM review_operations WHERE operation_id = $operation_id
UNION ALL
SELECT 1 FROM operations WHERE operation_id = $operation_id
UNION ALL
SELECT 1 FROM cad_writeback_operations WHERE operation_id = $operation_id
LIMIT 1;
""";
        command.Parameters.AddWithValue("$operation_id", operationId.Value);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is not null;
    }

    /// <summary>
    /// Records which event produced each workspace revision and rejects invalid histories. A
    /// revision must be between 2 and the current workspace revision, inclusive, and each revision
    /// may have only one event. With a workspace revision of 5, revision 1 or 6 throws. Registering
    /// revision 3 twice throws on the second call, because `TryAdd` refuses the duplicate key.
    /// </summary>
    private static void RegisterRevisionEvent(
        IDictionary<long, string> revisionEvents,
        long revision,
        string eventKind,
        long workspaceRevision)
    {
        if (revision < 2 || revision > workspaceRevision)
        {
            throw new LocalStoreCorruptionException(
                $"Workspace event '{eventKind}' has an invalid result revision {revision}.");
        }

        if (!revisionEvents.TryAdd(revision, eventKind))
        {
            throw new LocalStoreCorruptionException(
                $"Workspace has multiple events at revision {revision}.");
        }
    }

    /// <summary>
    /// Looks only in `cad_writeback_operations`. A null scalar result means no such row exists.
    /// </summary>
    private static async Task<bool> CadWritebackOperationExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        OperationId operationId,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT 1 FROM cad_writeback_operations WHERE operation_id = $operation_id;";
        command.Parameters.AddWithValue("$operation_id", operationId.Value);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is not null;
    }

    /// <summary>
    /// Moves the workspace revision forward with an optimistic check. The row is updated only if
    /// its stored revision still equals `expectedRevision`. If zero rows change, either because the
    /// revision moved or because the workspace row is missing, the method throws instead of
    /// overwriting. `updated_at_utc` is set to the current UTC time.
    /// </summary>
    private static async Task UpdateWorkspaceRevisionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        WorkspaceId workspaceId,
        WorkspaceRevision expectedRevision,
        WorkspaceRevision newRevision,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE workspaces
SET revision = $new_revision, updated_at_utc = $updated_at_utc
WHERE workspace_id = $workspace_id AND revision = $expected_revision;
""";
        command.Parameters.AddWithValue("$new_revision", newRevision.Value);
        command.Parameters.AddWithValue("$updated_at_utc", ToStorageTime(DateTimeOffset.UtcNow));
        command.Parameters.AddWithValue("$workspace_id", workspaceId.Value);
        command.Parameters.AddWithValue("$expected_revision", expectedRevision.Value);

        int rows = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        if (rows != 1)
        {
            throw new LocalStoreCorruptionException("Workspace revision changed inside a write transaction.");
        }
    }

    /// <summary>
    /// Guard for public entry points: it throws until the `_initialized` flag has been set.
    /// </summary>
    private void EnsureInitialized()
    {
        if (!_initialized)
        {
            throw new InvalidOperationException("LocalStore must be initialized before use.");
        }
    }

    /// <summary>
    /// The parameter is declared as `Text`, so a null string is bound as SQL NULL instead of being
    /// left without a value.
    /// </summary>
    private static void AddNullable(SqliteCommand command, string name, string? value)
    {
        SqliteParameter parameter = command.Parameters.Add(name, SqliteType.Text);
        parameter.Value = value is null ? DBNull.Value : value;
    }

    /// <summary>
    /// Converts the time to UTC, then formats it with the "O" round-trip pattern. Stored values
    /// therefore share one offset, and `ParseStorageTime` restores the exact instant.
    /// </summary>
    private static string ToStorageTime(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// `RoundtripKind` keeps the offset written in the string. Text that cannot be parsed makes
    /// `DateTimeOffset.Parse` throw.
    /// </summary>
    private static DateTimeOffset ParseStorageTime(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// The paired `ToStorageValue` and `Parse...` methods map enums to fixed snake_case text. When
    /// a member is added, both directions must change together. Otherwise writing throws
    /// `ArgumentOutOfRangeException`, or reading back stored rows throws
    /// `LocalStoreCorruptionException`.
    /// </summary>
    private static string ToStorageValue(ScopeOrigin origin) => origin switch
    {
        ScopeOrigin.Manual => "manual",
        ScopeOrigin.WholeDrawing => "whole_drawing",
        ScopeOrigin.Selection => "selection",
        ScopeOrigin.Batch => "batch",
        ScopeOrigin.Query => "query",
        ScopeOrigin.Group => "group",
        _ => throw new ArgumentOutOfRangeException(nameof(origin)),
    };

    private static ScopeOrigin ParseScopeOrigin(string value) => value switch
    {
        "manual" => ScopeOrigin.Manual,
        "whole_drawing" => ScopeOrigin.WholeDrawing,
        "selection" => ScopeOrigin.Selection,
        "batch" => ScopeOrigin.Batch,
        "query" => ScopeOrigin.Query,
        "group" => ScopeOrigin.Group,
        _ => throw new LocalStoreCorruptionException("Unknown scope origin '" + value + "'."),
    };

    /// <summary>
    /// The three review actions are written with these exact strings, which `ParseReviewAction`
    /// expects when it reads them back.
    /// </summary>
    private static string ToStorageValue(ReviewAction action) => action switch
    {
        ReviewAction.ApplyCandidate => "apply_candidate",
        ReviewAction.SetReviewDecision => "set_review_decision",
        ReviewAction.SetProtection => "set_protection",
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };

    private static ReviewAction ParseReviewAction(string value) => value switch
    {
        "apply_candidate" => ReviewAction.ApplyCandidate,
        "set_review_decision" => ReviewAction.SetReviewDecision,
        "set_protection" => ReviewAction.SetProtection,
        _ => throw new LocalStoreCorruptionException("Unknown review action '" + value + "'."),
    };

    /// <summary>
    /// Review decisions use these strings, and `needs_expert` is the only value containing an
    /// underscore. `ParseReviewDecision` must accept the same set.
    /// </summary>
    private static string ToStorageValue(ReviewDecision decision) => decision switch
    {
        ReviewDecision.Approved => "approved",
        ReviewDecision.Rejected => "rejected",
        ReviewDecision.Ignored => "ignored",
        ReviewDecision.NeedsExpert => "needs_expert",
        _ => throw new ArgumentOutOfRangeException(nameof(decision)),
    };

    private static ReviewDecision ParseReviewDecision(string value) => value switch
    {
        "approved" => ReviewDecision.Approved,
        "rejected" => ReviewDecision.Rejected,
        "ignored" => ReviewDecision.Ignored,
        "needs_expert" => ReviewDecision.NeedsExpert,
        _ => throw new LocalStoreCorruptionException("Unknown review decision '" + value + "'."),
    };

    /// <summary>
    /// Protection policies are stored as text. `ProtectionPolicy.None` is written as the string
    /// "none", not as SQL NULL.
    /// </summary>
    private static string ToStorageValue(ProtectionPolicy policy) => policy switch
    {
        ProtectionPolicy.None => "none",
        ProtectionPolicy.ManualLocked => "manual_locked",
        ProtectionPolicy.ExcludedFromAuto => "excluded_from_auto",
        _ => throw new ArgumentOutOfRangeException(nameof(policy)),
    };

    private static ProtectionPolicy ParseProtectionPolicy(string value) => value switch
    {
        "none" => ProtectionPolicy.None,
        "manual_locked" => ProtectionPolicy.ManualLocked,
        "excluded_from_auto" => ProtectionPolicy.ExcludedFromAuto,
        _ => throw new LocalStoreCorruptionException("Unknown protection policy '" + value + "'."),
    };

    /// <summary>
    /// Maps each of the five execution statuses to text. Any status outside this set cannot be
    /// written and throws.
    /// </summary>
    private static string ToStorageValue(OperationExecutionStatus status) => status switch
    {
        OperationExecutionStatus.Running => "running",
        OperationExecutionStatus.Completed => "completed",
        OperationExecutionStatus.Failed => "failed",
        OperationExecutionStatus.Canceled => "canceled",
        OperationExecutionStatus.Interrupted => "interrupted",
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };

    private static OperationExecutionStatus ParseOperationStatus(string value) => value switch
    {
        "running" => OperationExecutionStatus.Running,
        "completed" => OperationExecutionStatus.Completed,
        "failed" => OperationExecutionStatus.Failed,
        "canceled" => OperationExecutionStatus.Canceled,
        "interrupted" => OperationExecutionStatus.Interrupted,
        _ => throw new LocalStoreCorruptionException("Unknown operation status '" + value + "'."),
    };

    /// <summary>
    /// Only `Passed` and `NeedsReview` can be stored as a translation outcome. Any other value
    /// throws before it reaches the database.
    /// </summary>
    private static string ToStorageValue(TranslationOperationOutcome outcome) => outcome switch
    {
        TranslationOperationOutcome.Passed => "passed",
        TranslationOperationOutcome.NeedsReview => "needs_review",
        _ => throw new ArgumentOutOfRangeException(nameof(outcome)),
    };

    private static TranslationOperationOutcome ParseTranslationOutcome(string value) => value switch
    {
        "passed" => TranslationOperationOutcome.Passed,
        "needs_review" => TranslationOperationOutcome.NeedsReview,
        _ => throw new LocalStoreCorruptionException("Unknown translation outcome '" + value + "'."),
    };

    /// <summary>
    /// Item outcomes are written as these strings. The receipt reader passes them back through
    /// `ParseCadWritebackOutcome`, which must recognise the same three values.
    /// </summary>
    private static string ToStorageValue(CadWritebackItemOutcome outcome) => outcome switch
    {
        CadWritebackItemOutcome.Applied => "applied",
        CadWritebackItemOutcome.Skipped => "skipped",
        CadWritebackItemOutcome.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(outcome)),
    };
}
