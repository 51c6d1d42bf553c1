/*
 * Under the document lock and within one transaction, visits each entity in every layout, keeps
 * those marked as translations, and finds each one's source through the handle stored in its
 * metadata. It then applies TranslationColorController to the pair and regenerates dimensions.
 * Entities with no resolvable source, or that are their own source, are counted as skipped. An
 * exception on one entity is counted as failed without stopping the loop, and the transaction is
 * committed at the end either way.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

internal sealed class TranslationColorSyncService
{
    public TranslationColorSyncResult Execute(
        Document document,
        string colorMode,
        bool consolidateTargetLayer)
    {
        var updated = 0;
        var skipped = 0;
        var failed = 0;
        using (document.LockDocument())
        {
            var database = document.Database;
            using var transaction = database.TransactionManager.StartTransaction();
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId layoutId in blockTable)
            {
                var layout = (BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead);
                // Only layout records are walked, so entities inside block definitions and
                // attribute references are not visited here.
                if (!layout.IsLayout)
                {
                    continue;
                }

                foreach (ObjectId objectId in layout)
                {
                    try
                    {
                        if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity target ||
                            !TranslationMetaXrecord.IsTranslationEntity(target, transaction))
                        {
                            continue;
                        }

                        var meta = TranslationMetaXrecord.Read(target, transaction);
                        // PrimarySourceHandle is preferred. When it is blank, SourceHandle is
                        // used, and null metadata gives a null handle, which is later counted as
                        // skipped.
                        var sourceHandle = string.IsNullOrWhiteSpace(meta?.PrimarySourceHandle)
                            ? meta?.SourceHandle
                            : meta.PrimarySourceHandle;
                        if (!TryResolveSource(database, transaction, sourceHandle, out var source) ||
                            source.ObjectId == target.ObjectId)
                        {
                            skipped++;
                            continue;
                        }

                        // The target was opened for read, so it must be writable before Apply sets
                        // its colours.
                        target.UpgradeOpen();
                        TranslationColorController.Apply(
                            source,
                            target,
                            colorMode,
                            consolidateTargetLayer,
                            database,
                            transaction);
                        if (target is Dimension dimension)
                        {
                            // Regenerating the dimension block makes the new component colours
                            // appear in the displayed geometry.
                            dimension.RecomputeDimensionBlock(true);
                        }

                        updated++;
                    }
                    catch
                    {
                        failed++;
                    }
                }
            }

            // This commit keeps every update even when some entities failed.
            transaction.Commit();
            return new TranslationColorSyncResult(updated, skipped, failed);
        }
    }

    private static bool TryResolveSource(
        Database database,
        Transaction transaction,
        string? sourceHandle,
        out Entity source)
    {
        source = null!;
        // The handle is parsed as hexadecimal, so "2F" becomes 47. Any step failing, including a
        // non-entity object, returns false with source set to null.
        if (!string.IsNullOrWhiteSpace(sourceHandle) &&
            long.TryParse(sourceHandle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var handleValue) &&
            database.TryGetObjectId(new Handle(handleValue), out var objectId) &&
            transaction.GetObject(objectId, OpenMode.ForRead) is Entity sourceEntity)
        {
            source = sourceEntity;
            return true;
        }

        return false;
    }
}
