/*
 * Collects translatable text from an AutoCAD drawing and packages it either as an extract_result
 * pipe event or as typed CadTextEntity records. Entity ids come from the editor selection, from a
 * walk over every layout's entities that also descends into block references for their attribute
 * references, or from lists the caller supplies. Both layout walks skip entities that
 * TranslationMetaXrecord flags as translation entities. Each id is then reopened, kept only if it
 * is extractable and has non-blank text, and described by its layer, anchor, extents, style and
 * owning layout. On the event path, translations already written into the drawing are read first
 * and matched by source handle, so entries arrive pre-filled.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using OpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;
using Pelrenor.Core.Documents;
using Pelrenor.Core.Knowledge;
using Pelrenor.Contracts.Pipe;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD;

/// <summary>
/// Holds no state apart from the shared logger. Instance methods build pipe events, while the
/// static methods return ids or typed entities so that callers can chain selection, expansion and
/// extraction.
/// </summary>
public sealed class AutoCadTextExtractor
{
    private static readonly ILogger Log = Serilog.Log.ForContext<AutoCadTextExtractor>();

    /// <summary>
    /// Builds an extract_result event from what the user selected. If the user already has a
    /// selection, that set is used; otherwise the user is prompted for one, and a cancelled prompt
    /// throws instead of returning an empty event.
    /// </summary>
    public PipeEnvelope ExtractSelection(Document document, string sessionId, string requestId)
    {
        Throw.IfNull(document);
        Log.Information("Extract selection starting");
        Editor editor = document.Editor;
        // The implied (pickfirst) selection is not filtered by type, so non-text entities can
        // reach ExtractObjectIds, which drops them.
        PromptSelectionResult selection = editor.SelectImplied();
        if (selection.Status != PromptStatus.OK || selection.Value.Count == 0)
        {
            // This prompt only runs when there is no usable preselection, and it is limited to the
            // entity types in CreateTextSelectionFilter.
            selection = editor.GetSelection(CreateTextSelectionFilter());
        }

        if (selection.Status != PromptStatus.OK)
        {
            throw new InvalidOperationException("No supported text entities were selected.");
        }

        // This is null when the variable is unset. The value goes unchanged to the translation
        // lookup and is trimmed only when it is written into the payload.
        string targetLanguage = Environment.GetEnvironmentVariable("TW_TARGET_LANGUAGE");
        // Existing translations are read in a transaction of their own before ExtractObjectIds
        // opens the extraction transaction.
        Dictionary<string, ExistingTranslationSnapshot> existing = ReadExistingTranslations(document, targetLanguage);
        return ExtractObjectIds(document, selection.Value.GetObjectIds(), sessionId, requestId, existing, targetLanguage);
    }

    /// <summary>
    /// Convenience overload that reads the target language from the same environment variable that
    /// ExtractSelection uses.
    /// </summary>
    public PipeEnvelope ExtractAll(Document document, string sessionId, string requestId)
    {
        string targetLanguage = Environment.GetEnvironmentVariable("TW_TARGET_LANGUAGE");
        return ExtractAll(document, sessionId, requestId, targetLanguage);
    }

    /// <summary>
    /// Walks every layout and sends every extractable text entity and every attribute reference of
    /// a block reference through ExtractObjectIds. It fails early if the drawing has no file name.
    /// </summary>
    public PipeEnvelope ExtractAll(Document document, string sessionId, string requestId, string targetLanguage)
    {
        Throw.IfNull(document);

        // The path is checked before the database walk so that an unsaved drawing fails fast;
        // ExtractObjectIds repeats the same check for its other callers.
        string drawingPath = document.Name;
        if (string.IsNullOrWhiteSpace(drawingPath))
        {
            throw new InvalidOperationException("当前图纸还没有有效的文件路径，请先保存图纸后再提取。");
        }

        Log.Information("Extract all starting, drawing={DrawingName}, targetLang={TargetLang}", Path.GetFileName(drawingPath), targetLanguage ?? "(any)");

        List<ObjectId> objectIds = new List<ObjectId>();
        Database database = document.Database;
        // The pre-fill map is built before the walk and is only used later, when the entries are
        // created.
        Dictionary<string, ExistingTranslationSnapshot> existingTranslations = ReadExistingTranslations(document, targetLanguage);

        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            // The block table holds layout blocks and plain block definitions; only layouts are
            // walked, so entities inside block definitions are never collected.
            foreach (ObjectId layoutId in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
            {
                BlockTableRecord layout = (BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead);
                if (!layout.IsLayout)
                {
                    continue;
                }

                foreach (ObjectId entityId in layout)
                {
                    DBObject dbObject = transaction.GetObject(entityId, OpenMode.ForRead);

                    // Skip translation entities we've authored
                    if (dbObject is Entity entity && Pelrenor.Plugin.AutoCAD.Writeback.TranslationMetaXrecord.IsTranslationEntity(entity, transaction))
                    {
                        continue;
                    }

                    // 1. Top-level entities that are extractable text
                    if (dbObject is Entity dbEntity && CadEntityTextSupport.IsExtractable(dbEntity))
                    {
                        objectIds.Add(entityId);
                        continue;
                    }

                    // 2. Inside block references, pick up attribute references
                    // (AttributeReference objects are owned by the BlockReference, not the BlockTableRecord,
                    // so they never appear in the layout loop — we must descend here.)
                    if (dbObject is BlockReference blockReference)
                    {
                        // A block reference without attributes adds nothing to the list.
                        AddAttributeReferences(blockReference, objectIds);
                    }
                }
            }

            // Nothing was opened for write; committing ends the transaction normally instead of
            // letting disposal abort it.
            transaction.Commit();
        }

        Log.Information("Extract all discovered {Count} text entities (layouts + attributes), pre-filled {TranslationCount} from Xrecords", objectIds.Count, existingTranslations.Count);

        // The collected ObjectId values stay valid after the transaction ends and are reopened
        // inside the new transaction of ExtractObjectIds.
        return ExtractObjectIds(document, objectIds, sessionId, requestId, existingTranslations, targetLanguage);
    }

    /// <summary>
    /// Builds the extract_result event. Each id is reopened; non-entities, non-extractable entities
    /// and blank text are dropped, and each remaining entity becomes an entry with geometry, style,
    /// owner and any pre-filled translation. It throws when nothing remains, so callers never
    /// receive an event with an empty entity list.
    /// </summary>
    public PipeEnvelope ExtractObjectIds(Document document, IEnumerable<ObjectId> objectIds, string sessionId, string requestId, IReadOnlyDictionary<string, ExistingTranslationSnapshot>? existingTranslations = null, string? targetLanguage = null)
    {
        Throw.IfNull(document);
        Throw.IfNull(objectIds);

        string drawingPath = document.Name;
        if (string.IsNullOrWhiteSpace(drawingPath))
        {
            throw new InvalidOperationException("当前图纸还没有有效的文件路径，请先保存图纸后再提取。");
        }

        // TryGetNonEnumeratedCount only reports a count that is available without iterating, so a
        // lazy sequence is not enumerated twice; in every other case the log says unknown.
        Log.Debug("Extracting object IDs to payload (count={Count})", objectIds.TryGetNonEnumeratedCount(out int count) ? count.ToString() : "unknown");

        Database database = document.Database;
        List<object> entries = new List<object>();
        IReadOnlyDictionary<string, ExistingTranslationSnapshot> translations =
            existingTranslations ?? new Dictionary<string, ExistingTranslationSnapshot>(StringComparer.OrdinalIgnoreCase);

        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId objectId in objectIds)
            {
                // Ids that open as non-entity objects are skipped without logging.
                if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity)
                {
                    continue;
                }

                // A null from ReadText becomes an empty string, so the blank check below drops it.
                string text = CadEntityTextSupport.ReadText(entity) ?? string.Empty;
                if (!CadEntityTextSupport.IsExtractable(entity) || string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                entries.Add(CreateEntityPayload(entity, transaction, text, translations));
            }

            // The layer and text style lists cover the whole drawing, not only the layers and
            // styles that the extracted entries use.
            string[] layerNames = ReadLayerNames(database, transaction);
            string[] textStyleNames = ReadTextStyleNames(database, transaction);
            if (entries.Count == 0)
            {
                // Throwing here disposes the transaction without a commit; because nothing was
                // opened for write, no drawing state is affected.
                throw new InvalidOperationException("No supported text entities were extracted.");
            }

            transaction.Commit();
            // The payload is assembled after the commit from values already copied out of the
            // database. The exception is ReadCurrentLayout, which reads a database property
            // directly.
            var payload = new
            {
                sessionId,
                drawingPath,
                targetLanguage = targetLanguage?.Trim() ?? string.Empty,
                layers = layerNames,
                textStyles = textStyleNames,
                document = new
                {
                    fileName = Path.GetFileName(drawingPath),
                    pathHash = CadDrawingIdentity.ComputePathHash(drawingPath),
                    host = "autocad",
                    currentLayout = ReadCurrentLayout(database)
                },
                entities = entries
            };
            return PipeEnvelopeFactory.CreateEvent(requestId, "extract_result", PipeSource.Plugin, payload);
        }
    }

    /// <summary>
    /// DxfCode.Start filters on the DXF type name, and the comma-separated value accepts any of the
    /// four listed types. Dimensions are included because ReadStyle and ReadAnchor handle them as
    /// text carriers.
    /// </summary>
    private static SelectionFilter CreateTextSelectionFilter()
    {
        return new SelectionFilter(new[]
        {
            new TypedValue((int)DxfCode.Start, "TEXT,MTEXT,ATTRIB,DIMENSION")
        });
    }

    /// <summary>
    /// Appends the attribute reference ids of a block reference to the given collection and skips
    /// null ids. The layout walks and ExpandBlockReferences share it, so whether an attribute is
    /// picked up follows the same rule on every path.
    /// </summary>
    private static void AddAttributeReferences(BlockReference blockReference, ICollection<ObjectId> objectIds)
    {
        foreach (ObjectId attributeId in blockReference.AttributeCollection)
        {
            if (!attributeId.IsNull)
            {
                objectIds.Add(attributeId);
            }
        }
    }

    /// <summary>
    /// Runs in the caller's transaction and skips null or erased ids and blank names. Names are
    /// trimmed, de-duplicated ignoring case with the first spelling kept, and sorted by current
    /// culture ignoring case; for example, Walls, "walls " and Annot become [Annot, Walls].
    /// </summary>
    internal static string[] ReadLayerNames(Database database, Transaction transaction)
    {
        List<string> layerNames = new List<string>();
        LayerTable layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        foreach (ObjectId layerId in layerTable)
        {
            if (layerId.IsNull || layerId.IsErased)
            {
                continue;
            }

            LayerTableRecord? layer = transaction.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
            if (layer is not null && !string.IsNullOrWhiteSpace(layer.Name))
            {
                layerNames.Add(layer.Name.Trim());
            }
        }

        return layerNames
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static x => x, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Uses the same skipping, trimming, de-duplication and ordering as ReadLayerNames, applied to
    /// the text style table.
    /// </summary>
    internal static string[] ReadTextStyleNames(Database database, Transaction transaction)
    {
        List<string> textStyleNames = new List<string>();
        TextStyleTable textStyleTable = (TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead);
        foreach (ObjectId styleId in textStyleTable)
        {
            if (styleId.IsNull || styleId.IsErased)
            {
                continue;
            }

            TextStyleTableRecord? style = transaction.GetObject(styleId, OpenMode.ForRead) as TextStyleTableRecord;
            if (style is not null && !string.IsNullOrWhiteSpace(style.Name))
            {
                textStyleNames.Add(style.Name.Trim());
            }
        }

        return textStyleNames
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static x => x, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Builds one anonymous payload entry. originalText and normalizedText both hold the raw text,
    /// and placeholders is always empty here; BuildCadEntity is the path that splits out
    /// placeholder tokens.
    /// </summary>
    private static object CreateEntityPayload(
        Entity entity,
        Transaction transaction,
        string text,
        IReadOnlyDictionary<string, ExistingTranslationSnapshot> existingTranslations)
    {
        object layer = ReadLayer(entity, transaction);
        object anchor = ReadAnchor(entity);
        object extents = ReadExtents(entity);
        object style = ReadStyle(entity);
        OwnerContext owner = ReadOwnerContext(entity, transaction);

        // The handle string serves as both the bare handle field and the key for the pre-fill
        // lookup; the lookup ignores case when the map came from ReadExistingTranslations or the
        // default above.
        string handleHex = entity.Handle.ToString();
        // A snapshot with blank target text counts as absent, so both target fields then become
        // empty strings, never null.
        bool hasExisting = existingTranslations.TryGetValue(handleHex, out ExistingTranslationSnapshot? existing) &&
                           !string.IsNullOrWhiteSpace(existing.TargetText);

        return new
        {
            id = $"handle_{entity.Handle}",
            handle = handleHex,
            entityType = entity.GetType().Name,
            space = owner.Space,
            layoutName = owner.LayoutName,
            parentHandle = owner.ParentHandle,
            parentType = owner.ParentType,
            layer,
            anchor,
            extents,
            style,
            originalText = text,
            normalizedText = text,
            targetText = hasExisting ? existing!.TargetText : string.Empty,
            targetSourceFingerprint = hasExisting ? existing!.TargetSourceFingerprint : string.Empty,
            placeholders = Array.Empty<object>()
        };
    }

    /// <summary>
    /// Resolves which layout an entity belongs to. An entity owned directly by a layout block
    /// reports that layout with empty parent fields. An attribute reference is owned by its block
    /// reference, so the layout is taken from one level higher and the reference's handle is
    /// recorded as the parent.
    /// </summary>
    private static OwnerContext ReadOwnerContext(Entity entity, Transaction transaction)
    {
        DBObject owner = transaction.GetObject(entity.OwnerId, OpenMode.ForRead);

        // Case 1: top-level entity inside modelspace or paperspace block
        if (owner is BlockTableRecord blockTableRecord)
        {
            return CreateOwnerContext(blockTableRecord, parentHandle: string.Empty, parentType: string.Empty);
        }

        // Case 2: attribute reference owned by a block reference; report the layout holding the block
        if (owner is BlockReference blockReference)
        {
            // The block reference's owner is assumed to be a block table record; the cast is what
            // resolves it.
            BlockTableRecord layout = (BlockTableRecord)transaction.GetObject(blockReference.OwnerId, OpenMode.ForRead);
            return CreateOwnerContext(layout, blockReference.Handle.ToString(), "BlockReference");
        }

        // Any other owner gives space unknown, with the owner's type name used as both the layout
        // name and the parent type.
        Log.Debug("Unknown owner type {OwnerType} for entity, using 'unknown' space", owner.GetType().Name);
        return new OwnerContext("unknown", owner.GetType().Name, string.Empty, owner.GetType().Name);
    }

    /// <summary>
    /// Space is model only for the model space block, compared ignoring case; every other block
    /// record, including each paper space layout, reports paper.
    /// </summary>
    private static OwnerContext CreateOwnerContext(BlockTableRecord blockTableRecord, string parentHandle, string parentType)
    {
        return new OwnerContext(
            blockTableRecord.Name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase) ? "model" : "paper",
            blockTableRecord.Name,
            parentHandle,
            parentType);
    }

    /// <summary>
    /// The color comes from the entity, not the layer, so an entity set to follow its layer reports
    /// that setting instead of the layer's color. visible reflects only the layer's off flag.
    /// </summary>
    private static object ReadLayer(Entity entity, Transaction transaction)
    {
        LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead);
        return new { name = layer.Name, color = entity.Color.ToString(), locked = layer.IsLocked, visible = !layer.IsOff };
    }

    /// <summary>
    /// The AttributeReference arm comes before DBText because attribute references derive from
    /// DBText. Dimensions report their text rotation, and other types report 0. The normal is
    /// always reported as +Z, whatever the entity's own normal.
    /// </summary>
    private static object ReadAnchor(Entity entity)
    {
        Point3d point = ReadAnchorPoint(entity);
        double rotation = entity switch
        {
            AttributeReference attributeReference => attributeReference.Rotation,
            DBText text => text.Rotation,
            MText mtext => mtext.Rotation,
            Dimension dimension => dimension.TextRotation,
            _ => 0.0
        };

        return new { x = point.X, y = point.Y, z = point.Z, rotation, normal = new[] { 0.0, 0.0, 1.0 } };
    }

    /// <summary>
    /// GeometricExtents can throw for entities whose bounds cannot be computed. The fallback is a
    /// zero-size box at the anchor point; for example, an anchor at (10, 5, 0) gives min and max
    /// both equal to (10, 5, 0).
    /// </summary>
    private static object ReadExtents(Entity entity)
    {
        try
        {
            Extents3d extents = entity.GeometricExtents;
            return new { minX = extents.MinPoint.X, minY = extents.MinPoint.Y, minZ = extents.MinPoint.Z, maxX = extents.MaxPoint.X, maxY = extents.MaxPoint.Y, maxZ = extents.MaxPoint.Z };
        }
        catch (Exception)
        {
            Log.Debug("GeometricExtents failed for {EntityType}, falling back to anchor point", entity.GetType().Name);
            Point3d point = ReadAnchorPoint(entity);
            return new { minX = point.X, minY = point.Y, minZ = point.Z, maxX = point.X, maxY = point.Y, maxZ = point.Z };
        }
    }

    /// <summary>
    /// Picks the point where each text kind is placed. Types other than the four handled here fall
    /// back to the origin, which also makes their fallback extents sit at the origin.
    /// </summary>
    private static Point3d ReadAnchorPoint(Entity entity)
    {
        return entity switch
        {
            AttributeReference attributeReference => attributeReference.Position,
            DBText text => text.Position,
            MText mtext => mtext.Location,
            Dimension dimension => dimension.TextPosition,
            _ => Point3d.Origin
        };
    }

    /// <summary>
    /// Reads style fields per type. MText and dimensions report a width factor of 1.0. Dimensions
    /// take their height and color from Dimtxt and Dimclrt and put the dimension style name in
    /// styleName. alignment holds the enum that fits each type: horizontal mode, MText attachment
    /// or dimension text attachment.
    /// </summary>
    private static object ReadStyle(Entity entity)
    {
        return entity switch
        {
            AttributeReference attributeReference => new
            {
                styleName = attributeReference.TextStyleName,
                height = attributeReference.Height,
                widthFactor = attributeReference.WidthFactor,
                color = attributeReference.Color.ToString(),
                alignment = attributeReference.HorizontalMode.ToString()
            },
            DBText text => new
            {
                styleName = text.TextStyleName,
                height = text.Height,
                widthFactor = text.WidthFactor,
                color = text.Color.ToString(),
                alignment = text.HorizontalMode.ToString()
            },
            MText mtext => new
            {
                styleName = mtext.TextStyleName,
                height = mtext.TextHeight,
                widthFactor = 1.0,
                color = mtext.Color.ToString(),
                alignment = mtext.Attachment.ToString()
            },
            Dimension dimension => new
            {
                styleName = dimension.DimensionStyleName,
                height = dimension.Dimtxt,
                widthFactor = 1.0,
                color = dimension.Dimclrt.ToString(),
                alignment = dimension.TextAttachment.ToString()
            },
            _ => new
            {
                styleName = string.Empty,
                height = 0.0,
                widthFactor = 1.0,
                color = entity.Color.ToString(),
                alignment = string.Empty
            }
        };
    }

    /// <summary>
    /// TileMode is true while the model tab is active. Any paper layout reports Paper, without
    /// naming which one.
    /// </summary>
    private static string ReadCurrentLayout(Database database)
    {
        return database.TileMode ? "Model" : "Paper";
    }

    /// <summary>
    /// Scans all layouts (Model + Paper) for translation entities with a translation-meta Xrecord whose
    /// target language matches <paramref name="targetLanguage"/>. Returns a map:
    /// source handle -> ExistingTranslationSnapshot { TargetText }, used to pre-fill extracted
    /// entries with the translations already present in the drawing.
    /// </summary>
    public static Dictionary<string, ExistingTranslationSnapshot> ReadExistingTranslations(Document document, string? targetLanguage = null)
    {
        // Keys ignore case. When several translation entities name the same source, the one met
        // last in layout and entity order overwrites the earlier ones.
        Dictionary<string, ExistingTranslationSnapshot> result = new(StringComparer.OrdinalIgnoreCase);
        Database database = document.Database;

        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId layoutId in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
            {
                BlockTableRecord layout = (BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead);
                if (!layout.IsLayout)
                {
                    continue;
                }

                foreach (ObjectId entityId in layout)
                {
                    if (transaction.GetObject(entityId, OpenMode.ForRead) is not Entity entity)
                    {
                        continue;
                    }

                    // Only translation entities have Xrecords we care about
                    if (!Pelrenor.Plugin.AutoCAD.Writeback.TranslationMetaXrecord.IsTranslationEntity(entity, transaction))
                    {
                        continue;
                    }

                    Pelrenor.Plugin.AutoCAD.Writeback.TranslationMeta? meta =
                        Pelrenor.Plugin.AutoCAD.Writeback.TranslationMetaXrecord.Read(entity, transaction);

                    // Entities with no meta record or a blank primary source handle are skipped
                    // before the language test.
                    if (meta is null || string.IsNullOrWhiteSpace(meta.SourceHandle))
                    {
                        continue;
                    }

                    // Only translations that LanguageMatcher accepts for the requested language
                    // feed the pre-fill.
                    if (!LanguageMatcher.IsMatch(targetLanguage, meta.TargetLanguage))
                    {
                        continue;
                    }

                    // The translated text is read from the translation entity itself, not from its
                    // meta record, so the pre-fill reflects the entity's current content.
                    string rawTarget = CadEntityTextSupport.ReadText(entity) ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(rawTarget))
                    {
                        continue;
                    }

                    ExistingTranslationTextNormalizer.Result normalized =
                        ExistingTranslationTextNormalizer.Normalize(entity.GetType().Name, rawTarget);

                    // Non-empty raw but empty normalized = the writeback wrote something that no
                    // longer renders as visible text (e.g. only formatting blocks). Don't treat
                    // it as already translated.
                    if (!normalized.HasVisibleText)
                    {
                        Log.Warning("Ignoring translation entity {Handle}: raw target was non-empty but contained no visible text after normalization", entity.Handle);
                        continue;
                    }

                    IReadOnlyList<string> sourceHandles = meta.GetSourceHandles();

                    // The translated-source fingerprint is only paired with the source when
                    // this translation entity covers exactly one source.
                    string? perSourceFingerprint = sourceHandles.Count == 1
                        ? meta.TranslatedSourceFingerprint
                        : string.Empty;

                    // One snapshot instance is shared by all source handles of a multi-source
                    // translation. For example, sources 2A and 2B both map to the same text with
                    // an empty fingerprint.
                    ExistingTranslationSnapshot snapshot = new(normalized.NormalizedText, perSourceFingerprint);
                    foreach (string sourceHandle in sourceHandles)
                    {
                        // The indexer overwrites, so a duplicate source handle replaces the
                        // earlier entry instead of throwing.
                        result[sourceHandle] = snapshot;
                    }
                }
            }

            transaction.Commit();
        }

        return result;
    }

    /// <summary>
    /// Typed counterpart of ExtractObjectIds. It also skips translation entities, splits the text
    /// into normalized text and placeholder tokens, and returns a possibly empty list instead of
    /// throwing. Output order follows input order.
    /// </summary>
    public static IReadOnlyList<CadTextEntity> ExtractEntities(Document document, IEnumerable<ObjectId> objectIds)
    {
        Throw.IfNull(document);
        Throw.IfNull(objectIds);

        Database database = document.Database;
        List<CadTextEntity> entities = new();

        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId objectId in objectIds)
            {
                if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity)
                {
                    continue;
                }

                if (Pelrenor.Plugin.AutoCAD.Writeback.TranslationMetaXrecord.IsTranslationEntity(entity, transaction))
                {
                    continue;
                }

                string text = CadEntityTextSupport.ReadText(entity) ?? string.Empty;
                if (!CadEntityTextSupport.IsExtractable(entity) || string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                entities.Add(BuildCadEntity(entity, transaction, text));
            }

            transaction.Commit();
            return entities;
        }
    }

    /// <summary>
    /// The default overload includes attribute references inside block references.
    /// </summary>
    public static IReadOnlyList<ObjectId> CollectAllTextObjectIds(Document document)
    {
        return CollectAllTextObjectIds(document, includeBlockAttributes: true);
    }

    /// <summary>
    /// Walks the drawing's layouts and returns every extractable text entity, skipping
    /// translation entities. When <paramref name="includeBlockAttributes"/> is false,
    /// attribute references inside block references are not collected.
    /// </summary>
    public static IReadOnlyList<ObjectId> CollectAllTextObjectIds(Document document, bool includeBlockAttributes)
    {
        List<ObjectId> objectIds = new();
        Database database = document.Database;

        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId layoutId in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
            {
                BlockTableRecord layout = (BlockTableRecord)transaction.GetObject(layoutId, OpenMode.ForRead);
                if (!layout.IsLayout)
                {
                    continue;
                }

                foreach (ObjectId entityId in layout)
                {
                    DBObject dbObject = transaction.GetObject(entityId, OpenMode.ForRead);

                    if (dbObject is Entity entity && Pelrenor.Plugin.AutoCAD.Writeback.TranslationMetaXrecord.IsTranslationEntity(entity, transaction))
                    {
                        continue;
                    }

                    if (dbObject is Entity dbEntity && CadEntityTextSupport.IsExtractable(dbEntity))
                    {
                        objectIds.Add(entityId);
                        continue;
                    }

                    // AttributeReferences are owned by BlockReferences, not BlockTableRecords,
                    // so the layout-foreach loop alone never sees them. Optionally descend into
                    // block references to surface their attributes.
                    if (includeBlockAttributes && dbObject is BlockReference blockReference)
                    {
                        AddAttributeReferences(blockReference, objectIds);
                    }
                }
            }

            transaction.Commit();
            // The list is returned after the commit; ObjectId values remain usable outside the
            // transaction, unlike the objects it opened.
            return objectIds;
        }
    }

    /// <summary>
    /// Prompts without a type filter, so any entities, including block references, can come back. A
    /// cancelled or empty selection yields an empty list instead of an exception, and the type
    /// filtering happens in whichever extracting method later receives the ids.
    /// </summary>
    public static IReadOnlyList<ObjectId> CollectWindowSelection(Document document)
    {
        PromptSelectionResult selection = document.Editor.GetSelection();
        if (selection.Status != PromptStatus.OK || selection.Value.Count == 0)
        {
            return Array.Empty<ObjectId>();
        }

        return selection.Value.GetObjectIds();
    }

    /// <summary>
    /// Replaces each block reference id in place with its attribute reference ids and passes every
    /// other id through unchanged, including ids of non-text objects. A block with no attributes
    /// disappears; for example, [text, block with two attributes, block with none] becomes [text,
    /// attr1, attr2].
    /// </summary>
    public static IReadOnlyList<ObjectId> ExpandBlockReferences(Document document, IEnumerable<ObjectId> objectIds)
    {
        Throw.IfNull(document);
        Throw.IfNull(objectIds);

        List<ObjectId> expanded = new();
        Database database = document.Database;

        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId objectId in objectIds)
            {
                if (transaction.GetObject(objectId, OpenMode.ForRead) is BlockReference blockRef)
                {
                    AddAttributeReferences(blockRef, expanded);
                }
                else
                {
                    expanded.Add(objectId);
                }
            }

            transaction.Commit();
            return expanded;
        }
    }

    /// <summary>
    /// Compared with CreateEntityPayload, this record carries no parent handle, parent type or
    /// translation fields. Its normalized text and placeholder tokens come from
    /// ExtractForTranslation instead of copying the raw text.
    /// </summary>
    private static CadTextEntity BuildCadEntity(Entity entity, Transaction transaction, string text)
    {
        LayerSnapshot layer = ReadLayerSnapshot(entity, transaction);
        AnchorSnapshot anchor = ReadAnchorSnapshot(entity);
        BoundingBoxSnapshot extents = ReadExtentsSnapshot(entity);
        TextStyleSnapshot style = ReadStyleSnapshot(entity);
        OwnerContext owner = ReadOwnerContext(entity, transaction);

        (string normalizedText, IReadOnlyList<PlaceholderToken> tokens) =
            CadEntityTextSupport.ExtractForTranslation(entity, text);

        return new CadTextEntity(
            EntityId: $"handle_{entity.Handle}",
            ObjectHandle: entity.Handle.ToString(),
            ObjectType: entity.GetType().Name,
            Space: owner.Space,
            LayoutName: owner.LayoutName,
            Layer: layer,
            Anchor: anchor,
            BoundingBox: extents,
            Style: style,
            SourceText: text,
            NormalizedText: normalizedText,
            Placeholders: tokens);
    }

    private static LayerSnapshot ReadLayerSnapshot(Entity entity, Transaction transaction)
    {
        LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead);
        return new LayerSnapshot(layer.Name, entity.Color.ToString(), layer.IsLocked, !layer.IsOff);
    }

    /// <summary>
    /// Matches ReadAnchor except that it has no Dimension arm, so dimensions report a rotation of 0
    /// here.
    /// </summary>
    private static AnchorSnapshot ReadAnchorSnapshot(Entity entity)
    {
        Point3d point = ReadAnchorPoint(entity);
        double rotation = entity switch
        {
            AttributeReference attributeReference => attributeReference.Rotation,
            DBText text => text.Rotation,
            MText mtext => mtext.Rotation,
            _ => 0.0
        };

        return new AnchorSnapshot(point.X, point.Y, point.Z, rotation, new[] { 0.0, 0.0, 1.0 });
    }

    /// <summary>
    /// Uses the same anchor-point fallback as ReadExtents, without logging; the bare catch takes
    /// any exception.
    /// </summary>
    private static BoundingBoxSnapshot ReadExtentsSnapshot(Entity entity)
    {
        try
        {
            Extents3d extents = entity.GeometricExtents;
            return new BoundingBoxSnapshot(
                extents.MinPoint.X, extents.MinPoint.Y, extents.MinPoint.Z,
                extents.MaxPoint.X, extents.MaxPoint.Y, extents.MaxPoint.Z);
        }
        catch
        {
            Point3d point = ReadAnchorPoint(entity);
            return new BoundingBoxSnapshot(point.X, point.Y, point.Z, point.X, point.Y, point.Z);
        }
    }

    /// <summary>
    /// Mirrors ReadStyle field by field, with the same per-type rules, but produces a typed record.
    /// </summary>
    private static TextStyleSnapshot ReadStyleSnapshot(Entity entity)
    {
        return entity switch
        {
            AttributeReference attributeReference => new TextStyleSnapshot(
                attributeReference.TextStyleName,
                attributeReference.Height,
                attributeReference.WidthFactor,
                attributeReference.Color.ToString(),
                attributeReference.HorizontalMode.ToString()),
            DBText text => new TextStyleSnapshot(
                text.TextStyleName,
                text.Height,
                text.WidthFactor,
                text.Color.ToString(),
                text.HorizontalMode.ToString()),
            MText mtext => new TextStyleSnapshot(
                mtext.TextStyleName,
                mtext.TextHeight,
                1.0,
                mtext.Color.ToString(),
                mtext.Attachment.ToString()),
            Dimension dimension => new TextStyleSnapshot(
                dimension.DimensionStyleName,
                dimension.Dimtxt,
                1.0,
                dimension.Dimclrt.ToString(),
                dimension.TextAttachment.ToString()),
            _ => new TextStyleSnapshot(
                string.Empty,
                0.0,
                1.0,
                entity.Color.ToString(),
                string.Empty)
        };
    }

    /// <summary>
    /// Space is model, paper or unknown. ParentHandle and ParentType are empty for entities that a
    /// layout owns directly.
    /// </summary>
    private sealed record OwnerContext(string Space, string LayoutName, string ParentHandle, string ParentType);
}
