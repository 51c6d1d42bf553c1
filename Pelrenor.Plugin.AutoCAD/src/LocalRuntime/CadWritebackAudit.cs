/*
 * Checks writeback plans and their receipts against the translated entities actually found in an
 * open drawing. CadWritebackAuditReader.Read scans every block table record for entities that
 * carry translation metadata and returns them as target facts. Compare then matches those facts to
 * each plan item by workspace, operation and unit id. Each plan item yields one audit item with a
 * status, and facts that no plan item claims are reported afterwards, in the item shape that
 * CadWorkspaceReviewReport exports.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal sealed record CadWritebackTargetFact(
    string TargetHandle,
    CadTranslationMetadataRecord? Metadata);

internal sealed record CadWritebackAuditItem(
    string OperationId,
    string UnitId,
    string Status,
    string? ReceiptOutcome,
    IReadOnlyList<string> TargetHandles);

internal static class CadWritebackAudit
{
    public static IReadOnlyList<CadWritebackAuditItem> Compare(
        string workspaceId,
        IReadOnlyList<CadWritebackOperationDto> operations,
        IReadOnlyList<CadWritebackTargetFact> targets)
    {
        var items = new List<CadWritebackAuditItem>();
        // Tracks the facts claimed by any plan item. Records compare by value, and a fact that
        // matches several plan items is still left out of the unclaimed pass below.
        var consumed = new HashSet<CadWritebackTargetFact>();
        foreach (var operation in operations)
        {
            foreach (var item in operation.Plan.Items)
            {
                var matching = targets
                    .Where(target =>
                        target.Metadata is not null
                        && target.Metadata.WorkspaceId == workspaceId
                        && target.Metadata.OperationId == operation.Plan.OperationId
                        && target.Metadata.UnitId == item.UnitId)
                    .ToArray();
                foreach (var target in matching)
                    consumed.Add(target);
                // Single throws if a receipt exists but holds zero or several items for this unit;
                // when there is no receipt at all, the result is null.
                var receiptItem = operation.Receipt?.Items.Single(receiptItem => receiptItem.UnitId == item.UnitId);

                // Starting status: two or more targets give duplicate_targets, otherwise
                // plan_only, which stays when there are zero targets and no receipt item.
                var status = matching.Length > 1
                    ? "duplicate_targets"
                    : "plan_only";
                if (matching.Length == 1)
                {
                    var metadata = matching[0].Metadata!;
                    // Checks run in order. Any difference in plan hash, source handle, source
                    // fingerprint or target language gives metadata_mismatch before the receipt is
                    // looked at. Next, a missing receipt item gives
                    // target_present_receipt_missing. Then an applied outcome whose handle equals
                    // the found entity's handle gives marker_and_receipt_match, and anything else
                    // gives target_receipt_mismatch.
                    status = metadata.PlanHash != operation.Plan.PlanHash
                             || !string.Equals(metadata.SourceHandle, item.SourceHandle, StringComparison.OrdinalIgnoreCase)
                             || metadata.SourceFingerprint != item.SourceFingerprint
                             || !string.Equals(metadata.TargetLanguage, operation.Plan.TargetLanguage, StringComparison.OrdinalIgnoreCase)
                        ? "metadata_mismatch"
                        : receiptItem is null
                            ? "target_present_receipt_missing"
                            : receiptItem.Outcome == "applied"
                                && string.Equals(receiptItem.TargetHandle, matching[0].TargetHandle, StringComparison.OrdinalIgnoreCase)
                            ? "marker_and_receipt_match"
                            : "target_receipt_mismatch";
                }
                else if (matching.Length == 0 && receiptItem is not null)
                {
                    // No entity was found but a receipt item exists: an applied outcome gives
                    // registered_target_missing, and any other outcome gives
                    // registered_without_target.
                    status = receiptItem.Outcome == "applied"
                        ? "registered_target_missing"
                        : "registered_without_target";
                }

                items.Add(new CadWritebackAuditItem(
                    operation.Plan.OperationId,
                    item.UnitId,
                    status,
                    receiptItem?.Outcome,
                    matching.Select(target => target.TargetHandle).ToArray()));
            }
        }

        // Unclaimed facts: null metadata gives invalid_metadata, a different workspace id gives
        // other_workspace_target, and the same workspace with no matching operation and unit gives
        // unknown_operation.
        foreach (var target in targets.Where(target => !consumed.Contains(target)))
        {
            items.Add(new CadWritebackAuditItem(
                target.Metadata?.OperationId ?? string.Empty,
                target.Metadata?.UnitId ?? string.Empty,
                target.Metadata is null
                    ? "invalid_metadata"
                    : target.Metadata.WorkspaceId != workspaceId
                        ? "other_workspace_target"
                        : "unknown_operation",
                null,
                [target.TargetHandle]));
        }

        return items;
    }
}

internal static class CadWritebackAuditReader
{
    public static IReadOnlyList<CadWritebackTargetFact> Read(
        Document document,
        IReadOnlyCollection<string> sourceHandles)
    {
        var expectedSources = new HashSet<string>(sourceHandles, StringComparer.OrdinalIgnoreCase);
        var facts = new List<CadWritebackTargetFact>();
        // The document lock and the transaction are held for the whole scan; every object is
        // opened for read, and the transaction is disposed without a commit.
        using var _ = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
        // Iterates every block table record, so model space, paper space layouts and block
        // definitions are all searched.
        foreach (ObjectId recordId in blockTable)
        {
            var record = (BlockTableRecord)transaction.GetObject(recordId, OpenMode.ForRead);
            foreach (ObjectId objectId in record)
            {
                if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity
                    || !CadTranslationMetadata.Has(entity, transaction))
                    continue;
                // An entity whose marker exists but cannot be read is kept with null metadata
                // whatever its source handle, so that Compare reports it as invalid_metadata.
                if (!CadTranslationMetadata.TryRead(entity, transaction, out var metadata))
                {
                    facts.Add(new CadWritebackTargetFact(entity.Handle.ToString(), null));
                    continue;
                }

                // A readable marker is kept only if its source handle, compared
                // case-insensitively, is among the handles passed in; any other marker is dropped
                // without a fact.
                if (expectedSources.Contains(metadata.SourceHandle))
                    facts.Add(new CadWritebackTargetFact(entity.Handle.ToString(), metadata));
            }
        }

        return facts;
    }
}
