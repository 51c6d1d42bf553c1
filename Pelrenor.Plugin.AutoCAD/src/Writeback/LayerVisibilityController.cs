/*
 * Turns on and off the layers that hold translated text, and the layers that translation metadata
 * records as the source layer. Two collectors walk every layout block and the attributes of block
 * references placed in those layouts. They gather layer names into case-insensitive sets: one from
 * entities marked as translations, the other from the SourceLayer field of their metadata. The
 * toggle and show-only methods use those sets to set LayerTableRecord.IsOff. Each record is
 * upgraded from read to write only when its state must change, and the methods return how many
 * layers actually changed. All work happens in the caller's transaction, which the caller must
 * commit for the changes to persist.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

/// <summary>
/// 图层级图源/译文可见性控制器。
/// </summary>
public static class LayerVisibilityController
{
    /// <summary>收集当前文档中所有翻译文字所在的图层名（来自 TranslationMeta）。</summary>
    public static HashSet<string> CollectTranslationLayers(Database database, Transaction transaction)
    {
        // Case-insensitive because AutoCAD layer names ignore case, so "Text" and "TEXT" count as
        // one layer.
        var layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId blockId in blockTable)
        {
            var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
            // Only layout blocks (model space and the paper-space layouts) are scanned. Entities
            // inside block definitions are not, but attributes of block references placed in a
            // layout are, through the inner loop.
            if (!block.IsLayout)
            {
                continue;
            }

            foreach (ObjectId entityId in block)
            {
                // Erased ids are skipped before GetObject, because opening an erased object
                // without the openErased flag throws.
                if (entityId.IsErased)
                {
                    continue;
                }

                if (transaction.GetObject(entityId, OpenMode.ForRead) is not Entity entity)
                {
                    continue;
                }

                if (TranslationMetaXrecord.IsTranslationEntity(entity, transaction))
                {
                    layers.Add(entity.Layer);
                }

                if (entity is BlockReference blockRef)
                {
                    // Attributes are separate objects owned by the block reference and carry their
                    // own layer, so each one is tested on its own.
                    foreach (ObjectId attId in blockRef.AttributeCollection)
                    {
                        if (attId.IsNull || attId.IsErased)
                        {
                            continue;
                        }

                        if (transaction.GetObject(attId, OpenMode.ForRead) is not AttributeReference attRef)
                        {
                            continue;
                        }

                        if (TranslationMetaXrecord.IsTranslationEntity(attRef, transaction))
                        {
                            layers.Add(attRef.Layer);
                        }
                    }
                }
            }
        }

        return layers;
    }

    /// <summary>
    /// 切换翻译文字所在图层的可见性。
    /// 不会关闭系统层（0 / Defpoints）。
    /// </summary>
    public static int ToggleTranslationLayers(Database database, Transaction transaction, bool visible)
    {
        // The set is rebuilt on every call, so a layer that no longer holds any translation entity
        // is not touched.
        var translationLayers = CollectTranslationLayers(database, transaction);
        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        var changed = 0;

        foreach (var layerName in translationLayers)
        {
            // The LayerTable indexer below throws for a name that is not in the table, so such
            // names are skipped first.
            if (!layerTable.Has(layerName))
            {
                continue;
            }

            // System layers are protected only when hiding; turning them on is allowed.
            if (!visible && SystemLayers.Contains(layerName))
            {
                continue;
            }

            var layerRecord = (LayerTableRecord)transaction.GetObject(layerTable[layerName], OpenMode.ForRead);
            // The wanted state is IsOff == !visible. For example, with visible=false and the layer
            // on, IsOff is false and !visible is true, so they differ and the layer is switched
            // off. A layer already in the wanted state is neither opened for write nor counted.
            if (layerRecord.IsOff != !visible)
            {
                layerRecord.UpgradeOpen();
                layerRecord.IsOff = !visible;
                changed++;
            }
        }

        return changed;
    }

    /// <summary>
    /// 确保指定图层处于可见状态（打开并解冻）。
    /// 返回实际被修改的图层数量。
    /// </summary>
    public static int EnsureLayersVisible(
        Database database,
        Transaction transaction,
        IEnumerable<string> layerNames)
    {
        // A null sequence is treated as empty, and names that differ only by case collapse into
        // one entry.
        var names = new HashSet<string>(layerNames ?? [], StringComparer.OrdinalIgnoreCase);
        if (names.Count == 0)
        {
            return 0;
        }

        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        var changed = 0;

        foreach (var layerName in names)
        {
            if (!layerTable.Has(layerName))
            {
                continue;
            }

            var layerRecord = (LayerTableRecord)transaction.GetObject(layerTable[layerName], OpenMode.ForRead);
            // A layer shows its entities only when it is both on and thawed; either condition
            // alone hides them.
            if (!layerRecord.IsOff && !layerRecord.IsFrozen)
            {
                continue;
            }

            layerRecord.UpgradeOpen();
            if (layerRecord.IsOff)
            {
                layerRecord.IsOff = false;
            }

            if (layerRecord.IsFrozen)
            {
                // Frozen layers hide entities completely, so they are thawed as well.
                layerRecord.IsFrozen = false;
            }

            // A layer that was both off and frozen is counted once.
            changed++;
        }

        return changed;
    }

    /// <summary>打开所有被关闭的图层。</summary>
    public static int ShowAllLayers(Database database, Transaction transaction)
    {
        // Every layer is included, system layers too. Frozen layers stay frozen; only the on/off
        // flag is changed.
        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        var changed = 0;
        foreach (ObjectId layerId in layerTable)
        {
            var record = (LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForRead);
            if (record.IsOff)
            {
                record.UpgradeOpen();
                record.IsOff = false;
                changed++;
            }
        }

        return changed;
    }

    /// <summary>
    /// 收集图源层：翻译文字 XRecord 中 SourceLayer 记录的图层。
    /// </summary>
    public static HashSet<string> CollectSourceLayers(Database database, Transaction transaction)
    {
        var layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId blockId in blockTable)
        {
            var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
            if (!block.IsLayout)
            {
                continue;
            }

            foreach (ObjectId entityId in block)
            {
                if (entityId.IsErased)
                {
                    continue;
                }

                if (transaction.GetObject(entityId, OpenMode.ForRead) is not Entity entity)
                {
                    continue;
                }

                // The helper takes the SourceLayer stored in the metadata, not the entity's own
                // layer, so this set can differ from the translation layers.
                CollectSourceLayerFromEntity(entity, transaction, layers);

                if (entity is BlockReference blockRef)
                {
                    foreach (ObjectId attId in blockRef.AttributeCollection)
                    {
                        if (attId.IsNull || attId.IsErased)
                        {
                            continue;
                        }

                        if (transaction.GetObject(attId, OpenMode.ForRead) is not AttributeReference attRef)
                        {
                            continue;
                        }

                        CollectSourceLayerFromEntity(attRef, transaction, layers);
                    }
                }
            }
        }

        return layers;
    }

    /// <summary>
    /// 切换图源文字所在图层的可见性。
    /// 不会关闭系统层（0 / Defpoints）。
    /// </summary>
    public static int ToggleSourceLayers(Database database, Transaction transaction, bool visible)
    {
        // Same rules as ToggleTranslationLayers, applied to the layers named as SourceLayer in the
        // metadata.
        var sourceLayers = CollectSourceLayers(database, transaction);
        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        var changed = 0;

        foreach (var layerName in sourceLayers)
        {
            // SourceLayer is stored text and may name a layer that is not in the table; such names
            // are skipped.
            if (!layerTable.Has(layerName))
            {
                continue;
            }

            if (!visible && SystemLayers.Contains(layerName))
            {
                continue;
            }

            var layerRecord = (LayerTableRecord)transaction.GetObject(layerTable[layerName], OpenMode.ForRead);
            if (layerRecord.IsOff != !visible)
            {
                layerRecord.UpgradeOpen();
                layerRecord.IsOff = !visible;
                changed++;
            }
        }

        return changed;
    }

    /// <summary>
    /// Adds the metadata's SourceLayer to the set. Entities without metadata, or with a null or
    /// blank SourceLayer, add nothing.
    /// </summary>
    private static void CollectSourceLayerFromEntity(
        Entity entity,
        Transaction transaction,
        HashSet<string> layerNames)
    {
        var meta = TranslationMetaXrecord.Read(entity, transaction);
        if (meta is null || string.IsNullOrWhiteSpace(meta.SourceLayer))
        {
            return;
        }

        layerNames.Add(meta.SourceLayer);
    }

    /// <summary>
    /// 让用户只能看到译文：关闭所有图层，然后只打开翻译层。
    /// 系统层（0 / Defpoints）保持打开。
    /// </summary>
    public static (int Opened, int Closed) ShowOnlyTranslationLayers(
        Database database,
        Transaction transaction)
    {
        var translationLayers = CollectTranslationLayers(database, transaction);
        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        var opened = 0;
        var closed = 0;

        foreach (ObjectId layerId in layerTable)
        {
            var record = (LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForRead);
            var name = record.Name;
            // Contains uses the set's case-insensitive comparer, so a record name differing only
            // by case still matches.
            var isTranslationLayer = translationLayers.Contains(name);

            if (isTranslationLayer)
            {
                // Translation layers are turned on even if they are system layers. Their freeze
                // state is left as it is.
                if (record.IsOff)
                {
                    record.UpgradeOpen();
                    record.IsOff = false;
                    opened++;
                }
            }
            else
            {
                // Non-translation layers that are already off are neither touched nor counted. 0
                // and Defpoints are never switched off here, and they are not switched on either
                // unless they hold translations.
                if (!record.IsOff && !SystemLayers.Contains(name))
                {
                    record.UpgradeOpen();
                    record.IsOff = true;
                    closed++;
                }
            }
        }

        // Example: translations sit on A (off) and B (on), and other layers are C (on), D (off)
        // and 0 (on). A is opened, C is closed, and B, D and 0 are unchanged, giving (1, 1).
        return (opened, closed);
    }

    /// <summary>系统层：这些层不会被任何可见性切换动作误关。</summary>
    private static readonly HashSet<string> SystemLayers = new(StringComparer.OrdinalIgnoreCase)
    {
        "0",
        "Defpoints"
    };
}
