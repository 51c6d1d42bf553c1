/*
 * Holds the shared names, limits and wire strings for the local protocol: protocol identity and
 * frame cap, scope kinds, logical scopes, error codes, default recognition settings, capture
 * upload limits, and the string values for translation intents, outcomes, review decisions and
 * protection policies. Every member is a compile-time const, so C# copies each value into any
 * assembly that references it, and changing one only takes effect there after that assembly is
 * rebuilt.
 */
namespace Pelrenor.Contracts.Local;

public static class LocalProtocol
{
    public const string Name = "pelrenor-local.v1";
    public const int Version = 1;
    public const int CompatibilityRevision = 30;
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes, which is 8 MiB. The value is an int, so it stays well
    /// within Int32 range.
    /// </summary>
    public const int MaxFrameBytes = 8 * 1024 * 1024;
}

public static class LocalScopeKinds
{
    /// <summary>
    /// Scope kinds are lowercase single words, unlike the snake_case logical scopes below.
    /// </summary>
    public const string Workspace = "workspace";
    public const string Recognition = "recognition";
    public const string Global = "global";
    public const string System = "system";
}

public static class LocalLogicalScopes
{
    public const string RecognitionCatalog = "recognition_catalog";
    public const string Settings = "settings";
    public const string Credentials = "credentials";
    public const string Knowledge = "knowledge";
    public const string Backups = "backups";
}

/// <summary>
/// Each code follows an "area.reason" form, and the prefix groups it by area, such as protocol,
/// recognition, worker or settings. These strings are wire values, so renaming one changes what the
/// other side of the protocol receives.
/// </summary>
public static class LocalContractErrorCodes
{
    public const string RecognitionGenerationInvalid = "recognition.generation_invalid";
    public const string InvalidFrame = "protocol.invalid_frame";
    public const string FrameTooLarge = "protocol.frame_too_large";
    public const string InvalidJson = "protocol.invalid_json";
    public const string VersionUnsupported = "protocol.version_unsupported";
    public const string IdentityMissing = "protocol.identity_missing";
    public const string IdentityMismatch = "protocol.identity_mismatch";
    public const string KindInvalid = "protocol.kind_invalid";
    public const string CommandUnknown = "protocol.command_unknown";
    public const string HandshakeRequired = "protocol.handshake_required";
    public const string CompatibilityMismatch = "protocol.compatibility_mismatch";
    public const string BuildInvalid = "protocol.build_invalid";
    public const string RequestInvalid = "request.invalid";
    public const string HostInternal = "host.internal_error";
    public const string SettingsRevisionConflict = "settings.revision_conflict";
    public const string KnowledgeNotFound = "knowledge.not_found";
    public const string BackupFailed = "backup.failed";
    public const string LocalDataInvalid = "local_data.invalid";
    public const string WorkerProviderFailed = "worker.provider_failed";
    public const string WorkerQueueFull = "worker.queue_full";
    public const string WorkerTimedOut = "worker.timed_out";
    public const string GroupingInvalid = "grouping.invalid";
    public const string LayoutInvalid = "layout.invalid";
    public const string ScopeInvalid = "scope.invalid";
    public const string CandidateInvalid = "candidate.invalid";
    public const string ReviewDecisionInvalid = "review_decision.invalid";
    public const string ProtectionInvalid = "protection.invalid";
    public const string RecognitionUnavailable = "recognition.unavailable";
    public const string RecognitionNotFound = "recognition.not_found";
    public const string RecognitionRevisionConflict = "recognition.revision_conflict";
    public const string RecognitionIdentityConflict = "recognition.identity_conflict";
    public const string RecognitionReviewInvalid = "recognition.review_invalid";
    public const string RecognitionCaptureInvalid = "recognition.capture_invalid";
    public const string RecognitionArtifactConflict = "recognition.artifact_conflict";
    public const string RecognitionArtifactCapacity = "recognition.artifact_capacity";
    public const string RecognitionUploadMissing = "recognition.upload_missing";
}

public static class RecognitionRunDefaults
{
    /// <summary>
    /// Adjacent const string literals joined with + form a constant expression, so the compiler
    /// folds them into one string. The result is a single JSON object with three sections: render,
    /// ocr and alignment. Nothing here checks the JSON, so any edit must keep the quotes, braces
    /// and commas balanced. Keys use snake_case. In the render section, width 2600 sits below
    /// max_width 8192.
    /// </summary>
    public const string ConfigurationJson = "{" +
        "\"render\":{" +
        "\"scale_mode\":\"auto\",\"width\":2600,\"pixels_per_unit\":20,\"target_text_height\":48,\"max_width\":8192,\"max_pixels\":20000000,\"padding\":32,\"line_width\":2,\"fill_hatches\":true,\"rotation_degrees\":0,\"curve_samples\":129,\"auto_passes\":2" +
        "}," +
        "\"ocr\":{" +
        "\"intra_op_threads\":4,\"inter_op_threads\":1,\"detection_side\":1280,\"detection_threshold\":0.3,\"box_threshold\":0.5,\"unclip_ratio\":1.6,\"use_classification\":true" +
        "}," +
        "\"alignment\":{" +
        "\"direction_tolerance_degrees\":15,\"center_distance_ratio\":0.6,\"normal_overlap_ratio\":0.3,\"max_height_ratio\":8,\"max_fragment_gap_ratio\":3,\"space_gap_ratio\":0.06,\"max_candidates\":2000" +
        "}" +
        "}";
}

public static class RecognitionCaptureArtifactLimits
{
    /// <summary>
    /// 65536 bytes is 64 KiB per chunk.
    /// </summary>
    public const int ChunkBytes = 65536;
    /// <summary>
    /// This is the overall cap. MaxUploadsPerDocument is a separate, smaller cap applied to each
    /// document.
    /// </summary>
    public const int MaxUploads = 8;
    public const int MaxUploadsPerDocument = 2;
    public const int MaxArtifactsPerDocument = 16;
    /// <summary>
    /// 600 seconds is 10 minutes.
    /// </summary>
    public const int UploadLifetimeSeconds = 600;
}

/// <summary>
/// This class and the value classes after it hold lowercase snake_case strings sent as field
/// values.
/// </summary>
public static class TranslationIntentValues
{
    public const string Translate = "translate";
    public const string ShortenForLayout = "shorten_for_layout";
}

public static class TranslationOutcomeValues
{
    public const string Passed = "passed";
    public const string NeedsReview = "needs_review";
}

/// <summary>
/// Undecided is the only value here that is not a decision result.
/// </summary>
public static class ReviewDecisionValues
{
    public const string Undecided = "undecided";
    public const string Approved = "approved";
    public const string Rejected = "rejected";
    public const string Ignored = "ignored";
    public const string NeedsExpert = "needs_expert";
}

public static class ProtectionPolicyValues
{
    /// <summary>
    /// "none" is an explicit value, separate from the field being absent.
    /// </summary>
    public const string None = "none";
    public const string ManualLocked = "manual_locked";
    public const string ExcludedFromAuto = "excluded_from_auto";
}
