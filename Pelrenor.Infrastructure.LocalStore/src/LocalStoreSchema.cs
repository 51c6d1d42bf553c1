using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Pelrenor.Infrastructure.LocalStore;

/// <summary>
/// Static and internal, holding only the version constant and the creation routine, so every schema
/// check happens inside InitializeAsync on the connection handed to it.
/// </summary>
internal static class LocalStoreSchema
{
    /// <summary>
    /// The schema version this code both creates and accepts. The creation script below writes the
    /// literal 13 into user_version, so the two values must change together. For example, if this
    /// became 14 while the script still wrote 13, a newly created database would read back 13 on
    /// its next open. That value fails the equality check and is nonzero, so it would throw.
    /// </summary>
    public const int CurrentVersion = 13;

    public static async Task InitializeAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // This command is separate from the creation command and runs before any transaction
        // exists; `await using` disposes it when the method exits.
        await using var versionCommand = connection.CreateCommand();
        versionCommand.CommandText = "PRAGMA user_version;";
        // Microsoft.Data.Sqlite returns user_version as a 64-bit integer, which Convert.ToInt32
        // narrows using invariant culture. A newly created SQLite file has a header value of 0, so
        // it yields 0 here.
        var version = Convert.ToInt32(
            await versionCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture);

        // On a matching version the schema is taken as already present: no table is inspected and
        // nothing is written, so repeated initialization of the same file is cheap.
        if (version == CurrentVersion)
        {
            return;
        }

        // Any nonzero mismatch, older or newer (such as 12 or 14 against 13), is rejected rather
        // than upgraded. The throw happens before any write, so the existing file stays exactly as
        // it was.
        if (version != 0)
        {
            // The message carries both numbers and tells the user to keep the existing file and
            // point the options at a new path instead.
            throw new LocalStoreSchemaException(
                $"LocalStore schema {version} is incompatible with development schema {CurrentVersion}. " +
                "Automatic migration is disabled; keep the existing database unchanged and use a new path.");
        }

        // All CREATE statements and the version stamp share this one transaction, so the file
        // moves from version 0 to 13 as a single step. If a statement fails, or the token cancels
        // before the commit, the transaction stays uncommitted and is rolled back when disposed. A
        // later call then still reads 0 and runs the whole script again.
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite throws when a command runs on a connection with a pending
        // transaction unless that transaction is assigned to the command, so this assignment is
        // required.
        command.Transaction = transaction;
        // Child tables are keyed by their parent's id plus their own id, and UNIQUE ordinal
        // columns fix a stable order within each workspace, revision or operation. Workspace
        // revisions start at 1, while cad_scope_events accepts only revisions above 1, so no event
        // row describes a first revision. Translation operations allow base_revision 0; review and
        // writeback operations require at least 1. The unique indexes allow at most one review
        // operation and one writeback plan per workspace and result revision. Allowed values for
        // status, intent, decision, protection, layout strategy and outcome are fixed by CHECK
        // lists.
        command.CommandText = """
            CREATE TABLE workspaces (
                workspace_id TEXT PRIMARY KEY,
                drawing_identity TEXT NOT NULL,
                drawing_instance_id TEXT NOT NULL,
                extracted_at_utc TEXT NOT NULL,
                legacy_translation_skipped_count INTEGER NOT NULL CHECK (legacy_translation_skipped_count >= 0),
                revision INTEGER NOT NULL CHECK (revision >= 1),
                created_at_utc TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL
            );

            CREATE TABLE cad_scope_events (
                workspace_id TEXT NOT NULL REFERENCES workspaces(workspace_id),
                revision INTEGER NOT NULL CHECK (revision > 1),
                instance_id TEXT NOT NULL,
                extracted_at_utc TEXT NOT NULL,
                legacy_translation_skipped_count INTEGER NOT NULL CHECK (legacy_translation_skipped_count >= 0),
                PRIMARY KEY(workspace_id, revision)
            );

            CREATE TABLE cad_sources (
                workspace_id TEXT NOT NULL,
                source_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL CHECK (ordinal >= 0),
                object_handle TEXT NOT NULL,
                object_type TEXT NOT NULL,
                space TEXT NOT NULL,
                layout_name TEXT NOT NULL,
                owner_handle TEXT NOT NULL,
                layer_name TEXT NOT NULL,
                layer_locked INTEGER NOT NULL CHECK (layer_locked IN (0, 1)),
                layer_visible INTEGER NOT NULL CHECK (layer_visible IN (0, 1)),
                raw_text TEXT NOT NULL,
                normalized_text TEXT NOT NULL,
                source_fingerprint TEXT NOT NULL,
                anchor_json TEXT NOT NULL,
                rotation REAL NOT NULL,
                normal_json TEXT NOT NULL,
                bounds_json TEXT NOT NULL,
                style_json TEXT NOT NULL,
                mtext_width REAL NULL,
                protected_runs_json TEXT NOT NULL,
                extracted_at_utc TEXT NOT NULL,
                PRIMARY KEY (workspace_id, source_id),
                UNIQUE (workspace_id, ordinal),
                UNIQUE (workspace_id, object_handle),
                FOREIGN KEY (workspace_id) REFERENCES workspaces(workspace_id) ON DELETE RESTRICT
            );

            CREATE TABLE workspace_units (
                workspace_id TEXT NOT NULL,
                unit_id TEXT NOT NULL,
                source_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL CHECK (ordinal >= 0),
                source_text TEXT NOT NULL,
                source_fingerprint TEXT NOT NULL,
                protected_runs_json TEXT NOT NULL,
                context_json TEXT NOT NULL,
                PRIMARY KEY (workspace_id, unit_id),
                UNIQUE (workspace_id, ordinal),
                FOREIGN KEY (workspace_id) REFERENCES workspaces(workspace_id) ON DELETE RESTRICT,
                FOREIGN KEY (workspace_id, source_id)
                    REFERENCES cad_sources(workspace_id, source_id) ON DELETE RESTRICT
            );

            CREATE TABLE cad_scope_source_snapshots (
                workspace_id TEXT NOT NULL,
                revision INTEGER NOT NULL,
                source_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL CHECK (ordinal >= 0),
                object_handle TEXT NOT NULL,
                object_type TEXT NOT NULL,
                space TEXT NOT NULL,
                layout_name TEXT NOT NULL,
                owner_handle TEXT NOT NULL,
                layer_name TEXT NOT NULL,
                layer_locked INTEGER NOT NULL CHECK (layer_locked IN (0, 1)),
                layer_visible INTEGER NOT NULL CHECK (layer_visible IN (0, 1)),
                raw_text TEXT NOT NULL,
                normalized_text TEXT NOT NULL,
                source_fingerprint TEXT NOT NULL,
                anchor_json TEXT NOT NULL,
                rotation REAL NOT NULL,
                normal_json TEXT NOT NULL,
                bounds_json TEXT NOT NULL,
                style_json TEXT NOT NULL,
                mtext_width REAL NULL,
                protected_runs_json TEXT NOT NULL,
                extracted_at_utc TEXT NOT NULL,
                PRIMARY KEY (workspace_id, revision, source_id),
                UNIQUE (workspace_id, revision, ordinal),
                UNIQUE (workspace_id, revision, object_handle),
                FOREIGN KEY (workspace_id, revision)
                    REFERENCES cad_scope_events(workspace_id, revision) ON DELETE RESTRICT
            );

            CREATE TABLE cad_scope_unit_snapshots (
                workspace_id TEXT NOT NULL,
                revision INTEGER NOT NULL,
                unit_id TEXT NOT NULL,
                source_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL CHECK (ordinal >= 0),
                source_text TEXT NOT NULL,
                source_fingerprint TEXT NOT NULL,
                protected_runs_json TEXT NOT NULL,
                context_json TEXT NOT NULL,
                PRIMARY KEY (workspace_id, revision, unit_id),
                UNIQUE (workspace_id, revision, ordinal),
                FOREIGN KEY (workspace_id, revision)
                    REFERENCES cad_scope_events(workspace_id, revision) ON DELETE RESTRICT,
                FOREIGN KEY (workspace_id, revision, source_id)
                    REFERENCES cad_scope_source_snapshots(workspace_id, revision, source_id) ON DELETE RESTRICT
            );

            CREATE TABLE operations (
                operation_id TEXT PRIMARY KEY,
                workspace_id TEXT NOT NULL,
                scope_id TEXT NOT NULL,
                base_revision INTEGER NOT NULL CHECK (base_revision >= 0),
                created_from TEXT NOT NULL,
                scope_created_at_utc TEXT NOT NULL,
                target_language TEXT NOT NULL,
                status TEXT NOT NULL CHECK (status IN ('running', 'completed', 'failed', 'canceled', 'interrupted')),
                started_at_utc TEXT NOT NULL,
                finished_at_utc TEXT NULL,
                result_revision INTEGER NULL,
                error_code TEXT NULL,
                outcome TEXT NULL CHECK (outcome IS NULL OR outcome IN ('passed', 'needs_review')),
                metrics_json TEXT NULL,
                FOREIGN KEY (workspace_id) REFERENCES workspaces(workspace_id) ON DELETE RESTRICT
            );

            CREATE INDEX ix_operations_workspace_status
                ON operations(workspace_id, status, result_revision);

            CREATE TABLE operation_scope_units (
                operation_id TEXT NOT NULL,
                unit_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL CHECK (ordinal >= 0),
                PRIMARY KEY (operation_id, unit_id),
                UNIQUE (operation_id, ordinal),
                FOREIGN KEY (operation_id) REFERENCES operations(operation_id) ON DELETE RESTRICT
            );

            CREATE TABLE translation_candidates (
                candidate_id TEXT PRIMARY KEY,
                operation_id TEXT NOT NULL,
                unit_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL CHECK (ordinal >= 0),
                source_fingerprint TEXT NOT NULL,
                target_text TEXT NOT NULL,
                target_language TEXT NOT NULL,
                source TEXT NOT NULL,
                intent TEXT NOT NULL CHECK (intent IN ('translate', 'shorten_for_layout')),
                created_at_utc TEXT NOT NULL,
                confidence REAL NULL CHECK (confidence IS NULL OR (confidence >= 0 AND confidence <= 1)),
                qa_json TEXT NOT NULL,
                UNIQUE (operation_id, unit_id),
                UNIQUE (operation_id, ordinal),
                FOREIGN KEY (operation_id) REFERENCES operations(operation_id) ON DELETE RESTRICT
            );

            CREATE TABLE review_operations (
                operation_id TEXT PRIMARY KEY,
                workspace_id TEXT NOT NULL,
                scope_id TEXT NOT NULL,
                base_revision INTEGER NOT NULL CHECK (base_revision >= 1),
                created_from TEXT NOT NULL,
                scope_created_at_utc TEXT NOT NULL,
                action TEXT NOT NULL CHECK (action IN ('apply_candidate', 'set_review_decision', 'set_protection')),
                applied_at_utc TEXT NOT NULL,
                result_revision INTEGER NOT NULL,
                FOREIGN KEY (workspace_id) REFERENCES workspaces(workspace_id) ON DELETE RESTRICT
            );

            CREATE UNIQUE INDEX ix_review_operations_workspace_revision
                ON review_operations(workspace_id, result_revision);

            CREATE TABLE review_operation_items (
                operation_id TEXT NOT NULL,
                unit_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL CHECK (ordinal >= 0),
                candidate_id TEXT NULL,
                candidate_kind TEXT NULL CHECK (candidate_kind IS NULL OR candidate_kind IN ('existing', 'manual')),
                source_fingerprint TEXT NULL,
                target_text TEXT NULL,
                target_language TEXT NULL,
                source TEXT NULL,
                intent TEXT NULL CHECK (intent IS NULL OR intent IN ('translate', 'shorten_for_layout')),
                confidence REAL NULL CHECK (confidence IS NULL OR (confidence >= 0 AND confidence <= 1)),
                qa_json TEXT NULL,
                created_at_utc TEXT NULL,
                decision TEXT NULL CHECK (decision IS NULL OR decision IN ('approved', 'rejected', 'ignored', 'needs_expert')),
                protection TEXT NULL CHECK (protection IS NULL OR protection IN ('none', 'manual_locked', 'excluded_from_auto')),
                reason TEXT NULL CHECK (reason IS NULL OR (length(trim(reason)) BETWEEN 1 AND 1024)),
                PRIMARY KEY (operation_id, unit_id),
                UNIQUE (operation_id, ordinal),
                FOREIGN KEY (operation_id) REFERENCES review_operations(operation_id) ON DELETE RESTRICT
            );

            CREATE TABLE cad_writeback_operations (
                operation_id TEXT PRIMARY KEY,
                workspace_id TEXT NOT NULL,
                scope_id TEXT NOT NULL,
                base_revision INTEGER NOT NULL CHECK (base_revision >= 1),
                created_from TEXT NOT NULL,
                scope_created_at_utc TEXT NOT NULL,
                drawing_identity TEXT NOT NULL,
                drawing_instance_id TEXT NOT NULL,
                mode TEXT NOT NULL CHECK (mode = 'clone_to_layer'),
                target_language TEXT NOT NULL,
                target_layer TEXT NOT NULL,
                delivery_policy TEXT NOT NULL CHECK (delivery_policy IN ('quick', 'formal', 'development_fixture')),
                plan_hash TEXT NOT NULL,
                planned_at_utc TEXT NOT NULL,
                plan_result_revision INTEGER NOT NULL,
                receipt_completed_at_utc TEXT NULL,
                receipt_result_revision INTEGER NULL,
                host_version TEXT NULL,
                FOREIGN KEY (workspace_id) REFERENCES workspaces(workspace_id) ON DELETE RESTRICT
            );

            CREATE UNIQUE INDEX ix_cad_writeback_workspace_plan_revision
                ON cad_writeback_operations(workspace_id, plan_result_revision);

            CREATE TABLE cad_writeback_plan_items (
                operation_id TEXT NOT NULL,
                unit_id TEXT NOT NULL,
                candidate_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL CHECK (ordinal >= 0),
                source_id TEXT NOT NULL,
                source_handle TEXT NOT NULL,
                source_object_type TEXT NOT NULL,
                source_fingerprint TEXT NOT NULL,
                target_text TEXT NOT NULL,
                target_layer TEXT NOT NULL,
                protected_runs_json TEXT NOT NULL,
                layout_candidate_id TEXT NOT NULL,
                layout_candidate_hash TEXT NOT NULL,
                layout_adoption_source TEXT NOT NULL CHECK (
                    layout_adoption_source IN ('user', 'quick_policy', 'development_fixture')),
                layout_strategy TEXT NOT NULL CHECK (
                    layout_strategy IN ('natural', 'expand_mtext_width', 'adjust_width_factor', 'reduce_text_height')),
                layout_priority INTEGER NOT NULL CHECK (layout_priority >= 0),
                layout_text_height REAL NOT NULL CHECK (layout_text_height > 0),
                layout_width_factor REAL NOT NULL CHECK (layout_width_factor > 0),
                layout_mtext_width REAL NULL CHECK (layout_mtext_width IS NULL OR layout_mtext_width > 0),
                layout_position_policy TEXT NOT NULL CHECK (layout_position_policy = 'preserve_anchor'),
                layout_policy_version TEXT NOT NULL,
                layout_probe_version TEXT NOT NULL,
                layout_style_fingerprint TEXT NOT NULL,
                layout_geometry_fingerprint TEXT NOT NULL,
                layout_measurement_json TEXT NOT NULL,
                layout_fit_evidence_json TEXT NOT NULL,
                layout_measured_at_utc TEXT NOT NULL,
                PRIMARY KEY (operation_id, unit_id),
                UNIQUE (operation_id, ordinal),
                UNIQUE (operation_id, candidate_id),
                UNIQUE (operation_id, layout_candidate_id),
                FOREIGN KEY (operation_id) REFERENCES cad_writeback_operations(operation_id) ON DELETE RESTRICT
            );

            CREATE TABLE cad_writeback_receipt_items (
                operation_id TEXT NOT NULL,
                unit_id TEXT NOT NULL,
                ordinal INTEGER NOT NULL CHECK (ordinal >= 0),
                outcome TEXT NOT NULL CHECK (outcome IN ('applied', 'skipped', 'failed')),
                source_handle TEXT NOT NULL,
                target_handle TEXT NULL,
                error_code TEXT NULL,
                source_unchanged INTEGER NOT NULL CHECK (source_unchanged IN (0, 1)),
                committed_at_utc TEXT NULL,
                PRIMARY KEY (operation_id, unit_id),
                UNIQUE (operation_id, ordinal),
                FOREIGN KEY (operation_id) REFERENCES cad_writeback_operations(operation_id) ON DELETE RESTRICT
            );

            PRAGMA user_version = 13;
            """;
        // Microsoft.Data.Sqlite runs each semicolon-separated statement of the script in turn
        // within this one call, ending with the user_version stamp. The stamp is therefore reached
        // only after every table and index has been created without error.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // After this commit, later calls read 13 and return at the match check. If cancellation is
        // observed before the commit runs, the transaction stays uncommitted and its disposal
        // rolls the creation back.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
