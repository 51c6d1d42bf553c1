/*
 * Scans every layout block of a drawing, including attributes of block references placed there,
 * and builds one snapshot for each entity that carries translation metadata and readable text. For
 * each entity it splits the raw text into editable text and placeholders by entity type, collects
 * the source text for display, and computes a source fingerprint. All of this happens inside one
 * transaction that opens objects only for read. Entities that fail to read are logged and skipped,
 * and the result is sorted by layout, layer and numeric handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Serilog;
using Pelrenor.Core.Documents;
using Pelrenor.Core.Translation;
using Pelrenor.Plugin.AutoCAD.Writeback;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

/// <summary>扫描当前图纸并恢复完整回写入口上下文，必须在 AutoCAD 主线程调用。</summary>
internal sealed class TranslationEntityReader
{
    private static readonly ILogger Log = Serilog.Log.ForContext<TranslationEntityReader>();

    public IReadOnlyList<TranslationEditSnapshot> ReadAll(Document document)
    {
        Throw.IfNull(document, nameof(document));
        List<TranslationEditSnapshot> snapshots = [];
        Database database = document.Database;
        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId layoutId in blockTable)
        {
            BlockTableRecord layoutBlock = (BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead);
            // Entities inside block definitions are not scanned. Only the attributes of block
            // references placed in a layout are reached.
            if (!layoutBlock.IsLayout)
            {
                continue;
            }
            foreach (ObjectId entityId in layoutBlock)
            {
                if (transaction.GetObject(entityId, OpenMode.ForRead) is not Entity entity)
                {
                    continue;
                }
                TryAddSnapshot(entity, transaction, database, snapshots);
                if (entity is BlockReference blockReference)
                {
                    foreach (ObjectId attributeId in blockReference.AttributeCollection)
                    {
                        // Null attribute ids are skipped before GetObject is called.
                        if (attributeId.IsNull)
                        {
                            continue;
                        }
                        if (transaction.GetObject(attributeId, OpenMode.ForRead) is Entity attribute)
                        {
                            TryAddSnapshot(attribute, transaction, database, snapshots);
                        }
                    }
                }
            }
        }
        // Every object was opened for read; committing ends the transaction before the snapshots
        // are sorted.
        transaction.Commit();
        // Handles are compared as hex numbers, so "A" (10) sorts before "1F" (31), which plain
        // string order would reverse. Handles that fail to parse map to long.MaxValue and sort
        // last within their layer.
        return snapshots
            .OrderBy(snapshot => snapshot.LayoutName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(snapshot => snapshot.TargetLayer, StringComparer.OrdinalIgnoreCase)
            .ThenBy(snapshot => ParseHandle(snapshot.TargetHandle))
            .ToArray();
    }

    private static void TryAddSnapshot(
        Entity entity,
        Transaction transaction,
        Database database,
        ICollection<TranslationEditSnapshot> snapshots)
    {
        // Any exception skips only this entity, so one damaged object does not stop the scan.
        try
        {
            TranslationMeta? meta = TranslationMetaXrecord.Read(entity, transaction);
            // Entities without translation metadata are not edit targets. Entities with no
            // readable text are also left out.
            if (meta is null)
            {
                return;
            }
            string? rawText = ReadText(entity);
            if (rawText is null)
            {
                return;
            }
            (string editableText, IReadOnlyList<PlaceholderToken> placeholders) = ExtractEditableText(entity, rawText);
            IReadOnlyList<string> sourceHandles = meta.GetSourceHandles();
            string sourceFingerprint = ResolveCurrentSourceFingerprint(sourceHandles, entity, meta, database, transaction);
            List<string> sourceTexts = [];
            foreach (string sourceHandle in sourceHandles)
            {
                string? sourceText = TryReadSourceText(sourceHandle, entity, meta, database, transaction);
                if (!string.IsNullOrWhiteSpace(sourceText))
                {
                    sourceTexts.Add(sourceText);
                }
            }
            // If no source entity yields text, the source text stored in the metadata is shown
            // instead.
            if (sourceTexts.Count == 0 && !string.IsNullOrWhiteSpace(meta.SourceText))
            {
                sourceTexts.Add(PrepareSourceForDisplay(meta.SourceText, entity));
            }
            LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead);
            snapshots.Add(new TranslationEditSnapshot(
                entity.Handle.ToString(),
                entity.GetType().Name,
                layer.Name,
                ResolveLayoutName(entity, transaction),
                meta.TargetLanguage,
                sourceHandles,
                string.Join(Environment.NewLine, sourceTexts),
                rawText,
                editableText,
                placeholders,
                sourceFingerprint,
                meta));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Skipping unreadable translation entity {Handle}", entity.Handle);
        }
    }

    /// <summary>
    /// Returns display text for one source handle. It returns empty when the handle does not
    /// resolve to a live entity or that entity has no text.
    /// </summary>
    private static string? TryReadSourceText(
        string sourceHandle,
        Entity targetEntity,
        TranslationMeta meta,
        Database database,
        Transaction transaction)
    {
        if (!TryResolveObjectId(database, sourceHandle, out ObjectId sourceId))
        {
            return string.Empty;
        }
        // When the target is its own source, its text is now the translation, so the original text
        // saved in the metadata is shown.
        if (sourceId == targetEntity.ObjectId)
        {
            return PrepareSourceForDisplay(meta.SourceText, targetEntity);
        }
        if (transaction.GetObject(sourceId, OpenMode.ForRead) is not Entity sourceEntity)
        {
            return string.Empty;
        }
        string? sourceRawText = ReadText(sourceEntity);
        return sourceRawText is null ? string.Empty : PrepareSourceForDisplay(sourceRawText, sourceEntity);
    }

    /// <summary>
    /// A fingerprint is produced only when there is exactly one source. Zero or several sources, or
    /// a handle that does not resolve, give an empty string.
    /// </summary>
    private static string ResolveCurrentSourceFingerprint(
        IReadOnlyList<string> sourceHandles,
        Entity targetEntity,
        TranslationMeta meta,
        Database database,
        Transaction transaction)
    {
        if (sourceHandles.Count != 1 || !TryResolveObjectId(database, sourceHandles[0], out ObjectId sourceId))
        {
            return string.Empty;
        }
        // For a self-translated entity the current text is the translation, so the fingerprint
        // recorded at translation time is returned.
        if (sourceId == targetEntity.ObjectId)
        {
            return meta.TranslatedSourceFingerprint;
        }
        if (transaction.GetObject(sourceId, OpenMode.ForRead) is not Entity sourceEntity)
        {
            return string.Empty;
        }
        // Otherwise the fingerprint is computed from the source's present raw text, so it reflects
        // any edit made to the source since translation.
        string? sourceRawText = ReadText(sourceEntity);
        return sourceRawText is null ? string.Empty : TranslationResultSafety.ComputeSourceFingerprint(sourceRawText);
    }

    private static string PrepareSourceForDisplay(string rawText, Entity entity)
    {
        // Source text is cleaned the same way as target text, and the source entity's type picks
        // the extractor.
        return string.IsNullOrEmpty(rawText) ? string.Empty : ExtractEditableText(entity, rawText).EditableText;
    }

    /// <summary>
    /// Dimensions and MText have their format markup split out into placeholders. Other text passes
    /// through unchanged with no placeholders.
    /// </summary>
    private static (string EditableText, IReadOnlyList<PlaceholderToken> Placeholders) ExtractEditableText(Entity entity, string rawText)
    {
        if (entity is Dimension)
        {
            return DimensionTextProtector.Extract(rawText);
        }
        if (entity is MText)
        {
            return MTextFormatProtector.Extract(rawText);
        }
        return (rawText, Array.Empty<PlaceholderToken>());
    }

    internal static string? ReadText(Entity entity) => CadEntityTextSupport.ReadText(entity);

    internal static string ResolveLayoutName(Entity entity, Transaction transaction)
    {
        // An attribute is owned by its block reference, so one more step up reaches the layout
        // block that holds the reference.
        DBObject owner = transaction.GetObject(entity.OwnerId, OpenMode.ForRead);
        if (owner is BlockReference blockReference)
        {
            owner = transaction.GetObject(blockReference.OwnerId, OpenMode.ForRead);
        }
        if (owner is BlockTableRecord block && !block.LayoutId.IsNull)
        {
            Layout layout = (Layout)transaction.GetObject(block.LayoutId, OpenMode.ForRead);
            return layout.LayoutName;
        }
        // Empty when the owner is not a layout block.
        return string.Empty;
    }

    internal static bool TryResolveObjectId(Database database, string? handleText, out ObjectId objectId)
    {
        objectId = ObjectId.Null;
        // Handles are hex strings; blank or non-hex input fails before the database is queried.
        if (string.IsNullOrWhiteSpace(handleText) || !long.TryParse(handleText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value))
        {
            return false;
        }
        // Also fails when the handle is unknown or its object is erased.
        return database.TryGetObjectId(new Handle(value), out objectId) && !objectId.IsNull && !objectId.IsErased;
    }

    private static long ParseHandle(string handleText)
    {
        return long.TryParse(handleText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)
            ? value
            : long.MaxValue;
    }
}
