/*
 * Defines the shapes for building and reading a plan, the style and member data it carries, and a
 * native probe measurement with per-row bounds and collisions.
 * RecognizedSourcePlanFingerprint.Compute walks a plan in a fixed order through a private
 * length-prefixing Canonical builder and returns a lowercase hex SHA-256. The order is header
 * strings and revisions, drawing and owner fields, position mode and offset, a nested style
 * digest, then each row with its members. Style hashes the style separately, and Compute adds that
 * result to the plan text as one value, so a change to any hashed style field also changes the
 * plan digest.
 */
namespace Pelrenor.Contracts.Local;

#pragma warning disable format

/// <summary>
/// A loss-free, one-way projection of one confirmed OCR member.  It deliberately
/// omits every semantic, style, confidence, edit and user display field so the
/// CAD process needs the smallest useful subset of session-confirmed owners.
/// </summary>
public sealed class RecognizedSourceMemberAssignmentDto
{
  public string LineId { get; set; } = string.Empty;
  public string TextSha256 { get; set; } = string.Empty;
  public long ContentVersion { get; set; }
  public List<string> MemberIds { get; set; } = [];
  public DateTimeOffset ConfirmedAt { get; set; }
}

/// <summary>
/// Durable style observed by the user immediately before plan construction.
/// </summary>
public sealed class RecognizedSourceStyleDto
{
  public string Handle { get; set; } = string.Empty;
  public string Name { get; set; } = string.Empty;
  public string FontFile { get; set; } = string.Empty;
  public string BigFontFile { get; set; } = string.Empty;
  /// <summary>
  /// Starts at 1 rather than 0; Style hashes it through Number, so the default encodes as the bit
  /// pattern of 1.0.
  /// </summary>
  public double XScale { get; set; } = 1;
  public double ObliqueAngle { get; set; }
  public bool Vertical { get; set; }
  /// <summary>
  /// Hashed as raw text, so two JSON texts differing only in whitespace or key order give different
  /// style digests.
  /// </summary>
  public string FontDescriptorJson { get; set; } = string.Empty;
  /// <summary>
  /// Style leaves this property out, so it can hold a digest without feeding back into it.
  /// </summary>
  public string Fingerprint { get; set; } = string.Empty;
}

public sealed class BuildRecognizedSourcePlanRequestDto
{
  public long ExpectedReviewRevision { get; set; }
  public string CaptureArtifactId { get; set; } = string.Empty;
  public string RegionId { get; set; } = string.Empty;
  public string MappingId { get; set; } = string.Empty;
  public string DrawingInstanceId { get; set; } = string.Empty;
  /// <summary>
  /// Starts as "original", unlike the plan's own PositionMode, which starts empty.
  /// </summary>
  public string PositionMode { get; set; } = "original";
  public CadVector3Dto Offset { get; set; } = new();
  public RecognizedSourceStyleDto Style { get; set; } = new();
  public List<RecognizedSourceMemberAssignmentDto> Assignments { get; set; } = [];
  public long ActivationEpoch { get; set; }
  public DateTimeOffset CreatedAt { get; set; }
}

public sealed class GetRecognizedSourcePlanRequestDto
{
  public string? PlanId { get; set; }
  public string? OperationId { get; set; }
}

public sealed class RecognizedSourcePlanMemberDto
{
  public string Id { get; set; } = string.Empty;
  public string Handle { get; set; } = string.Empty;
  public string GeometrySha256 { get; set; } = string.Empty;
  public CadBounds3Dto Bounds { get; set; } = new();
}

public sealed class RecognizedSourcePlanRowDto
{
  public string LineId { get; set; } = string.Empty;
  public string Text { get; set; } = string.Empty;
  public string TextSha256 { get; set; } = string.Empty;
  public long ContentVersion { get; set; }
  public string ObjectType { get; set; } = string.Empty;
  public CadVector3Dto Position { get; set; } = new();
  public double Height { get; set; }
  public double Width { get; set; }
  public double AngleDegrees { get; set; }
  public List<RecognizedSourcePlanMemberDto> Members { get; set; } = [];
  public DateTimeOffset MembersConfirmedAt { get; set; }
}

public sealed class RecognizedSourcePlanDto
{
  public string Id { get; set; } = string.Empty;
  public string DocumentId { get; set; } = string.Empty;
  public string OperationId { get; set; } = string.Empty;
  public string CaptureArtifactId { get; set; } = string.Empty;
  public string CaptureSha256 { get; set; } = string.Empty;
  public string SourceFingerprint { get; set; } = string.Empty;
  public string RegionId { get; set; } = string.Empty;
  public string MappingId { get; set; } = string.Empty;
  public long DocumentRevision { get; set; }
  public long ReviewRevision { get; set; }
  public string ConfirmedSourceSha256 { get; set; } = string.Empty;
  public string DrawingIdentity { get; set; } = string.Empty;
  public string DrawingInstanceId { get; set; } = string.Empty;
  public long ActivationEpoch { get; set; }
  public string OwnerHandle { get; set; } = string.Empty;
  /// <summary>
  /// Compute hashes this as raw text, so a difference in case or spelling changes the plan digest.
  /// </summary>
  public string PositionMode { get; set; } = string.Empty;
  public CadVector3Dto Offset { get; set; } = new();
  /// <summary>
  /// Compute reads neither TargetLayer nor EvidenceOrigin, so changing either leaves the plan
  /// digest unchanged.
  /// </summary>
  public string TargetLayer { get; set; } = "PELRENOR_RECOGNIZED_SOURCE";
  public RecognizedSourceStyleDto Style { get; set; } = new();
  public DateTimeOffset CreatedAt { get; set; }
  /// <summary>Fixed evidence disclosure: this plan is host intent, not CAD proof.</summary>
  public string EvidenceOrigin { get; set; } = "host_generation_intent";
  public List<RecognizedSourcePlanRowDto> Rows { get; set; } = [];
  /// <summary>
  /// Compute leaves this out, so the digest can be kept here without altering a recomputation.
  /// </summary>
  public string PlanSha256 { get; set; } = string.Empty;
}

public sealed class ListRecognizedSourcePlansResultDto
{
  public List<RecognizedSourcePlanSummaryDto> Items { get; set; } = [];
}

public sealed class RecognizedSourcePlanSummaryDto
{
  public string Id { get; set; } = string.Empty;
  public string OperationId { get; set; } = string.Empty;
  public string RegionId { get; set; } = string.Empty;
  public string MappingId { get; set; } = string.Empty;
  public string PlanSha256 { get; set; } = string.Empty;
  public string PositionMode { get; set; } = string.Empty;
  public long DocumentRevision { get; set; }
  public long ReviewRevision { get; set; }
  public int RowCount { get; set; }
  public DateTimeOffset CreatedAt { get; set; }
}

public static class RecognizedSourcePlanFingerprint
{
  public static string Compute(RecognizedSourcePlanDto plan)
  {
    var canonical = new Canonical();
    canonical.Add("pelrenor-recognized-source-plan.v1");
    // These eight strings go in this order, each length-prefixed, before the two revisions.
    foreach (var text in new[] { plan.Id, plan.DocumentId, plan.OperationId, plan.CaptureArtifactId, plan.CaptureSha256, plan.SourceFingerprint, plan.RegionId, plan.MappingId })
      canonical.Add(text);
    canonical.Integer(plan.DocumentRevision); canonical.Integer(plan.ReviewRevision);
    canonical.Add(plan.ConfirmedSourceSha256);
    canonical.Add(plan.DrawingIdentity);
    canonical.Add(plan.DrawingInstanceId);
    canonical.Integer(plan.ActivationEpoch);
    canonical.Add(plan.OwnerHandle);
    canonical.Add(plan.PositionMode); canonical.Point(plan.Offset);
    // Nests the style digest rather than the style fields; Style returns 64 hex characters, so
    // this appends "64:" followed by that digest.
    canonical.Add(Style(plan.Style));
    // The row count and each row's member count are written before their items, so two rows of one
    // member each encode differently from one row of two members.
    canonical.Integer(plan.Rows.Count);
    foreach (var row in plan.Rows)
    {
      canonical.Add(row.LineId); canonical.Add(row.Text); canonical.Add(row.TextSha256);
      canonical.Integer(row.ContentVersion);
      canonical.Add(row.ObjectType); canonical.Point(row.Position);
      // Height, width and angle go through Number, so 0.0 and -0.0 hash alike, but any other bit
      // difference, however small, changes the digest.
      canonical.Number(row.Height); canonical.Number(row.Width); canonical.Number(row.AngleDegrees);
      canonical.Integer(row.Members.Count);
      foreach (var child in row.Members)
      {
        canonical.Add(child.Id); canonical.Add(child.Handle); canonical.Add(child.GeometrySha256);
        // Each member's Bounds must be non-null because Min and Max are read directly.
        canonical.Point(child.Bounds.Min); canonical.Point(child.Bounds.Max);
      }
      // Each row ends with its confirmation time, and CreatedAt comes after all rows, both as UTC
      // round-trip text.
      canonical.Time(row.MembersConfirmedAt);
    }
    canonical.Time(plan.CreatedAt);
    return canonical.Hash();
  }

  /// <summary>
  /// Public and independent of Compute, which embeds its result; it hashes every style property
  /// except Fingerprint under its own tag.
  /// </summary>
  public static string Style(RecognizedSourceStyleDto style)
  {
    var canonical = new Canonical();
    canonical.Add("pelrenor-recognized-source-style.v1");
    canonical.Add(style.Handle); canonical.Add(style.Name); canonical.Add(style.FontFile); canonical.Add(style.BigFontFile);
    canonical.Number(style.XScale); canonical.Number(style.ObliqueAngle);
    // Vertical becomes "4:true" or "5:false".
    canonical.Add(style.Vertical ? "true" : "false");
    canonical.Add(style.FontDescriptorJson);
    return canonical.Hash();
  }

  /// <summary>
  /// Same encoding as the generation builder: Add("abc") gives "3:abc", Number(1.0) gives
  /// "16:3ff0000000000000", and Hash returns 64 lowercase hex characters.
  /// </summary>
  private sealed class Canonical
  {
    private readonly System.Text.StringBuilder _value = new();
    public void Add(string text) => _value.Append(text.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(text);
    public void Integer(long number) => Add(number.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public void Number(double number) => Add((number == 0 ? 0L : BitConverter.DoubleToInt64Bits(number)).ToString("x16", System.Globalization.CultureInfo.InvariantCulture));
    public void Point(CadVector3Dto point) { Number(point.X); Number(point.Y); Number(point.Z); }
    /// <summary>
    /// Converts to UTC before formatting, so equal instants at different offsets produce the same
    /// text.
    /// </summary>
    public void Time(DateTimeOffset time) => Add(time.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
    public string Hash()
    {
      using var sha = System.Security.Cryptography.SHA256.Create();
      return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(_value.ToString()))).Replace("-", "").ToLowerInvariant();
    }
  }
}

public sealed class RecognizedSourceNativeProbeDto
{
  /// <summary>
  /// Fixed default literal; no digest in this file reads any probe property.
  /// </summary>
  public string Schema { get; set; } = "pelrenor-recognized-source-native-probe.v1";
  public string PlanId { get; set; } = string.Empty;
  public string PlanSha256 { get; set; } = string.Empty;
  public string DrawingInstanceId { get; set; } = string.Empty;
  public long ActivationEpoch { get; set; }
  public string SourceFingerprint { get; set; } = string.Empty;
  public string StyleFingerprint { get; set; } = string.Empty;
  public string ToolSha256 { get; set; } = string.Empty;
  public string ContextSha256 { get; set; } = string.Empty;
  public int EntityCountBefore { get; set; }
  public int EntityCountAfter { get; set; }
  public bool RollbackClean { get; set; }
  public DateTimeOffset MeasuredAt { get; set; }
  public List<RecognizedSourceNativeProbeRowDto> Rows { get; set; } = [];
}

public sealed class RecognizedSourceNativeProbeRowDto
{
  public string LineId { get; set; } = string.Empty;
  public CadBounds3Dto Bounds { get; set; } = new();
  public List<RecognizedSourceNativeCollisionDto> Collisions { get; set; } = [];
}

public sealed class RecognizedSourceNativeCollisionDto
{
  public string Handle { get; set; } = string.Empty;
  public string ObjectType { get; set; } = string.Empty;
  /// <summary>
  /// True unless set, so a collision built without setting it reports Blocking as true.
  /// </summary>
  public bool Blocking { get; set; } = true;
  public string Reason { get; set; } = string.Empty;
}
