/*
 * Checks that a recognized-source text entity still matches the operation recorded for it, and
 * shows a temporary on-screen preview of planned text rows. The proof reader checks, in turn, the
 * marker, the operation record, the drawing path hash, the plan row, the receipt target, a fresh
 * capture of the source region and each member's geometry. It returns null only when the entity
 * has no marker and throws InvalidDataException on any mismatch. The preview class builds entities
 * inside a transaction that is never committed, checks their extents against measured bounds, and
 * keeps colored clones registered as transients until it is disposed.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal sealed class CadRecognizedSourceOriginProof
{
    private CadRecognizedSourceOriginProof(string sha256, IReadOnlyCollection<string> members) =>
        (Sha256, MemberHandles) = (sha256, members);

    public string Sha256 { get; }
    public IReadOnlyCollection<string> MemberHandles { get; }

    /// <summary>
    /// Returning null is kept for unmarked entities, and every other inconsistency throws, so
    /// callers can tell an unmarked entity from one whose recorded state no longer holds.
    /// </summary>
    public static CadRecognizedSourceOriginProof? Read(Entity source, Transaction transaction)
    {
        var marker = CadRecognizedSourceMaterializer.ReadTarget(source, transaction);
        if (marker is null) return null;
        var operation = CadRecognizedSourceMaterializer.ReadOperation(source.Database, marker.GenerationId)
                        ?? throw new InvalidDataException("恢复原文缺少操作记录，无法证明原字划归属。");
        var plan = operation.Plan;
        // The drawing must have a rooted file path whose hash equals the plan's identity, so a
        // proof built in one saved drawing does not validate in a drawing at another path.
        if (!Path.IsPathRooted(source.Database.Filename)
            || CadDrawingIdentity.ComputePathHash(source.Database.Filename) != plan.DrawingIdentity)
            throw new InvalidDataException("恢复字划证明不属于当前图纸身份，请重新核对原文与源区域。");
        // SingleOrDefault also throws if two plan rows share the marker's LineId, so duplicates
        // are rejected too.
        var row = plan.Rows.SingleOrDefault(x => x.LineId == marker.LineId)
                  ?? throw new InvalidDataException("恢复原文行标记无效。");
        var target = operation.Receipt.Targets.SingleOrDefault(x => x.LineId == row.LineId);
        // When no target matches, target?.Handle is null, so the first comparison is true and the
        // method throws before target is dereferenced below.
        if (target?.Handle != source.Handle.ToString()
            || target.ObjectType != source.GetType().Name
            || source.OwnerId.Handle.ToString() != plan.OwnerHandle
            || !marker.IsBoundTo(operation.Generation, row, target)
            || marker.ReceiptSha256 != operation.Receipt.ReceiptSha256
            || CadRecognizedSourceMaterializer.TargetFingerprint(source, transaction) != target.TargetFingerprint)
            throw new InvalidDataException("恢复原文或归属标记已变化，请核对当前文字与字划。");
        // The source region is captured again from the live drawing, with the recorded window,
        // tool hash and all receipt target handles, so edits made after the operation change the
        // fingerprint.
        var capture = CadRecognizedSourceMaterializer.ReadSource(
            source.Database, plan, operation.SourceWindow, operation.SourceToolSha256,
            operation.Receipt.Targets.Select(x => x.Handle).ToArray());
        if (capture.SourceFingerprint != plan.SourceFingerprint
            || !CadRecognitionCaptureValidation.IsUsable(capture))
            throw new InvalidDataException("恢复原文的源区域已变化，不能豁免旧字划。");
        // ToDictionary throws if the capture holds a duplicate MemberId.
        var members = capture.Members.ToDictionary(x => x.MemberId, StringComparer.Ordinal);
        var planMembers = new HashSet<string>(StringComparer.Ordinal);
        // Members of every plan row are checked, not only this row's, and an id that repeats
        // across rows fails the HashSet.Add test.
        foreach (var planned in plan.Rows.SelectMany(x => x.Members))
        {
            if (!planMembers.Add(planned.Id) || !members.TryGetValue(planned.Id, out var current)
                || planned.Handle != current.ObjectHandle
                || planned.GeometrySha256 != current.GeometryFingerprint)
                throw new InvalidDataException("恢复字划归属重复、缺失或精确几何已变化。");
        }
        // The version tag and the fixed order of these parts determine the hash, so reordering or
        // renaming them changes every proof.
        var fingerprint = new List<string>
        {
            "recognized-source-origin.v1", operation.Generation.GenerationSha256,
            operation.Receipt.ReceiptSha256, plan.PlanSha256, row.LineId, row.TextSha256,
            target.TargetFingerprint, capture.SourceFingerprint
        };
        // Members are sorted ordinally by id, so their order within the plan row does not affect
        // the hash.
        foreach (var member in row.Members.OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            fingerprint.Add(member.Id);
            fingerprint.Add(member.Handle);
            fingerprint.Add(member.GeometrySha256);
        }
        // Member handles are exposed only when the plan's position mode is "original"; in any
        // other mode the set is empty.
        return new CadRecognizedSourceOriginProof(
            CadDrawingIdentity.ComputeCompositeFingerprint(fingerprint),
            plan.PositionMode == "original"
                ? row.Members.Select(x => x.Handle).ToArray()
                : Array.Empty<string>());
    }
}

internal sealed class CadRecognizedSourceTransient : IDisposable
{
    private readonly Autodesk.AutoCAD.ApplicationServices.Document _document;
    private readonly List<Entity> _drawables = new();
    private readonly IntegerCollection _viewports = new();
    private bool _disposed;

    public Guid WindowId { get; }
    public string SessionId { get; } = Guid.NewGuid().ToString("N");
    public string PlanSha256 { get; }
    public string GeometrySha256 { get; }
    public DateTimeOffset DisplayedAt { get; private set; }
    /// <summary>
    /// False after Dispose, and also when no copies were registered.
    /// </summary>
    public bool IsDisplayed => !_disposed && _drawables.Count > 0;

    public CadRecognizedSourceTransient(
        Autodesk.AutoCAD.ApplicationServices.Document document,
        CadDocumentOperationLease lease,
        Guid windowId,
        RecognizedSourcePlanDto plan,
        RecognizedSourceNativeProbeDto measured)
    {
        if (PluginHostEnvironment.IsHeadless)
            throw new NotSupportedException("Core Console 不能报告 CAD 可见预览。");
        // The lease must still be current for this document and the hash of its name; otherwise no
        // preview is built.
        if (!CadDocumentControllerRegistry.IsCurrent(lease, document, CadDrawingIdentity.ComputePathHash(document.Name)))
            throw new InvalidOperationException("预览文档租约已失效。");
        _document = document;
        WindowId = windowId;
        PlanSha256 = plan.PlanSha256;
        // The geometry hash comes from the measured probe, not from the copies shown.
        GeometrySha256 = RecognizedSourcePreviewFingerprint.Geometry(measured);
        var copies = CreateCopies(document.Database, plan, measured);
        var manager = TransientManager.CurrentTransientManager;
        try
        {
            foreach (var copy in copies)
            {
                // Each copy is registered with the same viewport collection that Dispose later
                // uses to erase it; one rejection aborts the whole preview.
                if (!manager.AddTransient(
                        copy, TransientDrawingMode.DirectShortTerm, 129, _viewports))
                    throw new InvalidOperationException("AutoCAD 未接受完整原文预览，已清除本次显示。");
                _drawables.Add(copy);
            }
            document.Editor.UpdateScreen();
            DisplayedAt = DateTimeOffset.UtcNow;
        }
        catch
        {
            // Only copies that were actually registered are erased, every copy is disposed, and
            // the exception is rethrown.
            foreach (var copy in copies)
            {
                if (_drawables.Contains(copy)) try { manager.EraseTransient(copy, _viewports); } catch { }
                copy.Dispose();
            }
            _drawables.Clear();
            throw;
        }
    }

    internal static List<Entity> CreateCopies(
        Database database,
        RecognizedSourcePlanDto plan,
        RecognizedSourceNativeProbeDto measured)
    {
        var copies = new List<Entity>();
        try
        {
            using var transaction = database.TransactionManager.StartTransaction();
            // Handles are hexadecimal strings, so "1A" becomes 26.
            var owner = (BlockTableRecord)transaction.GetObject(
                database.GetObjectId(
                    false, new Handle(Convert.ToInt64(plan.OwnerHandle, 16)), 0),
                OpenMode.ForWrite);
            var style = database.GetObjectId(
                false, new Handle(Convert.ToInt64(plan.Style.Handle, 16)), 0);
            foreach (var row in plan.Rows)
            {
                // Each entity is appended and registered in the transaction, so DBText alignment
                // and extents are computed with database context.
                var entity = CadRecognizedSourceNative.CreateEntity(database, row, style);
                owner.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
                if (entity is DBText text) text.AdjustAlignment(database);
                // Single throws unless exactly one measured row has this LineId.
                var expected = measured.Rows.Single(x => x.LineId == row.LineId);
                var bounds = entity.GeometricExtents;
                // Each corner of the extents must lie within 1e-8 drawing units of the measured
                // corner.
                if (bounds.MinPoint.DistanceTo(new Point3d(
                        expected.Bounds.Min.X, expected.Bounds.Min.Y, expected.Bounds.Min.Z)) > 1e-8
                    || bounds.MaxPoint.DistanceTo(new Point3d(
                        expected.Bounds.Max.X, expected.Bounds.Max.Y, expected.Bounds.Max.Z)) > 1e-8)
                    throw new InvalidOperationException("显示副本与回滚测量边界不同，请重新预览。");
                // The transaction is never committed, so disposing it aborts and undoes the
                // appended entities, while the clones remain as the display copies.
                var copy = (Entity)entity.Clone();
                // ACI color 1 (red) marks a row with any blocking collision, and 3 (green) marks
                // all other rows.
                copy.ColorIndex = expected.Collisions.Any(x => x.Blocking)
                    ? (short)1
                    : (short)3;
                copies.Add(copy);
            }
            return copies;
        }
        catch
        {
            // Copies made before the failure are disposed so they are not left behind.
            foreach (var copy in copies) copy.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Repeated calls do nothing; erase failures are swallowed so every drawable is still disposed
    /// before the screen is refreshed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var drawable in _drawables)
        {
            try { TransientManager.CurrentTransientManager.EraseTransient(drawable, _viewports); }
            catch { }
            drawable.Dispose();
        }
        _drawables.Clear();
        try { _document.Editor.UpdateScreen(); } catch { }
    }
}
