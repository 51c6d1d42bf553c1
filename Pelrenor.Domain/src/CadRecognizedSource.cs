/*
 * Records that authorize generation for a recognized source region, and a per-target record
 * carrying a handle, text hash, fingerprint and bounds. Create cross-checks a plan, preview,
 * adoption and fresh measurement, throws if any check fails, then builds the record with an empty
 * hash and returns a copy carrying its computed hash. ComputeHash feeds a version label, fourteen
 * strings, two integers and two times to a canonical builder, leaving GenerationSha256 out.
 */
using System;
using System.Linq;

namespace Pelrenor.Domain;

public sealed record CadRecognizedSourceTarget(string LineId,string Handle,string ObjectType,string TextSha256,string TargetFingerprint,CadBounds3 Bounds);
public sealed record CadRecognizedSourceGeneration(string Id,string DocumentId,string OperationId,string ClientInstanceId,string PlanId,string PlanSha256,string PreviewId,string PreviewSha256,string AdoptionId,string AdoptionSha256,string DisplaySessionId,string GeometrySha256,string DrawingIdentity,string DrawingInstanceId,long ActivationEpoch,long DocumentRevision,DateTimeOffset AuthorizedAt,DateTimeOffset ExpiresAt,string GenerationSha256)
{
 public static CadRecognizedSourceGeneration Create(CadRecognizedSourcePlan plan,CadRecognizedSourcePreview preview,CadRecognizedSourceAdoption adoption,string id,string operationId,string clientInstanceId,CadRecognizedSourceMeasurement current,DateTimeOffset now)
 {
  CadRecognizedSourcePreview.IdValue(id);CadRecognizedSourcePreview.IdValue(operationId);
  CadRecognizedSourcePreview.ValidateMeasurement(plan,current,now);
  // Adoption and preview hashes are recomputed, not trusted, so an edited record fails. Generation
  // also needs display kind "autocad_transient", now within [ConfirmedAt, preview ExpiresAt), no
  // blocking collision in any current row, and current geometry hashing to the previewed value.
  if(preview.DocumentId!=plan.DocumentId||preview.PlanId!=plan.Id||preview.PlanSha256!=plan.PlanSha256||adoption.DocumentId!=plan.DocumentId||adoption.AdoptionSha256!=CadRecognizedSourceAdoption.ComputeHash(adoption)||preview.PreviewSha256!=CadRecognizedSourcePreview.ComputeHash(preview)||adoption.PlanId!=plan.Id||adoption.PlanSha256!=plan.PlanSha256||adoption.PreviewId!=preview.Id||adoption.PreviewSha256!=preview.PreviewSha256||preview.DisplayKind!="autocad_transient"||preview.ClientInstanceId!=clientInstanceId||adoption.ClientInstanceId!=clientInstanceId||adoption.DisplaySessionId!=preview.DisplaySessionId||adoption.GeometrySha256!=preview.GeometrySha256||now<adoption.ConfirmedAt||now>=preview.ExpiresAt||current.Rows.Any(x=>x.Collisions.Any(c=>c.Blocking))||CadRecognizedSourcePreview.GeometryHash(current)!=preview.GeometrySha256)
   throw new ArgumentException("The whole-region adoption is no longer usable for generation.");
  // Authorization lasts two minutes but never past the preview expiry: now 10:00 with preview
  // expiring 10:01 gives 10:01, expiring 10:05 gives 10:02.
  var authorized=now.AddMinutes(2)<preview.ExpiresAt?now.AddMinutes(2):preview.ExpiresAt;
  // The hash slot starts empty; ComputeHash never reads it, so the returned hash matches a later
  // recomputation.
  var unsigned=new CadRecognizedSourceGeneration(id,plan.DocumentId,operationId,clientInstanceId,plan.Id,plan.PlanSha256,preview.Id,preview.PreviewSha256,adoption.Id,adoption.AdoptionSha256,adoption.DisplaySessionId,preview.GeometrySha256,plan.DrawingIdentity,plan.DrawingInstanceId,plan.ActivationEpoch,plan.DocumentRevision,now,authorized,"");
  return unsigned with{GenerationSha256=ComputeHash(unsigned)};
 }
 public static string ComputeHash(CadRecognizedSourceGeneration g)
 {
  // The label and field order fix the hash, so changing either changes every hash.
  var c=new SourcePreviewCanonical();c.Add("pelrenor-recognized-source-generation.v1");foreach(var v in new[]{g.Id,g.DocumentId,g.OperationId,g.ClientInstanceId,g.PlanId,g.PlanSha256,g.PreviewId,g.PreviewSha256,g.AdoptionId,g.AdoptionSha256,g.DisplaySessionId,g.GeometrySha256,g.DrawingIdentity,g.DrawingInstanceId})c.Add(v);c.Integer(g.ActivationEpoch);c.Integer(g.DocumentRevision);c.Time(g.AuthorizedAt);c.Time(g.ExpiresAt);return c.Hash();
 }
}
