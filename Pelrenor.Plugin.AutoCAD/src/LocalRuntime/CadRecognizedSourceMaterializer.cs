/*
 * Writes recognized source text rows into model space as DBText or MText within one transaction
 * and records proof of that write in the drawing. Execute checks the session lease and locks the
 * document, then ExecuteDatabase validates the authorization, returns an earlier committed receipt
 * for the same generation id, probes the layout, creates each entity on the target layer, checks
 * its extents against the probe, recaptures the source region, and attaches per-entity markers and
 * an operation record before commit. Audit reads markers and record back to report what is
 * present. Both kinds of record are JSON split into binary chunks of Xrecords, and
 * TargetFingerprint is the hash shared with the handoff checks.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class CadRecognizedSourceMaterializer
{
    /// <summary>
    /// Key of the per-entity marker inside each generated entity's extension dictionary.
    /// </summary>
    internal const string TargetMarker = "PELRENOR_RECOGNIZED_SOURCE_META";
    /// <summary>
    /// Key, in the named objects dictionary, of the dictionary that holds one operation record per
    /// generation id.
    /// </summary>
    internal const string OperationDictionary = "PELRENOR_RECOGNITION_OPS";
    /// <summary>
    /// Budget for an operation record; per-entity markers use 16 KiB instead.
    /// </summary>
    private const int MaxRecordBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Disallow makes an unknown JSON property fail deserialization, so a record with extra fields
    /// is rejected rather than read partially.
    /// </summary>
    private static readonly JsonSerializerOptions MarkerJson = new(LocalJson.Options) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// All checks, including the drawing instance and activation epoch against the generation, run
    /// before the document lock is taken.
    /// </summary>
    public static RecognizedSourceReceiptDto Execute(Autodesk.AutoCAD.ApplicationServices.Document document, CadDocumentOperationLease lease, RecognizedSourcePlanDto plan, RecognizedSourceGenerationDto generation, CadRecognitionCaptureDto capture, Func<bool> hasAdoptedDisplay, CancellationToken token)
    { if (!CadDocumentControllerRegistry.IsCurrent(lease, document, CadDrawingIdentity.ComputePathHash(document.Name)) || lease.DrawingInstanceId != generation.DrawingInstanceId || lease.ActivationEpoch != generation.ActivationEpoch || !hasAdoptedDisplay()) throw new InvalidOperationException("当前采用会话或 CAD 文档已失效。");
      using var documentLock = document.LockDocument();
        // The lock is held until ExecuteDatabase returns; the delegate re-checks the lease and
        // display right before commit, but not instance or epoch.
        return ExecuteDatabase(document.Database, plan, generation, capture, token, () => CadDocumentControllerRegistry.IsCurrent(lease, document, CadDrawingIdentity.ComputePathHash(document.Name)) && hasAdoptedDisplay()); }
    /// <summary>
    /// fault is invoked with "after_target" after each row and "before_commit" once, letting a
    /// caller inject a failure at those points.
    /// </summary>
    internal static RecognizedSourceReceiptDto ExecuteDatabase(Database database, RecognizedSourcePlanDto plan, RecognizedSourceGenerationDto generation, CadRecognitionCaptureDto capture, CancellationToken token, Func<bool> stillAuthorized, Action<string>? fault = null)
    { ValidateAuthorization(plan, generation, capture);
      // Repeating a generation id with the same hash returns the stored receipt without writing; a
      // different hash throws.
      var existing = ReadOperation(database, generation.Id); if (existing is not null) { if (existing.Generation.GenerationSha256 != generation.GenerationSha256) throw new InvalidDataException("已有操作 marker 与授权冲突。"); return existing.Receipt; }
      if (!database.UndoRecording) throw new InvalidOperationException("当前图纸未启用 Undo 记录，拒绝永久生成。");
      var before = CadRecognizedSourceNative.Probe(database, plan, capture, token);
      // The total after generation may not exceed 20,000 model entities: 19,998 existing plus 3
      // rows is rejected. The probe's geometry hash must also equal what was adopted.
      if (before.EntityCountBefore + plan.Rows.Count > 20_000 || before.Rows.Any(x => x.Collisions.Any(c => c.Blocking)) || RecognizedSourcePreviewFingerprint.Geometry(before) != generation.GeometrySha256) throw new InvalidOperationException("生成前原生测量与已采用预览不同或有阻挡。");
      var receipt = new RecognizedSourceReceiptDto { GenerationId = generation.Id, GenerationSha256 = generation.GenerationSha256, PlanId = plan.Id, PlanSha256 = plan.PlanSha256, DrawingIdentity = plan.DrawingIdentity, DrawingInstanceId = plan.DrawingInstanceId, ActivationEpoch = plan.ActivationEpoch, SourceFingerprintBefore = capture.SourceFingerprint, EntityCountBefore = before.EntityCountBefore };
      // Set only after Commit returns, so the catch filter ignores failures that happen once the
      // transaction is committed.
      var committed = false;
        try { using var t = database.TransactionManager.StartTransaction();
          var block = (BlockTable)t.GetObject(database.BlockTableId, OpenMode.ForRead);
          var ms = (BlockTableRecord)t.GetObject(block[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
          // A missing layer is created here inside the same transaction, so a rollback also
          // removes it.
          var targetLayer = ResolveLayer(database, t, plan.TargetLayer); var style = database.GetObjectId(false, new Handle(Convert.ToInt64(plan.Style.Handle, 16)), 0);
          var created = new List<Entity>();
          for (var rowIndex = 0; rowIndex < plan.Rows.Count; rowIndex++) { token.ThrowIfCancellationRequested(); var row = plan.Rows[rowIndex]; 
            // ColorIndex 256 is ByLayer, so the new text takes its color from the target layer.
            var entity = CadRecognizedSourceNative.CreateEntity(database, row, style); entity.LayerId = targetLayer; entity.ColorIndex = 256; entity.Visible = true; ms.AppendEntity(entity); t.AddNewlyCreatedDBObject(entity, true);
            // Alignment is adjusted after the entity is in the database so the extents read next
            // reflect its final placement.
            if (entity is DBText text) text.AdjustAlignment(database);
            // Bounds must equal the probe's bounds for the same row exactly, with no tolerance.
            var produced = Bounds(entity.GeometricExtents); if (!SameBounds(produced, before.Rows[rowIndex].Bounds)) throw new InvalidDataException("提交对象边界与完整预览不一致。");
            // The fingerprint does not cover the extension dictionary, so attaching the marker
            // later leaves it unchanged.
            receipt.Targets.Add(new() { LineId = row.LineId, Handle = entity.Handle.ToString(), ObjectType = row.ObjectType, TextSha256 = row.TextSha256, TargetFingerprint = TargetFingerprint(entity, t), Bounds = produced }); created.Add(entity);
            fault?.Invoke("after_target"); }
          // The new handles are excluded from the recapture, so the fingerprint compares only the
          // pre-existing source strokes.
          var after = ReadSource(database, plan, capture.Window, capture.ToolSha256, receipt.Targets.Select(x => x.Handle).ToArray());
          receipt.SourceFingerprintAfter = after.SourceFingerprint; receipt.EntityCountAfter = ms.Cast<ObjectId>().Count(x => x.IsValid && !x.IsErased); if (receipt.SourceFingerprintAfter != receipt.SourceFingerprintBefore || receipt.EntityCountAfter != receipt.EntityCountBefore + plan.Rows.Count) throw new InvalidDataException("原字划或整区对象数不符合提交不变量。");
          // The receipt hash is computed before markers are attached because each marker embeds
          // it.
          receipt.Outcome = "committed"; receipt.CompletedAt = DateTimeOffset.UtcNow; receipt.ReceiptSha256 = RecognizedSourceGenerationFingerprint.Receipt(receipt);
          // created and receipt.Targets were filled together, so the same index pairs an entity
          // with its receipt target.
          for (var index = 0; index < created.Count; index++) AttachTarget(created[index], generation, receipt, receipt.Targets[index], t);
          WriteOperation(database, new() { Plan = plan, Generation = generation, Receipt = receipt, SourceWindow = capture.Window, SourceToolSha256 = capture.ToolSha256 }, t); fault?.Invoke("before_commit"); token.ThrowIfCancellationRequested();
          // Expiry and authorization are checked last so time spent probing and creating counts
          // against the window.
          if (DateTimeOffset.UtcNow >= generation.ExpiresAt || !stillAuthorized()) throw new InvalidOperationException("生成授权在提交前失效。");
          // When an exception escapes before commit, the transaction is disposed as the try block
          // is left, and the catch recaptures the region and recounts; if the drawing matches its
          // prior state it returns a canceled or failed receipt with no targets, otherwise it
          // rethrows.
          t.Commit(); committed = true; }
        catch (Exception ex) when (!committed) { var after = ReadSource(database, plan, capture.Window, capture.ToolSha256, Array.Empty<string>()); var afterCount = CountModel(database); if (after.SourceFingerprint != receipt.SourceFingerprintBefore || afterCount != receipt.EntityCountBefore) throw; receipt.Targets.Clear(); receipt.SourceFingerprintAfter = after.SourceFingerprint; receipt.EntityCountAfter = afterCount; receipt.Outcome = ex is OperationCanceledException ? "canceled" : "failed"; receipt.ErrorCode = ex is OperationCanceledException ? "cad.canceled" : "cad.commit_failed"; receipt.CompletedAt = DateTimeOffset.UtcNow; receipt.ReceiptSha256 = RecognizedSourceGenerationFingerprint.Receipt(receipt); }
        // The returned receipt is either the committed one or the rolled-back failed or canceled
        // one.
        return receipt; }
    /// <summary>
    /// Reports what the drawing currently holds for a generation without changing it: each planned
    /// or marked target's fingerprint and marker hashes, whether the source region is unchanged,
    /// and the operation record state.
    /// </summary>
    public static AuditRecognizedSourceTargetsRequestDto Audit(Database db, RecognizedSourcePlanDto plan, GetRecognizedSourceGenerationResultDto stored, CadDocumentOperationLease lease, CadRecognitionCaptureDto original)
    { RecognizedSourceGenerationBinding.RequireResult(stored); RecognizedSourceGenerationBinding.RequirePlan(stored.Generation, plan);
      if (original.RegionId != plan.RegionId || original.DrawingIdentity != plan.DrawingIdentity || original.SourceFingerprint != plan.SourceFingerprint) throw new InvalidDataException("核对原始采集与冻结计划不一致。");
      // State is "missing" with no record, "present" when the hashes match, and "invalid" on a
      // mismatch or a read error, in which case the record is ignored.
      var generation = stored.Generation; var operationState = "missing"; CadRecognizedSourceOperationRecord? operation = null; try { operation = ReadOperation(db, generation.Id); if (operation is not null) operationState = operation.Generation.GenerationSha256 == generation.GenerationSha256 ? "present" : "invalid"; if (operationState == "invalid") operation = null; } catch (Exception ex) when (ex is InvalidDataException or JsonException or Autodesk.AutoCAD.Runtime.Exception) { operationState = "invalid"; }
      // The host's receipt wins; the DWG record's receipt is the fallback, and with neither there
      // are no planned targets.
      var receipt = stored.Receipt ?? operation?.Receipt; var planned = receipt?.Targets ?? [];
      var observed = new Dictionary<string, RecognizedSourceObservedTargetDto>(StringComparer.Ordinal);
      using var t = db.TransactionManager.StartTransaction(); var block = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead); var ms = (BlockTableRecord)t.GetObject(block[BlockTableRecord.ModelSpace], OpenMode.ForRead); if (!db.TileMode || db.CurrentSpaceId != ms.ObjectId) throw new NotSupportedException("核对请在当前模型空间操作。");
      var entities = ms.Cast<ObjectId>().Where(x => x.IsValid && !x.IsErased).ToList(); if (entities.Count > 20_000) throw new NotSupportedException("当前模型超过核对上限。");
      // Planned handles are added even when their entity is no longer owned by model space, so
      // moved targets are still reported; lookups that throw are skipped.
      foreach (var target in planned) { try { var id = db.GetObjectId(false, new Handle(Convert.ToInt64(target.Handle, 16)), 0); if (!id.IsNull && !id.IsErased && !entities.Contains(id)) entities.Add(id); } catch (Autodesk.AutoCAD.Runtime.Exception) { } }
      foreach (var id in entities) { var entity = (Entity)t.GetObject(id, OpenMode.ForRead); var handle = entity.Handle.ToString(); var fact = planned.SingleOrDefault(x => x.Handle == handle); CadRecognizedSourceTargetMarker? marker = null;
        // An unreadable marker on a planned target makes the state invalid; on other entities it
        // is ignored.
        try { marker = ReadTarget(entity, t); } catch (Exception ex) when (ex is InvalidDataException or JsonException or Autodesk.AutoCAD.Runtime.Exception) { if (fact is not null) operationState = "invalid"; }
        // Entities that are neither planned nor marked with this generation id are skipped; a
        // marker found on an unplanned entity whose line has no plan row makes the state invalid.
        if (fact is null && marker?.GenerationId != generation.Id) continue; var line = fact?.LineId ?? marker!.LineId; var row = plan.Rows.SingleOrDefault(x => x.LineId == line); if (row is null) { operationState = "invalid"; continue; }
        // If the fingerprint cannot be computed, a substitute is derived from type name and handle
        // so the entry still appears, with a value that differs from any real fingerprint.
        var lineTarget = planned.SingleOrDefault(x => x.LineId == line); var bound = marker is not null && marker.IsBoundTo(generation, row, lineTarget!); if (!bound) operationState = "invalid"; string fingerprint; try { fingerprint = TargetFingerprint(entity, t); } catch (Exception ex) when (ex is InvalidDataException or Autodesk.AutoCAD.Runtime.Exception) { fingerprint = CadDrawingIdentity.ComputeTextFingerprint("unreadable-target:" + entity.GetType().Name + ":" + handle); }
        observed.Add(handle, new() { LineId = line, Handle = handle, TargetFingerprint = fingerprint, MarkerGenerationSha256 = bound ? marker!.GenerationSha256 : null, MarkerReceiptSha256 = bound ? marker!.ReceiptSha256 : null }); }
      // Planned handles are excluded so generated text does not alter the source comparison.
      var source = ReadSource(db, plan, original.Window, original.ToolSha256, planned.Select(x => x.Handle).ToArray());
      // Sorting by handle with ordinal comparison makes the output order independent of model
      // space iteration.
      return new() { GenerationId = generation.Id, DrawingIdentity = plan.DrawingIdentity, DrawingInstanceId = lease.DrawingInstanceId, ActivationEpoch = lease.ActivationEpoch, ObservedAt = DateTimeOffset.UtcNow, SourceUnchanged = source.SourceFingerprint == plan.SourceFingerprint, OperationMarkerState = operationState, Targets = observed.Values.OrderBy(x => x.Handle, StringComparer.Ordinal).ToList() };
    }
    /// <summary>
    /// Authorization must come from the host, carry matching self-hashes and ids, and fall in a
    /// time window: authorized no more than 5 seconds ahead of the local clock, expiring at most 2
    /// minutes after authorization, and not yet expired.
    /// </summary>
    private static void ValidateAuthorization(RecognizedSourcePlanDto p, RecognizedSourceGenerationDto g, CadRecognitionCaptureDto c)
    { if (g.EvidenceOrigin != "host_generation_authorization" || g.GenerationSha256 != RecognizedSourceGenerationFingerprint.Compute(g) || p.PlanSha256 != RecognizedSourcePlanFingerprint.Compute(p) || g.PlanId != p.Id || g.PlanSha256 != p.PlanSha256 || g.DocumentId != p.DocumentId || g.DrawingIdentity != c.DrawingIdentity || g.DrawingInstanceId != c.DrawingInstanceId || g.ActivationEpoch != c.ActivationEpoch || g.DocumentRevision != p.DocumentRevision || g.AuthorizedAt > DateTimeOffset.UtcNow.AddSeconds(5) || DateTimeOffset.UtcNow >= g.ExpiresAt || g.ExpiresAt > g.AuthorizedAt.AddMinutes(2) || p.TargetLayer != "PELRENOR_RECOGNIZED_SOURCE") throw new InvalidDataException("当前原文生成授权无效或过期。"); }
    /// <summary>
    /// An existing layer must be on, thawed, unlocked and not externally dependent; a missing one
    /// is created with default properties after upgrading the table to write.
    /// </summary>
    private static ObjectId ResolveLayer(Database database, Transaction t, string name)
    { var table = (LayerTable)t.GetObject(database.LayerTableId, OpenMode.ForRead); if (table.Has(name)) { var existing = (LayerTableRecord)t.GetObject(table[name], OpenMode.ForRead); if (existing.IsLocked || existing.IsOff || existing.IsFrozen || existing.IsDependent) throw new InvalidOperationException("目标图层不可用；请自行核对图层状态。"); return existing.ObjectId; } table.UpgradeOpen(); var layer = new LayerTableRecord { Name = name }; var id = table.Add(layer); t.AddNewlyCreatedDBObject(layer, true); return id; }
    /// <summary>
    /// Recaptures the plan's region excluding the given handles and copies in the original tool
    /// hash, so the fingerprint differs only when the drawing content does.
    /// </summary>
    public static CadRecognitionCaptureDto ReadSource(Database db, RecognizedSourcePlanDto p, CadBounds3Dto window, string originalToolSha256, IReadOnlyCollection<string> targets) { 
        var c = new CadRecognitionCaptureExtractor().Capture(db, p.DrawingIdentity, p.DrawingInstanceId, p.ActivationEpoch, p.RegionId, window, CancellationToken.None, targets); 
        c.ToolSha256 = originalToolSha256; 
        c.SourceFingerprint = CadRecognitionCaptureValidation.SourceFingerprint(c); 
        return c; }
    /// <summary>
    /// Uses its own transaction so it can count after the generation transaction has been disposed.
    /// </summary>
    internal static int CountModel(Database db) { using var t = db.TransactionManager.StartTransaction(); var block = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead); var ms = (BlockTableRecord)t.GetObject(block[BlockTableRecord.ModelSpace], OpenMode.ForRead); return ms.Cast<ObjectId>().Count(x => x.IsValid && !x.IsErased); }
    internal static CadBounds3Dto Bounds(Extents3d b) => new() { Min = new() { X = b.MinPoint.X, Y = b.MinPoint.Y, Z = b.MinPoint.Z }, Max = new() { X = b.MaxPoint.X, Y = b.MaxPoint.Y, Z = b.MaxPoint.Z } };
    /// <summary>
    /// Exact double comparison; any floating difference between probe and result counts as a
    /// mismatch.
    /// </summary>
    private static bool SameBounds(CadBounds3Dto a, CadBounds3Dto b) => a.Min.X == b.Min.X && a.Min.Y == b.Min.Y && a.Min.Z == b.Min.Z && a.Max.X == b.Max.X && a.Max.Y == b.Max.Y && a.Max.Z == b.Max.Z;
    /// <summary>
    /// Hashes a versioned prefix, common entity properties, the layer's state, the text-specific
    /// properties, the text style and the geometric extents; BinaryWriter length-prefixes strings,
    /// so adjacent fields cannot run together. The result is 64 lowercase hex characters.
    /// </summary>
    internal static string TargetFingerprint(Entity e, Transaction t) { using var ms = new MemoryStream(); using var w = new BinaryWriter(ms, Encoding.UTF8, true); w.Write("pelrenor-recognized-source-target-facts.v1"); w.Write(e.GetType().Name); w.Write(e.OwnerId.Handle.ToString()); w.Write(e.Layer); Color(w, e.Color); w.Write(e.Visible); w.Write(e.Linetype); w.Write(e.LinetypeScale); w.Write((int)e.LineWeight);
      var layer = (LayerTableRecord)t.GetObject(e.LayerId, OpenMode.ForRead); w.Write(layer.IsOff); w.Write(layer.IsFrozen); w.Write(layer.IsLocked); Color(w, layer.Color); w.Write(layer.LinetypeObjectId.Handle.ToString()); w.Write((int)layer.LineWeight);
      ObjectId style;
      if (e is DBText text) { style = text.TextStyleId; w.Write(text.TextString); w.Write(text.Height); w.Write(text.WidthFactor); w.Write(text.Rotation); w.Write(text.Oblique); Point(w, text.Position); Point(w, text.AlignmentPoint); Point(w, new(text.Normal.X, text.Normal.Y, text.Normal.Z)); w.Write((int)text.HorizontalMode); w.Write((int)text.VerticalMode); w.Write(text.IsMirroredInX); w.Write(text.IsMirroredInY); w.Write(text.Thickness); }
      else if (e is MText m) { style = m.TextStyleId; w.Write(m.Contents); w.Write(m.TextHeight); w.Write(m.Width); w.Write(m.Rotation); Point(w, m.Location); Point(w, new(m.Normal.X, m.Normal.Y, m.Normal.Z)); w.Write((int)m.Attachment); w.Write(m.LineSpacingFactor); w.Write((int)m.LineSpacingStyle); } else throw new InvalidDataException("原文目标类型已改变。");
      var s = (TextStyleTableRecord)t.GetObject(style, OpenMode.ForRead); w.Write(s.ObjectId.Handle.ToString()); w.Write(s.Name); w.Write(s.FileName); w.Write(s.BigFontFileName); w.Write(s.XScale); w.Write(s.ObliquingAngle); w.Write(s.IsVertical); w.Write(s.FlagBits); w.Write(JsonSerializer.Serialize(s.Font)); var ext = e.GeometricExtents; Point(w, ext.MinPoint); Point(w, ext.MaxPoint); w.Flush(); using var sha = SHA256.Create(); return Convert.ToHexString(sha.ComputeHash(ms.ToArray())).ToLowerInvariant(); }
    /// <summary>
    /// -0.0 equals 0, so it is written as positive zero and a sign flip on zero never changes the
    /// hash.
    /// </summary>
    private static void Point(BinaryWriter w, Autodesk.AutoCAD.Geometry.Point3d p) { w.Write(p.X == 0 ? 0 : p.X); w.Write(p.Y == 0 ? 0 : p.Y); w.Write(p.Z == 0 ? 0 : p.Z); }
    private static void Color(BinaryWriter w, Autodesk.AutoCAD.Colors.Color color) { w.Write((int)color.ColorMethod); w.Write(color.ColorIndex); w.Write(color.Red); w.Write(color.Green); w.Write(color.Blue); }
    /// <summary>
    /// Creates the extension dictionary if absent; WriteRecord refuses to replace an existing
    /// marker.
    /// </summary>
    private static void AttachTarget(Entity target, RecognizedSourceGenerationDto g, RecognizedSourceReceiptDto r, RecognizedSourceTargetDto fact, Transaction t) { if (target.ExtensionDictionary.IsNull) target.CreateExtensionDictionary(); WriteRecord((DBDictionary)t.GetObject(target.ExtensionDictionary, OpenMode.ForWrite), TargetMarker, new CadRecognizedSourceTargetMarker { GenerationId = g.Id, GenerationSha256 = g.GenerationSha256, ReceiptSha256 = r.ReceiptSha256, LineId = fact.LineId, TextSha256 = fact.TextSha256, TargetFingerprint = fact.TargetFingerprint }, t, 16 * 1024); }
    /// <summary>
    /// Returns null when there is no dictionary or no marker key; a marker with another schema
    /// throws instead.
    /// </summary>
    internal static CadRecognizedSourceTargetMarker? ReadTarget(Entity target, Transaction t) { if (target.ExtensionDictionary.IsNull) return null; var m = ReadRecord<CadRecognizedSourceTargetMarker>((DBDictionary)t.GetObject(target.ExtensionDictionary, OpenMode.ForRead), TargetMarker, t, 16 * 1024); if (m is not null && m.Schema != "pelrenor-recognized-source.v1") throw new InvalidDataException("未知原文 marker。"); return m; }
    /// <summary>
    /// The container dictionary is created on first use, and each record is keyed by its generation
    /// id.
    /// </summary>
    private static void WriteOperation(Database db, CadRecognizedSourceOperationRecord value, Transaction t) { var named = (DBDictionary)t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite); DBDictionary dict; if (named.Contains(OperationDictionary)) dict = (DBDictionary)t.GetObject(named.GetAt(OperationDictionary), OpenMode.ForWrite); else { dict = new DBDictionary(); named.SetAt(OperationDictionary, dict); t.AddNewlyCreatedDBObject(dict, true); } WriteRecord(dict, value.Generation.Id, value, t, MaxRecordBytes); }
    /// <summary>
    /// Opens its own transaction and accepts only committed records whose plan, receipt order and
    /// counts agree, so Execute and Resolve may treat a returned record as a completed generation.
    /// </summary>
    internal static CadRecognizedSourceOperationRecord? ReadOperation(Database db, string generationId) { using var t = db.TransactionManager.StartTransaction(); var named = (DBDictionary)t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead); if (!named.Contains(OperationDictionary)) return null; var dict = t.GetObject(named.GetAt(OperationDictionary), OpenMode.ForRead) as DBDictionary ?? throw new InvalidDataException("原文操作索引类型无效。"); var record = ReadRecord<CadRecognizedSourceOperationRecord>(dict, generationId, t, MaxRecordBytes); if (record is null) return null; RecognizedSourceGenerationBinding.RequirePlan(record.Generation, record.Plan); RecognizedSourceGenerationBinding.RequireReceipt(record.Generation, record.Receipt); if (record.Schema != "pelrenor-recognized-source-operation.v1" || record.Generation.Id != generationId || record.Receipt.Outcome != "committed" || record.Receipt.SourceFingerprintBefore != record.Plan.SourceFingerprint || record.Receipt.SourceFingerprintAfter != record.Plan.SourceFingerprint || !record.Receipt.Targets.Select(x => x.LineId).SequenceEqual(record.Plan.Rows.Select(x => x.LineId)) || record.Receipt.Targets.Select(x => x.Handle).Distinct(StringComparer.Ordinal).Count() != record.Receipt.Targets.Count || record.Receipt.EntityCountAfter != record.Receipt.EntityCountBefore + record.Plan.Rows.Count) throw new InvalidDataException("原文操作索引身份或摘要无效。"); return record; }
    /// <summary>
    /// Data is split into chunks of at most 127 bytes under group code 310: 300 bytes become chunks
    /// of 127, 127 and 46.
    /// </summary>
    private static void WriteRecord<T>(DBDictionary dict, string key, T value, Transaction t, int budget) { if (dict.Contains(key)) throw new InvalidDataException("独立原文 marker 已存在，拒绝覆盖。"); var bytes = JsonSerializer.SerializeToUtf8Bytes(value, MarkerJson); if (bytes.Length > budget) throw new InvalidDataException("原文 marker 超出额度。"); var values = new List<Autodesk.AutoCAD.DatabaseServices.TypedValue>(); for (var i = 0; i < bytes.Length; i += 127) { var part = new byte[Math.Min(127, bytes.Length - i)]; Array.Copy(bytes, i, part, 0, part.Length); values.Add(new(310, part)); } using var data = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(values.ToArray()); var x = new Xrecord { Data = data }; dict.SetAt(key, x); t.AddNewlyCreatedDBObject(x, true); }
    /// <summary>
    /// Any non-310 entry, an empty or over-long chunk, or a total above the budget rejects the
    /// whole record before deserializing.
    /// </summary>
    private static T? ReadRecord<T>(DBDictionary dict, string key, Transaction t, int budget) where T : class { if (!dict.Contains(key)) return null; var x = t.GetObject(dict.GetAt(key), OpenMode.ForRead) as Xrecord ?? throw new InvalidDataException("原文 marker 类型无效。"); using var ms = new MemoryStream(); byte[]? part = null; foreach (var tv in x) { if (tv.TypeCode != 310 || (part = tv.Value as byte[]) is null || part.Length is < 1 or > 127 || ms.Length + part.Length > budget) throw new InvalidDataException("原文 marker 格式或长度无效。"); ms.Write(part, 0, part.Length); } return JsonSerializer.Deserialize<T>(ms.ToArray(), MarkerJson) ?? throw new InvalidDataException("原文 marker 内容缺失。"); }
}
