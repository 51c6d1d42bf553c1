/*
 * Defines the data shapes exchanged for local recognition work: document catalogs, capture
 * artifact chunks, review lines and the edits applied to them, recognition runs and their
 * artifacts, SHX snapshot inputs and native results, text-correction runs, and recognized-source
 * generation requests. Most types are plain property bags whose only behavior is their default
 * values. RecognitionShxValidation checks SHX settings and snapshots: it bounds the encoded length
 * and checks digest formats before decoding, then verifies the DWG header and hash, and finally
 * pairs snapshot members with capture members by list position. RecognizedSourceGenerationBinding
 * always validates a generation authorization first. It then ties a frozen plan or a receipt to
 * that authorization through matching fields and recomputed fingerprints, and reports every
 * failure as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Pelrenor.Contracts.Local;

public sealed class ReadRecognitionCaptureArtifactResultDto { public string ArtifactId { get; set; } = string.Empty; public int Offset { get; set; } public string Base64 { get; set; } = string.Empty; public bool EndOfArtifact { get; set; } public string Sha256 { get; set; } = string.Empty; }
/// <summary>
/// PageSize defaults to 20, and AfterDocumentId is nullable so that a request can leave it unset;
/// the matching result carries a nullable NextDocumentId.
/// </summary>
public sealed class ListRecognitionDocumentsRequestDto { public string DrawingIdentity { get; set; } = string.Empty; public string? AfterDocumentId { get; set; } public int PageSize { get; set; } = 20; }
public sealed class RecognitionCatalogDocumentDto { public RecognitionDocumentDto Document { get; set; } = new(); public DateTimeOffset CreatedAt { get; set; } public int CaptureCount { get; set; } }
public sealed class ListRecognitionDocumentsResultDto { public List<RecognitionCatalogDocumentDto> Items { get; set; } = new(); public string? NextDocumentId { get; set; } }
/// <summary>
/// Each item carries its own Sha256 and ByteLength, so a reader can check the chunks it reassembles
/// against them.
/// </summary>
public sealed class RecognitionCaptureCatalogItemDto { public string RegionId { get; set; } = string.Empty; public string CaptureId { get; set; } = string.Empty; public string ArtifactId { get; set; } = string.Empty; public string Sha256 { get; set; } = string.Empty; public int ByteLength { get; set; } public DateTimeOffset StoredAt { get; set; } public long CaptureDocumentRevision { get; set; } }
public sealed class ListRecognitionCaptureArtifactsResultDto { public RecognitionDocumentDto Document { get; set; } = new(); public List<RecognitionCaptureCatalogItemDto> Items { get; set; } = new(); }
public sealed class CreateRecognitionDocumentRequestDto { public string DrawingIdentity { get; set; } = string.Empty; }
public sealed class RecognitionDocumentDto { public string DocumentId { get; set; } = string.Empty; public string DrawingIdentity { get; set; } = string.Empty; public long Revision { get; set; } }
public sealed class GetRecognitionReviewRequestDto { public string RegionId { get; set; } = string.Empty; public string MappingId { get; set; } = string.Empty; }
public sealed class PutRecognitionReviewRequestDto { public RecognitionInitialReviewDto Review { get; set; } = new(); public DateTimeOffset ChangedAt { get; set; } }
public sealed class RecognitionInitialReviewDto { public string RegionId { get; set; } = string.Empty; public string CaptureSha256 { get; set; } = string.Empty; public string MappingId { get; set; } = string.Empty; public List<RecognitionCandidateDto> Candidates { get; set; } = new(); public List<RecognitionVisualLineDto> Lines { get; set; } = new(); }
public sealed class RecognitionIssueDto { public string Id { get; set; } = string.Empty; public string Kind { get; set; } = string.Empty; public string Reason { get; set; } = string.Empty; }
public sealed class RecognitionCandidateDto { public string Id { get; set; } = string.Empty; public string Route { get; set; } = string.Empty; public string Text { get; set; } = string.Empty; public double? Score { get; set; } public string? RenderingStage { get; set; } public CadBounds3Dto Bounds { get; set; } = new(); public double AngleDegrees { get; set; } public List<RecognitionIssueDto> Issues { get; set; } = new(); }
public sealed class RecognitionVisualLineDto { public string Id { get; set; } = string.Empty; public CadBounds3Dto Bounds { get; set; } = new(); public double AngleDegrees { get; set; } public string InitialText { get; set; } = string.Empty; public List<string> CandidateIds { get; set; } = new(); public List<RecognitionIssueDto> Issues { get; set; } = new(); }
public sealed class RecognitionReviewLineDto { public string Id { get; set; } = string.Empty; public CadBounds3Dto Bounds { get; set; } = new(); public double AngleDegrees { get; set; } public List<string> OriginalLineIds { get; set; } = new(); public string InitialText { get; set; } = string.Empty; public string SourceText { get; set; } = string.Empty; public List<string> CandidateIds { get; set; } = new(); public string? AdoptedCandidateId { get; set; } public string? AdoptedTextCorrectionRunId { get; set; } public bool Excluded { get; set; } public bool Confirmed { get; set; } public bool RequiresMText { get; set; } public long ContentVersion { get; set; } public List<RecognitionIssueDto> Issues { get; set; } = new(); public List<string> AcknowledgedIssueIds { get; set; } = new(); public DateTimeOffset? ConfirmedAt { get; set; } }
/// <summary>
/// EvidenceOrigin defaults to client_submission, and RunId is nullable, so a review that has no run
/// still fits this shape.
/// </summary>
public sealed class GetRecognitionReviewResultDto { public RecognitionDocumentDto Document { get; set; } = new(); public string? RunId { get; set; } public RecognitionInitialReviewDto Original { get; set; } = new(); public List<RecognitionReviewLineDto> Lines { get; set; } = new(); public string EvidenceOrigin { get; set; } = "client_submission"; public long ReviewRevision { get; set; } }
public sealed class RecognitionSplitPartDto { public string Id { get; set; } = string.Empty; public string Text { get; set; } = string.Empty; public CadBounds3Dto Bounds { get; set; } = new(); public double AngleDegrees { get; set; } }
/// <summary>
/// Kind is the only field that is not nullable, so this type alone guarantees none of the other
/// fields is present for any given kind of edit.
/// </summary>
public sealed class RecognitionReviewChangeDto { public string Kind { get; set; } = string.Empty; public string? LineId { get; set; } public string? Text { get; set; } public string? CandidateId { get; set; } public bool? Excluded { get; set; } public List<string>? LineIds { get; set; } public string? NewLineId { get; set; } public string? Join { get; set; } public List<RecognitionSplitPartDto>? Parts { get; set; } public List<string>? AcknowledgedIssueIds { get; set; } }
/// <summary>
/// Pairs one change with the review revision the caller expects, together with the region and
/// mapping that identify which review the change targets.
/// </summary>
public sealed class UpdateRecognitionReviewRequestDto { public string RegionId { get; set; } = string.Empty; public string MappingId { get; set; } = string.Empty; public long ExpectedReviewRevision { get; set; } public RecognitionReviewChangeDto Change { get; set; } = new(); public DateTimeOffset ChangedAt { get; set; } }
public sealed class RecognitionMutationResultDto { public string Status { get; set; } = string.Empty; public long? CurrentDocumentRevision { get; set; } public long? OperationResultRevision { get; set; } }
/// <summary>
/// Defaults to a JSON object with render, ocr and alignment sections. It is held as raw text, so
/// nothing in this type parses or checks it.
/// </summary>
public sealed class RunRecognitionRequestDto { public string CaptureArtifactId { get; set; } = string.Empty; public string ConfigurationJson { get; set; } = "{\"render\":{\"scale_mode\":\"auto\",\"width\":2600,\"pixels_per_unit\":20,\"target_text_height\":48,\"max_width\":8192,\"max_pixels\":20000000,\"padding\":32,\"line_width\":2,\"fill_hatches\":true,\"rotation_degrees\":0,\"curve_samples\":129,\"auto_passes\":2},\"ocr\":{\"intra_op_threads\":4,\"inter_op_threads\":1,\"detection_side\":1280,\"detection_threshold\":0.3,\"box_threshold\":0.5,\"unclip_ratio\":1.6,\"use_classification\":true},\"alignment\":{\"direction_tolerance_degrees\":15,\"center_distance_ratio\":0.6,\"normal_overlap_ratio\":0.3,\"max_height_ratio\":8,\"max_fragment_gap_ratio\":3,\"space_gap_ratio\":0.06,\"max_candidates\":2000}}";
 /// <summary>
 /// TimeoutSeconds defaults to 120 and EnableOcr to true. Both SHX members stay null unless the
 /// caller supplies them, and they are only checked when RecognitionShxValidation is called on
 /// them.
 /// </summary>
 public int TimeoutSeconds { get; set; } = 120; public bool EnableOcr { get; set; } = true; public RecognitionShxInputDto? ShxInput { get; set; } public RecognitionShxSettingsDto? ShxSettings { get; set; } }
public sealed class GetRecognitionRunRequestDto { public string? RunId { get; set; } public string? OperationId { get; set; } }
public sealed class RecognitionRunArtifactDto { public string Name { get; set; } = string.Empty; public long ByteLength { get; set; } public string MediaType { get; set; } = string.Empty; public string Sha256 { get; set; } = string.Empty; }
/// <summary>
/// Stage defaults to local_recognition. Optional facts such as EnableOcr and the SHX digests and
/// configuration are nullable, so a run that did not use them leaves them null.
/// </summary>
public sealed class RecognitionRunDto { public string RunId { get; set; } = string.Empty; public string OperationId { get; set; } = string.Empty; public string CaptureArtifactId { get; set; } = string.Empty; public string RegionId { get; set; } = string.Empty; public string MappingId { get; set; } = string.Empty; public string Status { get; set; } = string.Empty; public string Stage { get; set; } = "local_recognition"; public string InputSha256 { get; set; } = string.Empty; public string ConfigSha256 { get; set; } = string.Empty; public string WorkerBuildId { get; set; } = string.Empty; public string WorkerManifestSha256 { get; set; } = string.Empty; public List<RecognitionRunArtifactDto> Artifacts { get; set; } = new(); public bool? EnableOcr { get; set; } public string? ShxInputSha256 { get; set; } public string? ShxConsoleSha256 { get; set; } public string? ShxConfigurationJson { get; set; }
 /// <summary>
 /// EvidenceOrigin defaults to worker_execution, unlike the client_submission default on the review
 /// result. FinishedAt and ResultDocumentRevision stay null until they are set.
 /// </summary>
 public string ConfigurationJson { get; set; } = string.Empty; public string? ErrorCode { get; set; } public string EvidenceOrigin { get; set; } = "worker_execution"; public DateTimeOffset StartedAt { get; set; } public DateTimeOffset? FinishedAt { get; set; } public long? ResultDocumentRevision { get; set; } public string? SourceRunId { get; set; } public string? SourceMappingId { get; set; } public long? SourceReviewRevision { get; set; } public int? TimeoutSeconds { get; set; } }
public sealed class ListRecognitionRunsResultDto { public List<RecognitionRunDto> Items { get; set; } = new(); }
/// <summary>
/// MaxBytes defaults to 65536. Offset is a long here, whereas the capture artifact chunk result
/// uses an int offset.
/// </summary>
public sealed class ReadRecognitionRunArtifactRequestDto { public string RunId { get; set; } = string.Empty; public string Name { get; set; } = string.Empty; public long Offset { get; set; } public int MaxBytes { get; set; } = 65536; }
public sealed class ReadRecognitionRunArtifactResultDto { public RecognitionRunArtifactDto Artifact { get; set; } = new(); public long Offset { get; set; } public string Base64 { get; set; } = string.Empty; }
/// <summary>
/// Threshold defaults to 95, which lies inside the 1 to 100 range that Settings enforces. Both font
/// lists start empty, which passes the non-null and count checks.
/// </summary>
public sealed class RecognitionShxSettingsDto { public int Threshold { get; set; } = 95; public bool BestFont { get; set; } = true; public List<string> AddFonts { get; set; } = new(); public List<string> RemoveFonts { get; set; } = new(); }
public sealed class RecognitionShxInputDto { public string DwgBase64 { get; set; } = string.Empty; public string DwgSha256 { get; set; } = string.Empty; public string CaptureSha256 { get; set; } = string.Empty; public List<RecognitionShxMemberDto> Members { get; set; } = new(); }
public sealed class RecognitionShxMemberDto { public string MemberId { get; set; } = string.Empty; public string SourceHandle { get; set; } = string.Empty; public string SnapshotHandle { get; set; } = string.Empty; public string GeometrySha256 { get; set; } = string.Empty; }
/// <summary>
/// Schema defaults to pelrenor.recognition-shx-job.v1. The job repeats the DWG, geometry and
/// capture digests so that a job can be matched to its inputs.
/// </summary>
public sealed class RecognitionShxConsoleJobDto { public string Schema { get; set; } = "pelrenor.recognition-shx-job.v1"; public string JobId { get; set; } = string.Empty; public string DwgSha256 { get; set; } = string.Empty; public string GeometrySha256 { get; set; } = string.Empty; public string CaptureSha256 { get; set; } = string.Empty; public RecognitionShxSettingsDto Settings { get; set; } = new(); public List<RecognitionShxMemberDto> Members { get; set; } = new(); }
/// <summary>
/// Schema defaults to pelrenor.recognition-shx-native.v1. JobSha256 and DwgSha256 let the result be
/// compared with the job that produced it.
/// </summary>
public sealed class RecognitionShxNativeResultDto { public string Schema { get; set; } = "pelrenor.recognition-shx-native.v1"; public string JobId { get; set; } = string.Empty; public string JobSha256 { get; set; } = string.Empty; public string DwgSha256 { get; set; } = string.Empty; public string NativeVersion { get; set; } = string.Empty; public int InputMemberCount { get; set; } public int RemainingGeometryCount { get; set; } public List<RecognitionShxCandidateDto> Candidates { get; set; } = new(); }
public sealed class RecognitionShxCandidateDto { public string Text { get; set; } = string.Empty; public string RawText { get; set; } = string.Empty; public double AngleDegrees { get; set; } public List<CadVector3Dto> WorldPolygon { get; set; } = new(); }
/// <summary>
/// Hash returns the SHA-256 digest as 64 lowercase hex characters. Sha accepts exactly that form:
/// the pattern rejects anything below '0', anything between '9' and 'a', and anything above 'f', so
/// uppercase hex such as "AB" fails even though Hash never produces it.
/// </summary>
public static class RecognitionShxValidation { public const int MaxDwgBytes = 4194304; public static string Hash(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); } public static void Sha(string value) { if (value is null || value.Length != 64 || value.Any(x => x is < '0' or > '9' and < 'a' or > 'f')) throw new ArgumentException("Invalid SHX digest."); }
 /// <summary>
 /// The add and remove lists are checked together, and duplicates are compared case-insensitively,
 /// so "a.shx" added and "A.SHX" removed is rejected. Each name must be 1 to 128 characters long,
 /// end in .shx, and contain only letters, digits, '_', '-' and '.'. The serialized size is checked
 /// last, after the cheaper checks have passed.
 /// </summary>
 public static void Settings(RecognitionShxSettingsDto settings) { if (settings is null || settings.Threshold is < 1 or > 100 || settings.AddFonts is null || settings.RemoveFonts is null || settings.AddFonts.Count > 64 || settings.RemoveFonts.Count > 64) throw new ArgumentException("Invalid SHX settings."); var fonts = settings.AddFonts.Concat(settings.RemoveFonts).ToArray(); if (fonts.Distinct(StringComparer.OrdinalIgnoreCase).Count() != fonts.Length || fonts.Any(x => string.IsNullOrEmpty(x) || x.Length > 128 || !x.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) || x.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.'))) throw new ArgumentException("SHX fonts must be unique installed file names."); if (JsonSerializer.Serialize(settings, LocalJson.Options).Length > 8192) throw new ArgumentException("SHX font settings exceed their limit."); }
 /// <summary>
 /// The encoded length is capped before Convert.FromBase64String runs, so an oversized payload is
 /// refused without being decoded, and malformed base64 surfaces as that method's FormatException.
 /// The decoded bytes must be between 6 and MaxDwgBytes long, start with the ASCII text AC1032, and
 /// hash to DwgSha256. Only then are the raw bytes returned.
 /// </summary>
 public static byte[] DwgBytes(RecognitionShxInputDto input) { if (input?.DwgBase64 is null || input.DwgBase64.Length > 5592408) throw new ArgumentException("SHX snapshot exceeds its bound."); Sha(input.DwgSha256); Sha(input.CaptureSha256); byte[] raw = Convert.FromBase64String(input.DwgBase64); if (raw.Length < 6 || raw.Length > MaxDwgBytes || System.Text.Encoding.ASCII.GetString(raw, 0, 6) != "AC1032" || Hash(raw) != input.DwgSha256) throw new ArgumentException("SHX snapshot format or digest differs."); return raw; }
 /// <summary>
 /// Members are paired by index, not looked up by id, so the snapshot list must keep the same order
 /// as the capture list. A swapped pair fails even when both members exist. The count check runs
 /// before the loop, which keeps capture.Members[i] in range. Snapshot handles must be distinct by
 /// ordinal comparison and must each pass Handle. Input and capture are assumed to be non-null.
 /// </summary>
 public static void Bind(RecognitionShxInputDto input, CadRecognitionCaptureDto capture, string captureSha256) { Sha(captureSha256); if (input.CaptureSha256 != captureSha256 || input.Members is null || input.Members.Count != capture.Members.Count || input.Members.Count == 0 || input.Members.Count > 5000 || input.Members.Any(x => x is null) || input.Members.Select(x => x.SnapshotHandle).Distinct(StringComparer.Ordinal).Count() != input.Members.Count) throw new ArgumentException("SHX snapshot does not cover its capture."); for (int i=0;i<input.Members.Count;i++) { var m=input.Members[i]; var c=capture.Members[i]; if (m.MemberId!=c.MemberId || m.SourceHandle!=c.ObjectHandle || m.GeometrySha256!=c.GeometryFingerprint) throw new ArgumentException("SHX snapshot member binding differs."); Handle(m.SnapshotHandle); } }
 /// <summary>
 /// Accepts 1 to 16 characters of digits and uppercase A to F, and rejects the exact string "0".
 /// Lowercase hex such as "1a" fails, which is the opposite of Sha's rule.
 /// </summary>
 public static void Handle(string value) { if (string.IsNullOrEmpty(value) || value=="0" || value.Length>16 || value.Any(x=>x is < '0' or > '9' and < 'A' or > 'F')) throw new ArgumentException("Invalid SHX member handle."); } }
/// <summary>
/// MaxOutputTokens defaults to 4096, MaxInputCharacters to 48000 and TimeoutSeconds to 120.
/// ReplayResponseJson is nullable and left unset by default.
/// </summary>
public sealed class CorrectRecognitionTextRequestDto { public string SourceRunId { get; set; } = string.Empty; public long ExpectedReviewRevision { get; set; } public string Model { get; set; } = "deepseek-flash"; public string DomainHint { get; set; } = string.Empty; public int MaxOutputTokens { get; set; } = 4096; public int MaxInputCharacters { get; set; } = 48_000; public int TimeoutSeconds { get; set; } = 120; public string? ReplayResponseJson { get; set; } }
public sealed class GetRecognitionTextCorrectionRequestDto { public string RunId { get; set; } = string.Empty; }
public sealed class ApplyRecognitionTextCorrectionRequestDto { public string RunId { get; set; } = string.Empty; public string LineId { get; set; } = string.Empty; public long ExpectedReviewRevision { get; set; } public DateTimeOffset ChangedAt { get; set; } }
/// <summary>
/// Records a span in the source text and a span in the target text as start and length pairs, with
/// Before and After holding the text of each span.
/// </summary>
public sealed class RecognitionTextDifferenceDto { public int SourceStart { get; set; } public int SourceLength { get; set; } public int TargetStart { get; set; } public int TargetLength { get; set; } public string Before { get; set; } = string.Empty; public string After { get; set; } = string.Empty; }
public sealed class RecognitionTextSuggestionDto { public string LineId { get; set; } = string.Empty; public long ContentVersion { get; set; } public string SourceText { get; set; } = string.Empty; public string ProposedSourceText { get; set; } = string.Empty; public string Reason { get; set; } = string.Empty; public List<string> Uncertainties { get; set; } = new(); public List<RecognitionTextDifferenceDto> Differences { get; set; } = new(); public List<RecognitionIssueDto> Issues { get; set; } = new(); }
public sealed class RecognitionTextCorrectionResultDto { public string RunId { get; set; } = string.Empty; public string SourceRunId { get; set; } = string.Empty; public string MappingId { get; set; } = string.Empty; public long SourceReviewRevision { get; set; } public string ExecutionKind { get; set; } = string.Empty; public string? ActualModel { get; set; } public int ModelRequestCount { get; set; } public long ElapsedMs { get; set; } public long? PromptTokens { get; set; } public long? CompletionTokens { get; set; } public long? CacheHitTokens { get; set; } public long? CacheMissTokens { get; set; } public List<RecognitionTextSuggestionDto> Lines { get; set; } = new(); }
/// <summary>
/// Every check throws InvalidDataException. Fingerprint failures of the types ArgumentException,
/// NullReferenceException or OverflowException are rewrapped as incomplete-field errors with the
/// original kept as the inner exception.
/// </summary>
public static class RecognizedSourceGenerationBinding
{
    /// <summary>
    /// The generation must be present and valid. A missing receipt is accepted and ends the check
    /// early; a receipt that is present must have the expected origin string and bind to the
    /// generation.
    /// </summary>
    public static void RequireResult(GetRecognizedSourceGenerationResultDto value)
    {
        if (value is null || value.Generation is null) throw new InvalidDataException("生成授权缺失。");
        RequireGeneration(value.Generation);
        if (value.Receipt is null) return;
        if (value.ReceiptEvidenceOrigin != "client_reported_cad_transaction") throw new InvalidDataException("回执来源无效。");
        RequireReceipt(value.Generation, value.Receipt);
    }

    /// <summary>
    /// The generation is validated first, so the plan is never compared against a malformed
    /// authorization. Any one differing field among plan id, plan digest, document, drawing,
    /// instance, activation epoch or document revision rejects the pair.
    /// </summary>
    public static void RequirePlan(RecognizedSourceGenerationDto generation, RecognizedSourcePlanDto plan)
    {
        RequireGeneration(generation);
        if (plan is null || plan.EvidenceOrigin != "host_generation_intent" ||
            generation.PlanId != plan.Id || generation.PlanSha256 != plan.PlanSha256 ||
            generation.DocumentId != plan.DocumentId || generation.DrawingIdentity != plan.DrawingIdentity ||
            generation.DrawingInstanceId != plan.DrawingInstanceId ||
            generation.ActivationEpoch != plan.ActivationEpoch || generation.DocumentRevision != plan.DocumentRevision)
            throw new InvalidDataException("生成授权与冻结计划不一致。");
        // The digest mismatch is thrown as InvalidDataException. That type is not among the
        // filtered exception types, so it passes through the catch unchanged. Only failures raised
        // inside Compute are rewrapped.
        try { if (plan.PlanSha256 != RecognizedSourcePlanFingerprint.Compute(plan)) throw new InvalidDataException("冻结计划摘要不一致。"); }
        catch (Exception ex) when (ex is ArgumentException or NullReferenceException or OverflowException) { throw new InvalidDataException("冻结计划字段不完整。", ex); }
    }

    /// <summary>
    /// The receipt must echo the generation's id and digest, its plan id and digest, the drawing
    /// identity, the drawing instance and the activation epoch. Its own digest is then recomputed
    /// and compared.
    /// </summary>
    public static void RequireReceipt(RecognizedSourceGenerationDto generation, RecognizedSourceReceiptDto receipt)
    {
        RequireGeneration(generation);
        if (receipt is null || receipt.GenerationId != generation.Id || receipt.GenerationSha256 != generation.GenerationSha256 ||
            receipt.PlanId != generation.PlanId || receipt.PlanSha256 != generation.PlanSha256 ||
            receipt.DrawingIdentity != generation.DrawingIdentity || receipt.DrawingInstanceId != generation.DrawingInstanceId ||
            receipt.ActivationEpoch != generation.ActivationEpoch)
            throw new InvalidDataException("原回执与生成授权不一致。");
        // As with the plan check, only exceptions raised by the fingerprint computation are
        // rewrapped; the mismatch exception leaves the method as thrown.
        try { if (receipt.ReceiptSha256 != RecognizedSourceGenerationFingerprint.Receipt(receipt)) throw new InvalidDataException("原回执摘要不一致。"); }
        catch (Exception ex) when (ex is ArgumentException or NullReferenceException or OverflowException) { throw new InvalidDataException("原回执字段不完整。", ex); }
    }

    /// <summary>
    /// The rules include a fixed origin string, ten identifiers that must not be null or
    /// whitespace, a non-negative epoch and revision, and a validity window that is positive and at
    /// most two minutes long. For example, authorization at time T with expiry at T plus 120
    /// seconds passes, while expiry at T plus 121 seconds, or expiry equal to T, fails.
    /// </summary>
    private static void RequireGeneration(RecognizedSourceGenerationDto generation)
    {
        if (generation is null ||
            generation.EvidenceOrigin != "host_generation_authorization" ||
            new[] { generation.Id, generation.DocumentId, generation.OperationId, generation.ClientInstanceId, generation.PlanId, generation.PreviewId, generation.AdoptionId, generation.DisplaySessionId, generation.DrawingIdentity, generation.DrawingInstanceId }.Any(string.IsNullOrWhiteSpace) ||
            generation.ActivationEpoch < 0 || generation.DocumentRevision < 0 || generation.ExpiresAt <= generation.AuthorizedAt ||
            generation.ExpiresAt - generation.AuthorizedAt > TimeSpan.FromMinutes(2))
            throw new InvalidDataException("生成授权字段不完整。");
        // The digest is recomputed only after the field checks pass. Fields the fingerprint needs
        // are therefore already confirmed present, and any remaining fault inside Compute is
        // reported as an incomplete field.
        try { if (generation.GenerationSha256 != RecognizedSourceGenerationFingerprint.Compute(generation)) throw new InvalidDataException("生成授权摘要不一致。"); }
        catch (Exception ex) when (ex is ArgumentException or NullReferenceException or OverflowException) { throw new InvalidDataException("生成授权字段不完整。", ex); }
    }
}

/// <summary>
/// Carries the preview, adoption digest and display session that a generation request refers to.
/// CurrentMeasurement starts as an empty probe object rather than null.
/// </summary>
public sealed class PrepareRecognizedSourceGenerationRequestDto
{
    public string PreviewId { get; set; } = string.Empty;
    public string AdoptionSha256 { get; set; } = string.Empty;
    public string DisplaySessionId { get; set; } = string.Empty;
    public RecognizedSourceNativeProbeDto CurrentMeasurement { get; set; } = new();
}
/// <summary>
/// Both identifiers are nullable. The type itself does not require either one, or restrict the
/// request to only one of them.
/// </summary>
public sealed class GetRecognizedSourceGenerationRequestDto { public string? GenerationId { get; set; } public string? OperationId { get; set; } }
