/*
 * Validates a text-generation plan against the live drawing, then places the planned texts in
 * model space to measure their real bounds and collisions. It discards them by disposing the
 * transaction without committing. ReadStyle turns a text style record into a fingerprinted DTO,
 * and Probe rereads the style to detect drift. CreateEntity builds each uncommitted DBText or
 * MText. Probe checks the plan and the capture lease, then records visible obstacles and hashes
 * them into a context digest. It measures each planned row against those obstacles and against the
 * other rows, and finally recounts model space to prove the rollback.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>只在拥有当前 CAD 文档的线程中建立并回滚计划生成的文字候选。</summary>
internal static class CadRecognizedSourceNative
{
    /// <summary>
    /// With no name, reads the database's current text style. With a name, the name must exist in
    /// the style table or the call throws.
    /// </summary>
    public static RecognizedSourceStyleDto ReadStyle(Database database, string? name = null)
    {
        using var tx = database.TransactionManager.StartTransaction();
        var table = (TextStyleTable)tx.GetObject(database.TextStyleTableId, OpenMode.ForRead);
        if (name is not null && !table.Has(name)) throw new InvalidOperationException("指定文字样式不存在。");
        var style = (TextStyleTableRecord)tx.GetObject(name is null ? database.Textstyle : table[name], OpenMode.ForRead);
        return ReadStyle(style);
    }

    /// <summary>
    /// Rejects shape-file styles, vertical styles and any style with nonzero FlagBits, so Vertical
    /// in the result is always false. The fingerprint is computed only after every other field is
    /// filled.
    /// </summary>
    private static RecognizedSourceStyleDto ReadStyle(TextStyleTableRecord style)
    {
        if (style.IsShapeFile || style.IsVertical || style.FlagBits != 0)
            throw new NotSupportedException("原文试算暂不支持形文件、竖排或镜像文字样式，请选择普通文字样式。");
        var value = new RecognizedSourceStyleDto
        {
            Handle = style.Handle.ToString(),
            Name = style.Name,
            FontFile = style.FileName,
            BigFontFile = style.BigFontFileName,
            XScale = style.XScale,
            ObliqueAngle = style.ObliquingAngle,
            Vertical = style.IsVertical,
            FontDescriptorJson = JsonSerializer.Serialize(style.Font),
        };
        value.Fingerprint = RecognizedSourcePlanFingerprint.Style(value);
        return value;
    }

    /// <summary>
    /// Returns a new entity that is not yet in any database, so the caller owns it. If a setter
    /// throws, the entity is disposed before the exception is rethrown.
    /// </summary>
    public static Entity CreateEntity(Database database, RecognizedSourcePlanRowDto row, ObjectId styleId)
    {
        // 字体控制序列会改变宽度、服务端估算和 CAD 实测边界，首版在插件侧直接拒绝。
        if (row.Text.Length > 20_000 || row.Text.IndexOf("%%", StringComparison.Ordinal) >= 0)
            throw new NotSupportedException("当前原文试算不支持 CAD %% 控制序列，请校正为 Unicode 内容。");
        // Degrees become radians, for example 90 becomes π/2.
        var radians = row.AngleDegrees * Math.PI / 180.0;
        var position = new Point3d(row.Position.X, row.Position.Y, row.Position.Z);
        Entity entity;
        if (row.ObjectType == "DBText")
        {
            var text = new DBText();
            entity = text;
            try
            {
                text.SetDatabaseDefaults(database);
                text.TextStyleId = styleId;
                text.TextString = row.Text;
                text.Height = row.Height;
                // DBText width is forced to 1 regardless of the style's XScale.
                text.WidthFactor = 1;
                text.Rotation = radians;
                text.Position = position;
            }
            catch { text.Dispose(); throw; }
        }
        else if (row.ObjectType == "MText")
        {
            var text = new MText();
            entity = text;
            try
            {
                text.SetDatabaseDefaults(database);
                text.TextStyleId = styleId;
                text.TextHeight = row.Height;
                text.Width = row.Width;
                text.Rotation = radians;
                // Bottom-left attachment makes Location the lower-left corner, matching the DBText
                // insertion point.
                text.Attachment = AttachmentPoint.BottomLeft;
                text.Location = position;
                // Backslashes are doubled first, so the escapes added afterwards are not doubled
                // again. For example, "a{b}" then a newline then "c" becomes "a\{b\}\Pc".
                text.Contents = row.Text.Replace("\\", "\\\\", StringComparison.Ordinal)
                    .Replace("{", "\\{", StringComparison.Ordinal)
                    .Replace("}", "\\}", StringComparison.Ordinal)
                    .Replace("\n", "\\P", StringComparison.Ordinal);
            }
            catch { text.Dispose(); throw; }
        }
        else throw new NotSupportedException("原文对象类型不受支持。");
        return entity;
    }

    /// <summary>
    /// Throws rather than returning a partial result when the plan, lease, style, limits or
    /// rollback check fail.
    /// </summary>
    public static RecognizedSourceNativeProbeDto Probe(Database database, RecognizedSourcePlanDto plan, CadRecognitionCaptureDto current, CancellationToken token)
    {
        // The plan must match its own hash and its style's fingerprint, use the fixed layer and
        // origin, and have 1 to 2,000 rows. Its drawing identity, instance, epoch, source
        // fingerprint and owner must equal the current capture, and the capture must be usable.
        if (plan.PlanSha256 != RecognizedSourcePlanFingerprint.Compute(plan) || plan.Style.Fingerprint != RecognizedSourcePlanFingerprint.Style(plan.Style)
            || plan.TargetLayer != "PELRENOR_RECOGNIZED_SOURCE" || plan.EvidenceOrigin != "host_generation_intent"
            || plan.Rows.Count is < 1 or > 2_000 || plan.DrawingIdentity != current.DrawingIdentity
            || plan.DrawingInstanceId != current.DrawingInstanceId || plan.ActivationEpoch != current.ActivationEpoch
            || plan.SourceFingerprint != current.SourceFingerprint || plan.OwnerHandle != current.OwnerHandle
            || !CadRecognitionCaptureValidation.IsUsable(current))
            throw new InvalidDataException("原文计划与当前 CAD 字划/文档租约不一致。");
        // ToDictionary throws on duplicate MemberId values in the capture.
        var byId = current.Members.ToDictionary(x => x.MemberId, StringComparer.Ordinal);
        var plannedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var member in plan.Rows.SelectMany(x => x.Members))
        {
            // Each planned member id may appear only once across all rows and must still exist
            // with the same handle and geometry fingerprint.
            if (!plannedIds.Add(member.Id) || !byId.TryGetValue(member.Id, out var s) || s.ObjectHandle != member.Handle || s.GeometryFingerprint != member.GeometrySha256)
                throw new InvalidDataException("已确认字划重复、缺失或发生变化。");
        }
        var result = new RecognizedSourceNativeProbeDto
        {
            PlanId = plan.Id, PlanSha256 = plan.PlanSha256, DrawingInstanceId = current.DrawingInstanceId,
            ActivationEpoch = current.ActivationEpoch, SourceFingerprint = current.SourceFingerprint,
            ToolSha256 = current.ToolSha256, MeasuredAt = DateTimeOffset.UtcNow,
        };
        var obstacles = new List<Obstacle>();
        using (var tx = database.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tx.GetObject(database.BlockTableId, OpenMode.ForRead);
            var space = (BlockTableRecord)tx.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // Requires the model tab to be active with model space as the current space, and that
            // space's handle must equal the plan's owner.
            if (!database.TileMode || database.CurrentSpaceId != space.ObjectId || space.Handle.ToString() != plan.OwnerHandle)
                throw new NotSupportedException("原文试算只支持当前模型空间。");
            // The stored handle is hexadecimal, so "1A" parses to 26.
            var styleId = database.GetObjectId(false, new Handle(Convert.ToInt64(plan.Style.Handle, 16)), 0);
            var actualStyle = ReadStyle((TextStyleTableRecord)tx.GetObject(styleId, OpenMode.ForRead));
            if (actualStyle.Fingerprint != plan.Style.Fingerprint) throw new InvalidDataException("拟用文字样式已变化，请重新建立计划。");
            result.StyleFingerprint = actualStyle.Fingerprint;
            // Handles that have non-blocking empty-geometry diagnostics are left out of the
            // obstacles.
            var emptyIds = new HashSet<string>(current.Diagnostics.Where(x => x.Code == "empty_geometry" && !x.Blocking).Select(x => x.ObjectHandle), StringComparer.Ordinal);
            foreach (ObjectId id in space)
            {
                token.ThrowIfCancellationRequested();
                if (id.IsErased || !id.IsValid) continue;
                // The count includes entities that are skipped later as hidden, so it stays
                // comparable with the after-count, which counts every valid, non-erased id.
                if (++result.EntityCountBefore > 20_000) throw new NotSupportedException("模型空间对象超过试算上限。");
                var entity = (Entity)tx.GetObject(id, OpenMode.ForRead);
                var layer = (LayerTableRecord)tx.GetObject(entity.LayerId, OpenMode.ForRead);
                var handle = entity.Handle.ToString();
                if (!entity.Visible || layer.IsOff || layer.IsFrozen || emptyIds.Contains(handle)) continue;
                CadBounds3Dto? bounds = null;
                // If extents cannot be computed, Bounds stays null, and that obstacle later
                // collides with every row.
                try { bounds = Bounds(entity.GeometricExtents); } catch (Autodesk.AutoCAD.Runtime.Exception) { }
                obstacles.Add(new Obstacle(handle, entity.GetType().Name, bounds));
            }
            // Sorting by handle makes the digest independent of iteration order.
            result.ContextSha256 = Hash(JsonSerializer.SerializeToUtf8Bytes(obstacles.OrderBy(x => x.Handle, StringComparer.Ordinal).ToArray()));
            // Write access is taken only after the read-only scan, just before the temporary
            // entities are appended.
            space.UpgradeOpen();
            foreach (var row in plan.Rows)
            {
                token.ThrowIfCancellationRequested();
                var entity = CreateEntity(database, row, styleId);
                space.AppendEntity(entity); tx.AddNewlyCreatedDBObject(entity, true);
                // Aligning the DBText before reading its extents makes the bounds describe the
                // placed text.
                if (entity is DBText text) text.AdjustAlignment(database);
                var bounds = Bounds(entity.GeometricExtents);
                CadRecognitionCaptureValidation.Bounds(bounds, true);
                var probeRow = new RecognizedSourceNativeProbeRowDto { LineId = row.LineId, Bounds = bounds };
                // Members of this row still appear as collisions, but they are non-blocking with
                // reason "explicit_current_line_member".
                var ownedHandles = new HashSet<string>(row.Members.Select(x => x.Handle), StringComparer.Ordinal);
                foreach (var obstacle in obstacles)
                    if (obstacle.Bounds is null || CadRecognitionCaptureValidation.Intersects(bounds, obstacle.Bounds))
                        probeRow.Collisions.Add(new RecognizedSourceNativeCollisionDto { Handle = obstacle.Handle, ObjectType = obstacle.Kind, Blocking = !ownedHandles.Contains(obstacle.Handle), Reason = ownedHandles.Contains(obstacle.Handle) ? "explicit_current_line_member" : obstacle.Bounds is null ? "visible_bounds_unavailable" : "visible_bounds_overlap" });
                result.Rows.Add(probeRow);
            }
            // Every pair of rows is compared once, and an overlap is recorded on both rows with
            // the other row's LineId.
            for (var i = 0; i < result.Rows.Count; i++)
                for (var j = i + 1; j < result.Rows.Count; j++)
                    if (CadRecognitionCaptureValidation.Intersects(result.Rows[i].Bounds, result.Rows[j].Bounds))
                    {
                        result.Rows[i].Collisions.Add(new RecognizedSourceNativeCollisionDto { Handle = result.Rows[j].LineId, ObjectType = "planned_text", Reason = "planned_rows_overlap" });
                        result.Rows[j].Collisions.Add(new RecognizedSourceNativeCollisionDto { Handle = result.Rows[i].LineId, ObjectType = "planned_text", Reason = "planned_rows_overlap" });
                    }
        }
        // The earlier transaction was disposed without Commit, so its appended entities are gone.
        // This fresh transaction recounts what remains.
        using (var tx = database.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tx.GetObject(database.BlockTableId, OpenMode.ForRead);
            var space = (BlockTableRecord)tx.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            result.EntityCountAfter = space.Cast<ObjectId>().Count(x => x.IsValid && !x.IsErased);
        }
        // Any difference from the before-count, such as 5 before and 6 after, is treated as an
        // incomplete rollback and throws.
        result.RollbackClean = result.EntityCountBefore == result.EntityCountAfter;
        if (!result.RollbackClean) throw new InvalidDataException("原文试算回滚不完整，停止后续操作。");
        return result;
    }

    /// <summary>
    /// Copies the extents corner by corner into the DTO, Min and Max.
    /// </summary>
    private static CadBounds3Dto Bounds(Extents3d extents) => new()
    {
        Min = new() { X = extents.MinPoint.X, Y = extents.MinPoint.Y, Z = extents.MinPoint.Z },
        Max = new() { X = extents.MaxPoint.X, Y = extents.MaxPoint.Y, Z = extents.MaxPoint.Z },
    };

    /// <summary>
    /// Returns the SHA-256 as 64 lowercase hex characters without separators.
    /// </summary>
    private static string Hash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// Kind holds the entity's runtime type name, and Bounds is null when extents were unavailable.
    /// </summary>
    private sealed record Obstacle(string Handle, string Kind, CadBounds3Dto? Bounds);
}
