/*
 * Finds every entity that carries readable translation metadata, whether it sits directly in any
 * block table record or is an attribute reference of a block reference, and then either counts or
 * erases those entities. Both public methods share the same collection step and the same
 * classification: an entity is in-place when its own handle is among its source handles. Analyze
 * further splits the rest into quick translations and unknown ones. DeleteStandaloneTranslations
 * erases every entity that is not in-place, giving each its own transaction so that one failure
 * does not undo erasures already committed.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

internal sealed class TranslationCleanupService
{
    /// <summary>
    /// Opens objects only for read. The preview's first argument is the total that
    /// DeleteStandaloneTranslations would erase, so quick and unknown translations are summed into
    /// it.
    /// </summary>
    public TranslationCleanupPreview Analyze(Database database)
    {
        Throw.IfNull(database);
        var inPlaceCount = 0;
        var standaloneCount = 0;
        var unknownCount = 0;
        using var transaction = database.TransactionManager.StartTransaction();
        foreach (var objectId in CollectTranslationIds(database, transaction))
        {
            if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity)
            {
                continue;
            }

            // The metadata is read again here because the collection step keeps only ids. A null
            // result now drops the entity from every count.
            var meta = TranslationMetaXrecord.Read(entity, transaction);
            if (meta is null)
            {
                continue;
            }

            var targetHandle = entity.Handle.ToString();
            // The in-place test runs first, so an in-place entity created by a quick run counts as
            // in-place. For example, handle "1A2" with source handles ["1a2"] matches, because the
            // comparison ignores case.
            if (IsInPlace(targetHandle, meta))
            {
                inPlaceCount++;
            }
            else if (IsQuick(meta))
            {
                standaloneCount++;
            }
            else
            {
                unknownCount++;
            }
        }

        transaction.Commit();
        return new TranslationCleanupPreview(standaloneCount + unknownCount, standaloneCount, unknownCount, inPlaceCount);
    }

    public TranslationCleanupResult DeleteStandaloneTranslations(Database database)
    {
        Throw.IfNull(database);
        ObjectId[] objectIds;
        // Ids are gathered in a short, separately committed transaction, so the erase loop below
        // works from a fixed snapshot.
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            objectIds = CollectTranslationIds(database, transaction).ToArray();
            transaction.Commit();
        }

        var deletedCount = 0;
        var skippedCount = 0;
        var failedCount = 0;
        var errors = new List<string>();
        foreach (var objectId in objectIds)
        {
            try
            {
                // If anything below throws, the using disposes this transaction without a commit,
                // and earlier erasures remain committed.
                using var transaction = database.TransactionManager.StartTransaction();
                if (objectId.IsNull ||
                    objectId.IsErased ||
                    transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity)
                {
                    transaction.Commit();
                    continue;
                }

                var meta = TranslationMetaXrecord.Read(entity, transaction);
                if (meta is null)
                {
                    transaction.Commit();
                    continue;
                }

                // Only in-place entities count as skipped. Non-entities and entities without
                // metadata are passed over without being counted.
                if (IsInPlace(entity.Handle.ToString(), meta))
                {
                    skippedCount++;
                    transaction.Commit();
                    continue;
                }

                // The entity was opened for read, so it must be upgraded before Erase.
                entity.UpgradeOpen();
                entity.Erase();
                transaction.Commit();
                deletedCount++;
            }
            catch (Exception exception)
            {
                failedCount++;
                // At most 8 messages are kept, but failedCount still counts every failure.
                if (errors.Count < 8)
                {
                    errors.Add($"ObjectId {objectId}：{exception.Message}");
                }
            }
        }

        return new TranslationCleanupResult(deletedCount, skippedCount, failedCount, errors);
    }

    internal static bool IsInPlace(string targetHandle, TranslationMeta meta) =>
        meta.GetSourceHandles().Any(handle => string.Equals(handle, targetHandle, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Either marker is enough: CreatedBy equal to "quick" in any case, or any non-blank
    /// QuickRunId.
    /// </summary>
    private static bool IsQuick(TranslationMeta meta) =>
        string.Equals(meta.CreatedBy, "quick", StringComparison.OrdinalIgnoreCase) ||
        !string.IsNullOrWhiteSpace(meta.QuickRunId);

    /// <summary>
    /// Walks every block table record, block definitions included, because there is no layout
    /// filter. The set removes duplicate ids.
    /// </summary>
    private static HashSet<ObjectId> CollectTranslationIds(Database database, Transaction transaction)
    {
        var result = new HashSet<ObjectId>();
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId layoutId in blockTable)
        {
            var layout = (BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead);
            foreach (ObjectId objectId in layout)
            {
                if (objectId.IsNull || objectId.IsErased)
                {
                    continue;
                }

                if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity)
                {
                    continue;
                }

                TryAdd(entity, objectId, transaction, result);
                // A block reference's attribute references are not enumerated with its owner
                // record, so they are fetched from the reference's AttributeCollection.
                if (entity is BlockReference reference)
                {
                    foreach (ObjectId attributeId in reference.AttributeCollection)
                    {
                        if (!attributeId.IsNull &&
                            !attributeId.IsErased &&
                            transaction.GetObject(attributeId, OpenMode.ForRead) is Entity attribute)
                        {
                            TryAdd(attribute, attributeId, transaction, result);
                        }
                    }
                }
            }
        }

        return result;
    }

    private static void TryAdd(
        Entity entity,
        ObjectId objectId,
        Transaction transaction,
        ISet<ObjectId> result)
    {
        try
        {
            if (TranslationMetaXrecord.Read(entity, transaction) is not null)
            {
                result.Add(objectId);
            }
        }
        catch (Exception)
        {
            // An entity without readable metadata is not treated as a translation.
        }
    }
}
