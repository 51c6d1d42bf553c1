/*
 * Defines requests to submit, fetch and adopt a preview, and the stored preview and adoption
 * records. A preview embeds a full RecognizedSourceNativeProbeDto measurement and may carry one
 * Adoption. The adopt request carries a second measurement as CurrentMeasurement, along with a
 * UserConfirmed flag. These types compute no digest; PreviewSha256, GeometrySha256 and
 * AdoptionSha256 are plain strings here.
 */
namespace Pelrenor.Contracts.Local;

public sealed class SubmitRecognizedSourcePreviewRequestDto
{
  public string PlanId { get; set; } = string.Empty;
  public string PlanSha256 { get; set; } = string.Empty;
  public RecognizedSourceNativeProbeDto Measurement { get; set; } = new();
  /// <summary>
  /// DisplaySessionId and DisplayedAt are nullable here, while the adopt request's DisplaySessionId
  /// starts as an empty string.
  /// </summary>
  public string? DisplaySessionId { get; set; }
  public DateTimeOffset? DisplayedAt { get; set; }
  /// <summary>
  /// Starts as "rollback_only", whereas the preview record's DisplayKind starts empty.
  /// </summary>
  public string DisplayKind { get; set; } = "rollback_only";
}

public sealed class GetRecognizedSourcePreviewRequestDto
{
  /// <summary>
  /// Both selectors are nullable, so a request may set either one.
  /// </summary>
  public string? PreviewId { get; set; }
  public string? OperationId { get; set; }
}

public sealed class AdoptRecognizedSourcePreviewRequestDto
{
  public string PreviewId { get; set; } = string.Empty;
  public string PreviewSha256 { get; set; } = string.Empty;
  public string DisplaySessionId { get; set; } = string.Empty;
  public RecognizedSourceNativeProbeDto CurrentMeasurement { get; set; } = new();
  public bool UserConfirmed { get; set; }
}

public sealed class RecognizedSourcePreviewDto
{
  public string Id { get; set; } = string.Empty;
  public string DocumentId { get; set; } = string.Empty;
  public string OperationId { get; set; } = string.Empty;
  public string ClientInstanceId { get; set; } = string.Empty;
  public string PlanId { get; set; } = string.Empty;
  public string PlanSha256 { get; set; } = string.Empty;
  public RecognizedSourceNativeProbeDto Measurement { get; set; } = new();
  public string GeometrySha256 { get; set; } = string.Empty;
  public string? DisplaySessionId { get; set; }
  public DateTimeOffset? DisplayedAt { get; set; }
  public string DisplayKind { get; set; } = string.Empty;
  public string PreviewSha256 { get; set; } = string.Empty;
  public long DocumentRevision { get; set; }
  public long ReviewRevision { get; set; }
  public DateTimeOffset CreatedAt { get; set; }
  public DateTimeOffset ExpiresAt { get; set; }
  /// <summary>
  /// Null until an adoption is attached; the adoption record repeats the preview and plan
  /// identifiers and digests as its own strings.
  /// </summary>
  public RecognizedSourceAdoptionDto? Adoption { get; set; }
  /// <summary>Fixed disclosure: this is native-probe evidence, not final CAD proof.</summary>
  public string EvidenceOrigin { get; set; } = "client_reported_native_preview";
}

public sealed class RecognizedSourceAdoptionDto
{
  public string Id { get; set; } = string.Empty;
  public string DocumentId { get; set; } = string.Empty;
  public string OperationId { get; set; } = string.Empty;
  public string ClientInstanceId { get; set; } = string.Empty;
  public string PreviewId { get; set; } = string.Empty;
  public string PreviewSha256 { get; set; } = string.Empty;
  public string DisplaySessionId { get; set; } = string.Empty;
  public string PlanId { get; set; } = string.Empty;
  public string PlanSha256 { get; set; } = string.Empty;
  public string GeometrySha256 { get; set; } = string.Empty;
  public DateTimeOffset ConfirmedAt { get; set; }
  public DateTimeOffset RemeasuredAt { get; set; }
  public string AdoptionSha256 { get; set; } = string.Empty;
  /// <summary>Fixed disclosure: adoption freezes user-attested preview bytes.</summary>
  public string EvidenceOrigin { get; set; } = "client_reported_user_confirmation";
}
#pragma warning restore format
