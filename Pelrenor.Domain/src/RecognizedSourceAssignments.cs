/*
 * Builds a tamper-evident audit that compares CAD targets observed in a drawing against a
 * recognized-source plan, its generation and an optional receipt. Create rejects out-of-scope
 * input and checks each target's handle and hash formats. It then gives every plan row one status,
 * chosen from the targets that share its line id. The audit is first built with an empty digest
 * and then copied with the value ComputeHash derives from all other fields, so changing any field
 * means recomputing the digest.
 */
namespace Pelrenor.Domain;

public sealed record CadRecognizedSourceAudit(
 string Id,string DocumentId,string OperationId,string GenerationId,
 string DrawingIdentity,string DrawingInstanceId,long ActivationEpoch,
 DateTimeOffset ObservedAt,bool SourceUnchanged,string OperationMarkerState,
 IReadOnlyList<CadRecognizedSourceObservedTarget> ObservedTargets,
 IReadOnlyList<CadRecognizedSourceAuditRow> Rows,string AuditSha256)
{
 public static CadRecognizedSourceAudit Create(
   CadRecognizedSourcePlan plan,CadRecognizedSourceGeneration g,
   CadRecognizedSourceReceipt receipt,string id,string operationId,
   string drawingIdentity,string drawingInstanceId,long epoch,
   DateTimeOffset observedAt,bool sourceUnchanged,string markerState,
   IReadOnlyList<CadRecognizedSourceObservedTarget> targets,DateTimeOffset now)
 {
  CadRecognizedSourcePreview.IdValue(id);CadRecognizedSourcePreview.IdValue(operationId);CadRecognizedSourcePreview.IdValue(drawingInstanceId);
  // observedAt must fall between two minutes before now and five seconds after it. Handles must be
  // unique under ordinal comparison, and every target must name a line that exists in the plan.
  if(drawingIdentity!=plan.DrawingIdentity||epoch<0||observedAt<now.AddMinutes(-2)||observedAt>now.AddSeconds(5)||
    markerState is not("present" or "missing" or "invalid")||targets.Count>4000||
    targets.Select(x=>x.Handle).Distinct(StringComparer.Ordinal).Count()!=targets.Count||
    targets.Any(x=>!plan.Rows.Any(r=>r.LineId==x.LineId)))
   throw new ArgumentException("Audit scope is invalid.");
  foreach(var t in targets)
  {
   CadRecognizedSourceReceipt.Handle(t.Handle);CadRecognizedSourcePreview.Sha(t.TargetFingerprint);
   if(t.MarkerGenerationSha256 is not null)CadRecognizedSourcePreview.Sha(t.MarkerGenerationSha256);
   if(t.MarkerReceiptSha256 is not null)CadRecognizedSourcePreview.Sha(t.MarkerReceiptSha256);
  }
  var rows=new List<CadRecognizedSourceAuditRow>();
  foreach(var row in plan.Rows)
  {
   var matches=targets.Where(x=>x.LineId==row.LineId).OrderBy(x=>x.Handle,StringComparer.Ordinal).ToArray();
   var expected=receipt?.Targets.SingleOrDefault(x=>x.LineId==row.LineId);
   // The checks run in order and the first hit wins. For example, one match whose marker
   // generation equals g's, with a null receipt, gives target_present_receipt_missing before
   // handle or fingerprint are compared. With no receipt, expected is null, so a row with no
   // matches reads commit_unknown.
   var status=matches.Length>1?"duplicate_targets":matches.Length==0?
     (expected is null?"commit_unknown":"registered_target_missing"):
     matches[0].MarkerGenerationSha256!=g.GenerationSha256?"invalid_marker":
     (receipt is null?"target_present_receipt_missing":
     expected is null||matches[0].Handle!=expected.Handle||matches[0].MarkerReceiptSha256!=receipt.ReceiptSha256?"target_receipt_mismatch":
     matches[0].TargetFingerprint!=expected.TargetFingerprint?"target_changed":"target_and_receipt_match");
   rows.Add(new(row.LineId,status,matches.Select(x=>x.Handle).ToArray()));
  }
  var a=new CadRecognizedSourceAudit(id,plan.DocumentId,operationId,g.Id,drawingIdentity,drawingInstanceId,
   epoch,observedAt,sourceUnchanged,markerState,targets,rows,"");
  // AuditSha256 is not among ComputeHash's inputs, so the empty placeholder has no effect on the
  // digest.
  return a with{AuditSha256=ComputeHash(a)};
 }

 public static string ComputeHash(CadRecognizedSourceAudit a)
 {
  var h=new SourcePreviewCanonical();h.Add("pelrenor-recognized-source-audit.v1");
  foreach(string v in new[]{a.Id,a.DocumentId,a.OperationId,a.GenerationId,a.DrawingIdentity,a.DrawingInstanceId,
    a.SourceUnchanged.ToString(),a.OperationMarkerState}) h.Add(v);
  // Each list's count is hashed before its items, which fixes where one list ends and the next
  // begins in the hash input.
  h.Integer(a.ActivationEpoch);h.Time(a.ObservedAt);h.Integer(a.ObservedTargets.Count);
  // Sorting by handle makes the digest independent of the order targets were supplied in. Rows
  // stay in plan order, so reordering them changes the digest.
  foreach(var t in a.ObservedTargets.OrderBy(x=>x.Handle,StringComparer.Ordinal))
   foreach(string v in new[]{t.LineId,t.Handle,t.TargetFingerprint,t.MarkerGenerationSha256??"",t.MarkerReceiptSha256??""}) h.Add(v);
  h.Integer(a.Rows.Count);
  foreach(var r in a.Rows){h.Add(r.LineId);h.Add(r.Status);h.Integer(r.Handles.Count);
   foreach(string v in r.Handles)h.Add(v);}
  return h.Hash();
 }
}

public sealed record CadRecognizedSourceMember(string Id,string Handle,string GeometrySha256,CadBounds3 Bounds);
public sealed record CadRecognizedSourceAssignment(string LineId,long ContentVersion,string TextSha256,
 IReadOnlyList<string> MemberIds,DateTimeOffset ConfirmedAt);
