/*
 * Copies a source entity's colour onto a translation entity in one of three ways. Mode
 * "translation_layer" resets the target, and the text, dimension-line and extension-line colours
 * of a dimension, to ByLayer. Without consolidation, the source layer's colour is written onto the
 * target's own layer and the entity colours are copied as assigned. With consolidation, ByLayer
 * and ByBlock are resolved into the colour actually displayed and fixed on the target. Resolution
 * follows owning block references through ResolveDisplayColor for up to 8 levels.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Core.Writeback;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

internal static class TranslationColorController
{
    public static void Apply(
        Entity source,
        Entity target,
        string colorMode,
        bool consolidateTargetLayer,
        Database database,
        Transaction transaction)
    {
        // Source and target are the same object in the in-place case, so there is nothing to copy.
        // Null ids are excluded from this check, so two entities without ids still proceed.
        if (source.ObjectId == target.ObjectId && !source.ObjectId.IsNull)
        {
            return;
        }

        if (string.Equals(
            TranslationColorModes.Normalize(colorMode),
            "translation_layer",
            StringComparison.Ordinal))
        {
            ApplyTranslationLayerColor(target);
            return;
        }

        if (!consolidateTargetLayer)
        {
            // The layer colour is set first, so a ByLayer colour copied by the next call displays
            // like the source.
            CopySourceLayerColor(source, target, database, transaction);
            CopySourceColorSemantics(source, target, transaction);
            return;
        }

        // The target may sit on a shared layer, so a concrete colour is stored. For example, a
        // ByLayer source on a layer coloured index 1 gives the target index 1 explicitly.
        target.Color = ResolveDisplayColor(source, source.Color, transaction);
        if (source is Dimension sourceDimension && target is Dimension targetDimension)
        {
            targetDimension.Dimclrt = ResolveDimensionComponentColor(
                sourceDimension,
                sourceDimension.Dimclrt,
                transaction);
            targetDimension.Dimclrd = ResolveDimensionComponentColor(
                sourceDimension,
                sourceDimension.Dimclrd,
                transaction);
            targetDimension.Dimclre = ResolveDimensionComponentColor(
                sourceDimension,
                sourceDimension.Dimclre,
                transaction);
        }
    }

    private static void ApplyTranslationLayerColor(Entity target)
    {
        target.Color = ByLayerColor();
        if (target is Dimension dimension)
        {
            dimension.Dimclrt = ByLayerColor();
            dimension.Dimclrd = ByLayerColor();
            dimension.Dimclre = ByLayerColor();
        }
    }

    private static void CopySourceLayerColor(
        Entity source,
        Entity target,
        Database database,
        Transaction transaction)
    {
        // The target layer is looked up by name. If it is absent, nothing is copied, not even the
        // entity colours, because the caller's next step is separate.
        var sourceLayer = (LayerTableRecord)transaction.GetObject(source.LayerId, OpenMode.ForRead);
        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (!layerTable.Has(target.Layer))
        {
            return;
        }

        var targetLayer = (LayerTableRecord)transaction.GetObject(layerTable[target.Layer], OpenMode.ForRead);
        // The layer is upgraded only when it is not already writable. Every entity on that layer
        // changes colour with it.
        if (!targetLayer.IsWriteEnabled)
        {
            targetLayer.UpgradeOpen();
        }

        targetLayer.Color = sourceLayer.Color;
    }

    private static void CopySourceColorSemantics(
        Entity source,
        Entity target,
        Transaction transaction)
    {
        // An attribute reference's ByLayer or ByBlock depends on its owning block reference, which
        // the target does not share, so its displayed colour is resolved instead.
        target.Color = source is AttributeReference
            ? ResolveDisplayColor(source, source.Color, transaction)
            : source.Color;
        if (source is Dimension sourceDimension && target is Dimension targetDimension)
        {
            // Dimension component colours are copied as assigned, ByLayer and ByBlock included.
            targetDimension.Dimclrt = sourceDimension.Dimclrt;
            targetDimension.Dimclrd = sourceDimension.Dimclrd;
            targetDimension.Dimclre = sourceDimension.Dimclre;
        }
    }

    /// <summary>
    /// A ByBlock dimension component shows the dimension's own colour, so that colour is resolved.
    /// A ByLayer component resolves through the dimension's layer, and an explicit colour is
    /// returned unchanged.
    /// </summary>
    private static Color ResolveDimensionComponentColor(
        Dimension source,
        Color assignedColor,
        Transaction transaction)
    {
        if (assignedColor.ColorMethod == ColorMethod.ByLayer)
        {
            return ResolveDisplayColor(source, assignedColor, transaction);
        }

        if (assignedColor.ColorMethod == ColorMethod.ByBlock)
        {
            return ResolveDisplayColor(source, source.Color, transaction);
        }

        return assignedColor;
    }

    /// <summary>
    /// The depth parameter caps recursion through owners at 8 levels. Beyond that limit, a ByBlock
    /// colour is returned unresolved and a ByLayer colour falls back to its layer.
    /// </summary>
    private static Color ResolveDisplayColor(
        Entity entity,
        Color assignedColor,
        Transaction transaction,
        int depth = 0)
    {
        if (assignedColor.ColorMethod == ColorMethod.ByLayer)
        {
            var layer = (LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead);
            // On layer "0", ByLayer follows the owning block reference, as for an attribute
            // reference, so the reference's own colour is resolved.
            if (string.Equals(layer.Name, "0", StringComparison.OrdinalIgnoreCase) && depth < 8)
            {
                try
                {
                    if (transaction.GetObject(entity.OwnerId, OpenMode.ForRead) is BlockReference reference)
                    {
                        return ResolveDisplayColor(reference, reference.Color, transaction, depth + 1);
                    }
                }
                catch
                {
                    // Fall back to the layer 0 display color when the owner is unavailable.
                }
            }

            return layer.Color;
        }

        if (assignedColor.ColorMethod != ColorMethod.ByBlock || depth >= 8)
        {
            return assignedColor;
        }

        try
        {
            if (transaction.GetObject(entity.OwnerId, OpenMode.ForRead) is BlockReference reference)
            {
                return ResolveDisplayColor(reference, reference.Color, transaction, depth + 1);
            }
        }
        catch
        {
            // Inherit the deterministic layer display color.
        }

        // When ByBlock has no owning block reference, for example an entity in model space, or the
        // owner cannot be read, the entity's layer colour is used.
        return ReadLayerColor(entity, transaction);
    }

    private static Color ReadLayerColor(Entity entity, Transaction transaction) =>
        ((LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead)).Color;

    /// <summary>
    /// Colour index 256 is the ByLayer index.
    /// </summary>
    private static Color ByLayerColor() =>
        Color.FromColorIndex(ColorMethod.ByLayer, 256);
}
