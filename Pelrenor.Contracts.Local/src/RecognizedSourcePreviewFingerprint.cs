/*
 * Turns recognized-source probe measurements, previews and adoptions into SHA-256 fingerprints,
 * and defines the plain request/result DTOs and string constant tables of the local command
 * protocol. Each fingerprint method starts a fresh Canonical buffer and adds a versioned tag
 * first. It then adds fields in a fixed order as length-prefixed text and hashes the whole buffer
 * once at the end. Compute nests the Geometry hash of its measurement, so any change to measured
 * rows or collisions also changes the preview fingerprint. Adoption adds the preview and geometry
 * hashes only as strings it is handed and does not recompute them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Pelrenor.Contracts.Local;

public static class RecognizedSourcePreviewFingerprint
{
    /// <summary>
    /// Fingerprints a native probe measurement as 64 lowercase hex characters. The order of fields
    /// below is part of the fingerprint: moving, adding or dropping any Add, Integer or Point call
    /// changes every hash this method produces.
    /// </summary>
    public static string Geometry(RecognizedSourceNativeProbeDto measurement)
    {
        var canonical = new Canonical();
        // The versioned tag keeps this hash apart from the preview and adoption hashes even when
        // the field values happen to match.
        canonical.Add("pelrenor-recognized-source-native-probe.v1");
        // Every one of these strings must be non-null, because Canonical.Add reads value.Length
        // and a null would throw there.
        foreach (var value in new[]
        {
            measurement.PlanId,
            measurement.PlanSha256,
            measurement.DrawingInstanceId,
            measurement.SourceFingerprint,
            measurement.StyleFingerprint,
            measurement.ToolSha256,
            measurement.ContextSha256
        })
            canonical.Add(value);
        canonical.Integer(measurement.ActivationEpoch);
        canonical.Integer(measurement.EntityCountBefore);
        canonical.Integer(measurement.EntityCountAfter);
        // Boolean.ToString yields "True" or "False" regardless of culture, so this adds "4:True"
        // or "5:False".
        canonical.Add(measurement.RollbackClean.ToString());
        // The row count comes before the rows so the point where rows end is fixed. Rows are
        // hashed in list order and are not sorted, so the same rows in a different order give a
        // different fingerprint.
        canonical.Integer(measurement.Rows.Count);
        foreach (var row in measurement.Rows)
        {
            canonical.Add(row.LineId);
            // Min and then Max each add three fixed-width bit strings, so one row's bounds always
            // add six entries.
            canonical.Point(row.Bounds.Min);
            canonical.Point(row.Bounds.Max);
            // Each row's collision count is written before its collisions so two rows cannot trade
            // collisions without changing the hash.
            canonical.Integer(row.Collisions.Count);
            // Collisions are sorted by Handle with ordinal comparison, so their input order does
            // not matter. OrderBy is stable, so collisions that share a Handle keep their input
            // order, and that order still affects the hash.
            foreach (var collision in row.Collisions.OrderBy(x => x.Handle, StringComparer.Ordinal))
            {
                canonical.Add(collision.Handle);
                canonical.Add(collision.ObjectType);
                canonical.Add(collision.Blocking.ToString());
                canonical.Add(collision.Reason);
            }
        }
        // MeasuredAt is never added here, so remeasuring identical geometry at a later time gives
        // the same geometry hash.
        return canonical.Hash();
    }

    /// <summary>
    /// Fingerprints a preview record. Its measurement goes in through Geometry's hash and its
    /// MeasuredAt separately, so a change in either one changes the result.
    /// </summary>
    public static string Compute(RecognizedSourcePreviewDto preview)
    {
        var canonical = new Canonical();
        canonical.Add("pelrenor-recognized-source-preview.v1");
        // DisplaySessionId is the only nullable string in this list. It is mapped to "", so a null
        // and an empty session id both add "0:" and give the same fingerprint.
        foreach (var value in new[]
        {
            preview.Id,
            preview.DocumentId,
            preview.OperationId,
            preview.ClientInstanceId,
            preview.PlanId,
            preview.PlanSha256,
            Geometry(preview.Measurement),
            preview.DisplayKind,
            preview.DisplaySessionId ?? ""
        })
            canonical.Add(value);
        // The two revisions go in as invariant decimal text; for example, revision 42 adds "2:42".
        canonical.Integer(preview.DocumentRevision);
        canonical.Integer(preview.ReviewRevision);
        canonical.Time(preview.Measurement.MeasuredAt);
        // This inlines the same UTC round-trip formatting as Canonical.Time, because Time takes no
        // null. An absent DisplayedAt adds "0:" instead of a timestamp.
        canonical.Add(preview.DisplayedAt?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) ?? "");
        canonical.Time(preview.CreatedAt);
        canonical.Time(preview.ExpiresAt);
        // CreatedAt and ExpiresAt are normalized to UTC first, so the same instant gives the same
        // hash whatever offset it was recorded with.
        return canonical.Hash();
    }

    /// <summary>
    /// Fingerprints an adoption. It only adds the preview and geometry hashes it is given, so
    /// checking that they match the stored preview has to happen elsewhere.
    /// </summary>
    public static string Adoption(RecognizedSourceAdoptionDto adoption)
    {
        var canonical = new Canonical();
        canonical.Add("pelrenor-recognized-source-adoption.v1");
        // All ten strings must be non-null; unlike Compute, this method maps no field to "".
        foreach (var value in new[]
        {
            adoption.Id,
            adoption.DocumentId,
            adoption.OperationId,
            adoption.ClientInstanceId,
            adoption.PreviewId,
            adoption.PreviewSha256,
            adoption.DisplaySessionId,
            adoption.PlanId,
            adoption.PlanSha256,
            adoption.GeometrySha256
        })
            canonical.Add(value);
        // RemeasuredAt and ConfirmedAt go in after all the strings and in this order; swapping
        // them changes the hash.
        canonical.Time(adoption.RemeasuredAt);
        canonical.Time(adoption.ConfirmedAt);
        return canonical.Hash();
    }

    /// <summary>
    /// An append-only buffer. Each value is written as its length, a colon, and then the value, so
    /// the boundaries between fields can be recovered. For example, "a"+"bc" gives "1:a2:bc" and
    /// "ab"+"c" gives "2:ab1:c", so these two pairs cannot produce the same hash.
    /// </summary>
    private sealed class Canonical
    {
        private readonly StringBuilder _value = new StringBuilder();

        /// <summary>
        /// The prefix is string.Length, which counts UTF-16 code units rather than UTF-8 bytes. A
        /// surrogate pair therefore counts as 2 even though Hash later encodes it as 4 bytes.
        /// </summary>
        public void Add(string value)
        {
            _value.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
        }

        public void Integer(long value)
        {
            // Invariant culture keeps the digits and the minus sign the same on every machine; -5
            // becomes "2:-5".
            Add(value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Hashes a double by its exact IEEE 754 bits rather than by decimal text, so no rounding
        /// or culture setting can make two different values look equal.
        /// </summary>
        public void Number(double value)
        {
            // -0.0 == 0.0 is true, so both zeros map to bits 0 and hash the same. NaN fails this
            // comparison, so NaNs with different payloads keep their own bits and hash
            // differently.
            var bits = value == 0.0 ? 0L : BitConverter.DoubleToInt64Bits(value);
            // "x16" on a long gives exactly 16 lowercase hex digits, using two's complement for
            // negative values, so every number adds "16:" plus 16 digits. For example, 1.0 adds
            // "16:3ff0000000000000".
            Add(bits.ToString("x16", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Coordinates always go in X, Y, Z order, which takes three fixed-width entries per point.
        /// </summary>
        public void Point(CadVector3Dto point)
        {
            Number(point.X);
            Number(point.Y);
            Number(point.Z);
        }

        public void Time(DateTimeOffset value)
        {
            // The "O" round-trip format keeps all seven fractional-second digits, so instants that
            // differ by a single tick give different hashes.
            Add(value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Encodes the whole buffer as UTF-8, hashes it with SHA-256, and removes BitConverter's
        /// dashes, leaving 64 lowercase hex characters. The buffer is not cleared afterwards, which
        /// is why each fingerprint method creates its own Canonical.
        /// </summary>
        public string Hash()
        {
            using var sha256 = SHA256.Create();
            return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(_value.ToString())))
                .Replace("-", "")
                .ToLowerInvariant();
        }
    }
}

/// <summary>
/// A request body with no fields, for commands that take no arguments.
/// </summary>
public sealed class EmptyLocalRequestDto;

/// <summary>
/// Settings defaults to a new instance, so a result built in code never carries a null settings
/// object. UpdatedAt stays null until a value is assigned.
/// </summary>
public sealed class GetSettingsResultDto
{
    public long Revision { get; set; }
    public RuntimeSettingsDto Settings { get; set; } = new();
    public DateTimeOffset? UpdatedAt { get; set; }
}

public sealed class UpdateSettingsRequestDto
{
    public RuntimeSettingsDto Settings { get; set; } = new();
}

public sealed class UpdateSettingsResultDto
{
    public long Revision { get; set; }
    /// <summary>
    /// Changed sits alongside Revision, so the result can show whether the update changed anything.
    /// </summary>
    public bool Changed { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}

public sealed class CredentialNameRequestDto
{
    public string Name { get; set; } = string.Empty;
}

public sealed class ImportKnowledgeResultDto
{
    public KnowledgeAssetDto Asset { get; set; } = new();
    public bool Imported { get; set; }
}

public sealed class ListKnowledgeResultDto
{
    public List<KnowledgeAssetDto> Assets { get; set; } = new();
}

public sealed class CreateKnowledgeSnapshotRequestDto
{
    public List<string> AssetIds { get; set; } = new();
}

public sealed class CreateKnowledgeSnapshotResultDto
{
    public string SnapshotId { get; set; } = string.Empty;
    public List<KnowledgeSnapshotAssetDto> Assets { get; set; } = new();
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class LocalBackupDto
{
    public string BackupId { get; set; } = string.Empty;
    public int StoreSchemaVersion { get; set; }
    public long DatabaseSizeBytes { get; set; }
    public string DatabaseSha256 { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class CreateBackupResultDto
{
    public LocalBackupDto Backup { get; set; } = new();
}

public sealed class ListBackupsResultDto
{
    public List<LocalBackupDto> Backups { get; set; } = new();
}

/// <summary>
/// Unlike the mutation requests below, whose CreatedFrom defaults to "manual", this one defaults to
/// "query".
/// </summary>
public sealed class GetWorkspaceRequestDto
{
    public string ScopeId { get; set; } = string.Empty;
    public string CreatedFrom { get; set; } = "query";
    public List<string> ExplicitUnitIds { get; set; } = new();
}

public sealed class GetWorkspaceResultDto
{
    public long Revision { get; set; }
    public long BaseRevision { get; set; }
    public string ScopeId { get; set; } = string.Empty;
    public string DrawingIdentity { get; set; } = string.Empty;
    public string DrawingInstanceId { get; set; } = string.Empty;
    public List<WorkspaceUnitSnapshotDto> Units { get; set; } = new();
    public List<WorkspaceReviewHistoryDto> History { get; set; } = new();
}

/// <summary>
/// ReviewDecision and ProtectionPolicy default to "undecided" and "none", the same defaults used by
/// WorkspaceReviewStateDto and the selection DTOs.
/// </summary>
public sealed class WorkspaceUnitSnapshotDto
{
    public string UnitId { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string SourceText { get; set; } = string.Empty;
    public string SourceFingerprint { get; set; } = string.Empty;
    public string ObjectHandle { get; set; } = string.Empty;
    public string ObjectType { get; set; } = string.Empty;
    public string ReviewDecision { get; set; } = "undecided";
    /// <summary>
    /// CurrentCandidateId is nullable, so a unit can exist with no candidate chosen yet.
    /// </summary>
    public string? CurrentCandidateId { get; set; }
    public string ProtectionPolicy { get; set; } = "none";
    public List<TranslationCandidateDto> Candidates { get; set; } = new();
}

public sealed class WorkspaceReviewHistoryDto
{
    public string OperationId { get; set; } = string.Empty;
    public long BaseRevision { get; set; }
    public string ScopeId { get; set; } = string.Empty;
    public string UnitId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? CandidateId { get; set; }
    public bool Manual { get; set; }
    public string? Decision { get; set; }
    public string? Reason { get; set; }
    public string? Protection { get; set; }
    public long ResultRevision { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class ApplyCandidateRequestDto
{
    public string ScopeId { get; set; } = string.Empty;
    public string CreatedFrom { get; set; } = "manual";
    public List<string> ExplicitUnitIds { get; set; } = new();
    public List<CandidateSelectionDto> Selections { get; set; } = new();
}

/// <summary>
/// CandidateId, ManualCandidateId, TargetText and TargetLanguage are all nullable, so one selection
/// can name an existing candidate or carry manually entered text.
/// </summary>
public sealed class CandidateSelectionDto
{
    public string UnitId { get; set; } = string.Empty;
    public string? CandidateId { get; set; }
    public string? ManualCandidateId { get; set; }
    public string? TargetText { get; set; }
    public string? TargetLanguage { get; set; }
}

public sealed class ApplyCandidateResultDto
{
    public long Revision { get; set; }
    public List<WorkspaceReviewStateDto> States { get; set; } = new();
    public List<WorkspaceReviewHistoryDto> History { get; set; } = new();
}

public sealed class SetReviewDecisionRequestDto
{
    public string ScopeId { get; set; } = string.Empty;
    public string CreatedFrom { get; set; } = "manual";
    public List<string> ExplicitUnitIds { get; set; } = new();
    public List<ReviewDecisionSelectionDto> Selections { get; set; } = new();
}

public sealed class ReviewDecisionSelectionDto
{
    public string UnitId { get; set; } = string.Empty;
    /// <summary>
    /// The decision defaults to "undecided" and the reason to an empty string, so a selection built
    /// in code has neither field null.
    /// </summary>
    public string Decision { get; set; } = "undecided";
    public string Reason { get; set; } = string.Empty;
}

public sealed class SetProtectionRequestDto
{
    public string ScopeId { get; set; } = string.Empty;
    public string CreatedFrom { get; set; } = "manual";
    public List<string> ExplicitUnitIds { get; set; } = new();
    public List<ProtectionSelectionDto> Selections { get; set; } = new();
}

public sealed class ProtectionSelectionDto
{
    public string UnitId { get; set; } = string.Empty;
    public string Protection { get; set; } = "none";
}

public sealed class ReviewMutationResultDto
{
    public long Revision { get; set; }
    public List<WorkspaceReviewStateDto> States { get; set; } = new();
    public List<WorkspaceReviewHistoryDto> History { get; set; } = new();
}

public sealed class WorkspaceReviewStateDto
{
    public string UnitId { get; set; } = string.Empty;
    public string Decision { get; set; } = "undecided";
    public string? CurrentCandidateId { get; set; }
    public string Protection { get; set; } = "none";
    public long UpdatedRevision { get; set; }
}

public sealed class CreateWorkspaceRequestDto
{
    public CadLayoutDocumentDto CadDocument { get; set; } = new();
    public List<WorkspaceUnitSeedDto> Units { get; set; } = new();
}

public sealed class WorkspaceUnitSeedDto
{
    public string UnitId { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string SourceText { get; set; } = string.Empty;
    public string SourceFingerprint { get; set; } = string.Empty;
    public List<ProtectedRunDto> ProtectedRuns { get; set; } = new();
    public TranslationUnitContextDto Context { get; set; } = new();
}

public sealed class TranslationUnitContextDto
{
    public string? PreviousText { get; set; }
    public string? NextText { get; set; }
}

public sealed class CreateWorkspaceResultDto
{
    public long Revision { get; set; }
    public int UnitCount { get; set; }
}

public sealed class TranslateScopeRequestDto
{
    public string ScopeId { get; set; } = string.Empty;
    public string CreatedFrom { get; set; } = "manual";
    public List<string> ExplicitUnitIds { get; set; } = new();
    public string SourceLanguage { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Intent { get; set; } = "translate";
    public List<TranslationShorteningConstraintDto> ShorteningConstraints { get; set; } = new();
    /// <summary>
    /// The knowledge snapshot id defaults to the literal "snapshot_empty" rather than an empty
    /// string. Intent defaults to "translate".
    /// </summary>
    public string KnowledgeSnapshotId { get; set; } = "snapshot_empty";
}

public sealed class TranslationShorteningConstraintDto
{
    public string UnitId { get; set; } = string.Empty;
    public string ReferenceCandidateId { get; set; } = string.Empty;
    /// <summary>
    /// The ratio is a double and the line count an int. Both default to 0 when the request does not
    /// set them.
    /// </summary>
    public double MaxLengthRatio { get; set; }
    public int MaxLineCount { get; set; }
}

public sealed class TranslateScopeResultDto
{
    public long Revision { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public TranslationMetricsDto Metrics { get; set; } = new();
    public List<TranslationCandidateDto> Candidates { get; set; } = new();
}

public sealed class TranslationCandidateDto
{
    public string CandidateId { get; set; } = string.Empty;
    public string UnitId { get; set; } = string.Empty;
    public string SourceFingerprint { get; set; } = string.Empty;
    public string TargetText { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public string Intent { get; set; } = string.Empty;
    /// <summary>
    /// Confidence is nullable, so a candidate can carry no score at all, which is kept distinct
    /// from a score of zero.
    /// </summary>
    public double? Confidence { get; set; }
    public List<TranslationQaFindingDto> QaFindings { get; set; } = new();
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class TranslationMetricsDto
{
    public long TotalElapsedMs { get; set; }
    public long ProviderElapsedMs { get; set; }
    public int InputUnitCount { get; set; }
    public int OutputUnitCount { get; set; }
    public int PromptCharacters { get; set; }
    public int ResponseCharacters { get; set; }
    /// <summary>
    /// All token counts, ActualModel and ProviderRequestCount are nullable, so values the provider
    /// did not report stay null instead of becoming zero. The elapsed times and character counts
    /// are always present.
    /// </summary>
    public long? PromptTokens { get; set; }
    public long? CompletionTokens { get; set; }
    public long? CacheHitTokens { get; set; }
    public long? CacheMissTokens { get; set; }
    public long? ReasoningTokens { get; set; }
    public string? ActualModel { get; set; }
    public int? ProviderRequestCount { get; set; }
}

/// <summary>
/// These are const strings, which the compiler copies into every assembly that references them.
/// Changing a value only takes effect in code that is recompiled against the new value, and the
/// stored or exchanged text changes with it.
/// </summary>
public static class CadAvailableRegionKindValues
{
    public const string OwnerUnbounded = "owner_unbounded";
    public const string EnclosingRectangularCell = "enclosing_rectangular_cell";
    public const string AutoCadTableCell = "autocad_table_cell";
}

public static class CadDeliveryPolicyValues
{
    public const string Quick = "quick";
    public const string Formal = "formal";
    public const string DevelopmentFixture = "development_fixture";
}

public static class CadGroupingDecisionSourceValues
{
    public const string Automatic = "automatic";
    public const string Manual = "manual";
    public const string FallbackSingle = "fallback_single";
}

public static class CadGroupingOverrideActionValues
{
    public const string Merge = "merge";
    public const string KeepSeparate = "keep_separate";
}

public static class CadLayoutAdoptionSourceValues
{
    public const string User = "user";
    public const string QuickPolicy = "quick_policy";
    public const string DevelopmentFixture = "development_fixture";
}

public static class CadLayoutCoordinateSystemValues
{
    public const string SourceTextLocalV1 = "source_text_local.v1";
}

public static class CadLayoutDecisionStatusValues
{
    public const string PreviewReady = "preview_ready";
    public const string ShorterTranslationRequired = "shorter_translation_required";
    public const string ManualLayoutRequired = "manual_layout_required";
}

public static class CadLayoutStrategyValues
{
    public const string Natural = "natural";
    public const string ExpandMTextWidth = "expand_mtext_width";
    public const string AdjustWidthFactor = "adjust_width_factor";
    public const string ReduceTextHeight = "reduce_text_height";
}

/// <summary>
/// Schema and Tool are versioned identifiers. The coordinate, tolerance and count limits are consts
/// as well, so changing one only affects code that is recompiled against it.
/// </summary>
public static class CadRecognitionCaptureFormat
{
    public const string Schema = "pelrenor-cad-recognition-capture.v1";
    public const string Tool = "autocad-recognition-capture.v1";
    public const double MaxCoordinate = 1e12;
    public const double PlaneTolerance = 1e-8;
    public const int MaxMembers = 5000;
    public const int MaxDiagnostics = 5000;
    public const int MaxVertices = 100000;
    public const int MaxHatchLoops = 1024;
}

public static class CadWritebackModeValues
{
    public const string CloneToLayer = "clone_to_layer";
}

public static class CadWritebackOutcomeValues
{
    public const string Applied = "applied";
    public const string Skipped = "skipped";
    public const string Failed = "failed";
}

public static class KnowledgeAssetKinds
{
    public const string Glossary = "glossary";
    public const string TranslationMemory = "translation_memory";
    public const string ContextMemory = "context_memory";
}

/// <summary>
/// The command names sent over the local protocol. Renaming a value breaks any peer that still
/// sends the old string, and because these are consts, referencing assemblies keep the old text
/// until they are rebuilt.
/// </summary>
public static class LocalCommands
{
    public const string CorrectRecognitionText = "correct_recognition_text";
    public const string GetRecognitionTextCorrection = "get_recognition_text_correction";
    public const string ApplyRecognitionTextCorrection = "apply_recognition_text_correction";
    public const string PrepareRecognizedSourceGeneration = "prepare_recognized_source_generation";
    public const string GetRecognizedSourceGeneration = "get_recognized_source_generation";
    public const string ListRecognizedSourceGenerations = "list_recognized_source_generations";
    public const string RecordRecognizedSourceReceipt = "record_recognized_source_receipt";
    public const string AuditRecognizedSourceTargets = "audit_recognized_source_targets";
    public const string SubmitRecognizedSourcePreview =
        "submit_recognized_source_preview";
    public const string GetRecognizedSourcePreview =
        "get_recognized_source_preview";
    public const string AdoptRecognizedSourcePreview =
        "adopt_recognized_source_preview";
    public const string Hello = "hello";
    public const string AttachCadScope = "attach_cad_scope";
    public const string CreateWorkspace = "create_workspace";
    public const string GetWorkspace = "get_workspace";
    public const string ApplyCandidate = "apply_candidate";
    public const string SetReviewDecision = "set_review_decision";
    public const string SetProtection = "set_protection";
    public const string TranslateScope = "translate_scope";
    public const string AnalyzeCadGrouping = "analyze_cad_grouping";
    public const string BuildCadLayoutCandidates = "build_cad_layout_candidates";
    public const string EvaluateCadLayout = "evaluate_cad_layout";
    public const string BuildCadWritebackPlan = "build_cad_writeback_plan";
    public const string RecordCadWritebackReceipt = "record_cad_writeback_receipt";
    public const string GetCadWritebackOperations = "get_cad_writeback_operations";
    public const string CancelOperation = "cancel_operation";
    public const string GetOperationStatus = "get_operation_status";
    public const string GetSettings = "get_settings";
    public const string UpdateSettings = "update_settings";
    public const string SetCredential = "set_credential";
    public const string DeleteCredential = "delete_credential";
    public const string HasCredential = "has_credential";
    public const string VerifyProvider = "verify_provider";
    public const string ImportKnowledge = "import_knowledge";
    public const string ListKnowledge = "list_knowledge";
    public const string CreateKnowledgeSnapshot = "create_knowledge_snapshot";
    public const string CreateBackup = "create_backup";
    public const string ListBackups = "list_backups";
    public const string CreateRecognitionDocument = "create_recognition_document";
    public const string GetRecognitionDocument = "get_recognition_document";
    public const string PutRecognitionReview = "put_recognition_review";
    public const string GetRecognitionReview = "get_recognition_review";
    public const string UpdateRecognitionReview = "update_recognition_review";
    public const string BeginRecognitionCaptureUpload = "begin_recognition_capture_upload";
    public const string AppendRecognitionCaptureUpload = "append_recognition_capture_upload";
    public const string CompleteRecognitionCaptureUpload = "complete_recognition_capture_upload";
    public const string AbortRecognitionCaptureUpload = "abort_recognition_capture_upload";
    public const string GetRecognitionCaptureArtifact = "get_recognition_capture_artifact";
    public const string ReadRecognitionCaptureArtifact = "read_recognition_capture_artifact";
    public const string ListRecognitionDocuments = "list_recognition_documents";
    public const string ListRecognitionCaptureArtifacts = "list_recognition_capture_artifacts";
    public const string RunRecognition = "run_recognition";
    public const string GetRecognitionRun = "get_recognition_run";
    public const string ListRecognitionRuns = "list_recognition_runs";
    public const string ReadRecognitionRunArtifact = "read_recognition_run_artifact";
    public const string BuildRecognizedSourcePlan = "build_recognized_source_plan";
    public const string GetRecognizedSourcePlan = "get_recognized_source_plan";
    public const string ListRecognizedSourcePlans = "list_recognized_source_plans";
}
