/*
 * Checks that a stored generation result belongs to a frozen plan and turns its targets into live
 * ObjectIds in the open drawing. RequireCompleteTargets enforces receipt invariants and a
 * row-by-row binding between receipt targets and plan rows. Resolve calls it, compares the hashes
 * of the operation record saved inside the DWG with the host's copies, and then reopens each
 * target to compare type, owner, marker and fingerprint. No row is skipped: the caller gets one
 * ObjectId per plan row, in row order, or an exception.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class CadRecognizedSourceHandoff
{
    /// <summary>
    /// Returns the receipt targets only if they are complete and bound to the plan; Resolve relies
    /// on this before touching the drawing.
    /// </summary>
    internal static IReadOnlyList<RecognizedSourceTargetDto> RequireCompleteTargets(
        RecognizedSourcePlanDto plan, GetRecognizedSourceGenerationResultDto stored)
    {
        RecognizedSourceGenerationBinding.RequireResult(stored);
        RecognizedSourceGenerationBinding.RequirePlan(stored.Generation, plan);
        var receipt = stored.Receipt;
        // A committed receipt must leave the source fingerprint unchanged, have one distinct
        // handle per row, and grow the entity count by exactly the row count: 100 entities before
        // and 3 rows require 103 after.
        if (receipt is null || receipt.Outcome != "committed" || receipt.Targets.Count == 0 ||
            receipt.SourceFingerprintBefore != plan.SourceFingerprint ||
            receipt.SourceFingerprintAfter != plan.SourceFingerprint || receipt.Targets.Count != plan.Rows.Count ||
            receipt.Targets.Select(x => x.Handle).Distinct(StringComparer.Ordinal).Count() != receipt.Targets.Count ||
            receipt.EntityCountAfter != receipt.EntityCountBefore + plan.Rows.Count)
        {
            throw new InvalidDataException("没有完整的已提交生成结果；请先查询并核对原回执。");
        }
        // Targets and rows are compared by index, so the receipt must list targets in plan row
        // order.
        for (var index = 0; index < plan.Rows.Count; index++)
        {
            var expected = plan.Rows[index];
            var actual = receipt.Targets[index];
            // A hex handle must parse to a positive long; "0" fails, and "FFFFFFFFFFFFFFFF" parses
            // to -1 and also fails.
            if (actual.LineId != expected.LineId || actual.TextSha256 != expected.TextSha256 ||
                actual.ObjectType != expected.ObjectType || actual.ObjectType is not ("DBText" or "MText") ||
                !long.TryParse(actual.Handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) || value <= 0)
            {
                throw new InvalidDataException($"生成行 {expected.LineId} 的目标绑定无效；本次交接已停止。");
            }
        }
        return receipt.Targets;
    }

    public static IReadOnlyList<ObjectId> Resolve(
        Database database, string drawingIdentity, RecognizedSourcePlanDto plan,
        GetRecognizedSourceGenerationResultDto stored)
    {
        var targets = RequireCompleteTargets(plan, stored);
        // Only compared after the receipt checks, so a wrong drawing is reported even for a
        // complete result.
        if (drawingIdentity != plan.DrawingIdentity) { throw new InvalidDataException("当前图纸不属于所选生成结果。"); }
        // ReadOperation returns null when the drawing has no record for this generation id, for
        // example after the creation was undone or the record deleted.
        var operation = CadRecognizedSourceMaterializer.ReadOperation(database, stored.Generation.Id) ??
            throw new InvalidDataException("当前 DWG 缺少原生成记录；请核对 Undo、删除或保存状态。");
        if (operation.Generation.GenerationSha256 != stored.Generation.GenerationSha256 ||
            operation.Plan.PlanSha256 != plan.PlanSha256 ||
            operation.Receipt.ReceiptSha256 != stored.Receipt.ReceiptSha256)
        {
            throw new InvalidDataException("DWG 生成记录与 Host 原回执不一致；本次交接已停止。");
        }
        // Opened before the space check because the model space id comes from the block table.
        using var transaction = database.TransactionManager.StartTransaction();
        var model = ((BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))[
            BlockTableRecord.ModelSpace];
        // TileMode true means the model tab is active; the current space must also be model space
        // itself.
        if (!database.TileMode || database.CurrentSpaceId != model)
        {
            throw new InvalidOperationException("请在当前模型空间交接生成原文。");
        }
        var source = new List<ObjectId>(targets.Count);
        for (var index = 0; index < targets.Count; index++)
        {
            var expected = targets[index];
            var row = plan.Rows[index];
            if (!database.TryGetObjectId(
                    new Handle(Convert.ToInt64(expected.Handle, 16)), out var id) ||
                id.IsNull || !id.IsValid || id.IsErased)
            {
                throw new InvalidDataException($"生成行 {row.LineId} 的目标已缺失；没有跳过该行或重新生成。");
            }
            // Both the stored type name and the exact runtime type are checked, so a subclass of
            // DBText or MText is rejected.
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity ||
                entity.OwnerId != model || entity.GetType().Name != expected.ObjectType ||
                entity.GetType() != typeof(DBText) && entity.GetType() != typeof(MText))
            {
                throw new InvalidDataException(
                    $"生成行 {row.LineId} 的类型或所属空间已变化。");
            }
            var marker = CadRecognizedSourceMaterializer.ReadTarget(entity, transaction);
            if (marker is null || !marker.IsBoundTo(stored.Generation, row, expected) ||
                marker.ReceiptSha256 != stored.Receipt.ReceiptSha256)
            {
                throw new InvalidDataException($"生成行 {row.LineId} 的标记损坏或不匹配。");
            }
            // The fingerprint covers text, style, position, layer and extents, so any edit after
            // generation stops the handoff for that row.
            if (CadRecognizedSourceMaterializer.TargetFingerprint(entity, transaction) !=
                expected.TargetFingerprint)
            {
                throw new InvalidDataException(
                    $"生成行 {row.LineId} 的文字、样式、位置或图层已变化。请核对当前文字；需要时手动选择后打开翻译工作区。");
            }
            source.Add(id);
        }
        return source;
    }
}
