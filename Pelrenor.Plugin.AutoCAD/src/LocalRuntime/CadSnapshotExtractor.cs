/*
 * Builds a read-only snapshot of the translatable text in an AutoCAD drawing, together with seed
 * units for translation. CollectAllSupported or ExpandSelection produce the object ids, and
 * Extract consumes them. Extract works in two passes. The first pass filters each entity and
 * records its text, owner, layer, geometry and style as a source. The second pass turns the
 * ordered sources into seeds that carry the text of their neighbours. Each public method opens its
 * own transaction and never commits it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal sealed class CadSnapshotExtractor
{
    /// <summary>
    /// Names of entries in an entity's extension dictionary. An entity carrying the legacy name is
    /// skipped and counted, and one carrying the current name is skipped without being counted.
    /// </summary>
    internal const string LegacyTranslationMarker = "TW_TRANSLATION_META";
    internal const string CadTranslationMarker = "PELRENOR_TRANSLATION_META";

    /// <summary>
    /// Distinct keeps the first occurrence of each id, so the order of the caller's ids decides the
    /// order of sources and which texts become neighbours. Erased ids, non-entities, marked
    /// entities and empty texts are dropped.
    /// </summary>
    public CadSnapshotExtractionResult Extract(Document document, IEnumerable<ObjectId> objectIds, string drawingIdentity, string drawingInstanceId)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        if (objectIds is null)
        {
            throw new ArgumentNullException(nameof(objectIds));
        }

        // One timestamp is shared by every source and by the layout document, so a single run can
        // be recognised as one extraction.
        var extractedAt = DateTimeOffset.UtcNow;
        var sources = new List<CadSourceSnapshotDto>();
        var legacySkipped = 0;
        var rawTextUnavailableCount = 0;
        using var transaction = document.Database.TransactionManager.StartTransaction();
        foreach (var id in objectIds.Distinct())
        {
            if (!id.IsValid || id.IsErased)
            {
                continue;
            }

            if (transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
            {
                continue;
            }

            // The legacy check runs first, so an entity that carries both markers counts as
            // legacy-skipped.
            if (HasMarker(entity, transaction, LegacyTranslationMarker))
            {
                legacySkipped++;
                continue;
            }

            if (HasMarker(entity, transaction, CadTranslationMarker))
            {
                continue;
            }

            var rawText = ReadRawText(entity);
            // Null means ReadRawText has no case for this entity type, for example a line that
            // arrived through ExpandSelection. Such entities are counted separately from text that
            // is merely blank.
            if (rawText is null)
            {
                rawTextUnavailableCount++;
                continue;
            }

            // A dimension whose text reduces to the bare "<>" placeholder shows only its measured
            // value and is skipped. With prefix "R" and no override the text is "R<>", so that
            // dimension is kept.
            if (string.IsNullOrWhiteSpace(rawText) || entity is Dimension && string.Equals(rawText, "<>", StringComparison.Ordinal))
            {
                continue;
            }

            // The entity type name is passed so the codec can handle each kind of text. A text
            // whose normalized form is blank, once protected runs are taken out, is dropped.
            var protectedContent = CadProtectedContentCodec.Extract(entity.GetType().Name, rawText);
            if (string.IsNullOrWhiteSpace(protectedContent.NormalizedText))
            {
                continue;
            }

            var fingerprint = CadDrawingIdentity.ComputeTextFingerprint(protectedContent.NormalizedText);
            var owner = ReadOwner(entity, transaction);
            var layer = (LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead);
            var anchor = ReadAnchor(entity);
            // The anchor is passed in so that entities without usable extents still get a
            // degenerate box at their anchor point.
            var bounds = ReadBounds(entity, anchor);
            var normal = ReadNormal(entity);
            var style = ReadStyle(entity);

            var source = new CadSourceSnapshotDto
            {
                SourceId = CadDrawingIdentity.CreateSourceId(drawingIdentity, entity.Handle.ToString()),
                ObjectHandle = entity.Handle.ToString(),
                ObjectType = entity.GetType().Name,
                Space = owner.Space,
                LayoutName = owner.LayoutName,
                OwnerHandle = owner.OwnerHandle,
                LayerName = layer.Name,
                LayerLocked = layer.IsLocked,
                LayerVisible = !layer.IsOff && !layer.IsFrozen,
                RawText = rawText,
                NormalizedText = protectedContent.NormalizedText,
                SourceFingerprint = fingerprint,
                Anchor = ToDto(anchor),
                Rotation = ReadRotation(entity),
                Normal = ToDto(normal),
                Bounds = new CadBounds3Dto { Min = ToDto(bounds.MinPoint), Max = ToDto(bounds.MaxPoint) },
                MTextWidth = entity is MText { Width: > 0 } mText ? mText.Width : null,
                Style = style,
                ProtectedRuns = protectedContent.ProtectedRuns.ToList(),
                ExtractedAt = extractedAt
            };

            sources.Add(source);
        }

        // Neighbour context needs the finished list, so seeds are built in a second pass. For
        // sources A, B and C, B gets A as previous and C as next, A has no previous and C has no
        // next.
        var seeds = new List<WorkspaceUnitSeedDto>(sources.Count);
        for (var i = 0; i < sources.Count; i++)
        {
            var source = sources[i];
            var previous = i == 0 ? null : sources[i - 1].NormalizedText;
            var next = i == sources.Count - 1 ? null : sources[i + 1].NormalizedText;
            seeds.Add(new WorkspaceUnitSeedDto
            {
                UnitId = CadDrawingIdentity.CreateUnitId(drawingIdentity, source.ObjectHandle),
                SourceId = source.SourceId,
                SourceText = source.NormalizedText,
                SourceFingerprint = source.SourceFingerprint,
                ProtectedRuns = source.ProtectedRuns.Select(run => new ProtectedRunDto { Token = run.Token, Kind = run.Kind }).ToList(),
                Context = new TranslationUnitContextDto
                {
                    PreviousText = previous,
                    NextText = next
                }
            });
        }

        var layoutDocument = new CadLayoutDocumentDto
        {
            DrawingIdentity = drawingIdentity,
            DrawingInstanceId = drawingInstanceId,
            ExtractedAt = extractedAt,
            LegacyTranslationSkippedCount = legacySkipped,
            Sources = sources
        };
        // The count of entities without readable text travels beside the layout document and is
        // not stored in it.
        return new CadSnapshotExtractionResult(layoutDocument, seeds, rawTextUnavailableCount);
    }

    /// <summary>
    /// Walks only the layout block records, which are model space and the paper layouts. Text
    /// inside block definitions is reached only through the attributes of block references placed
    /// in those layouts. The reference itself is not added.
    /// </summary>
    public static IReadOnlyList<ObjectId> CollectAllSupported(Document document)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        var result = new List<ObjectId>();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId blockId in blockTable)
        {
            var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
            if (!block.IsLayout)
            {
                continue;
            }

            foreach (ObjectId id in block)
            {
                var entity = transaction.GetObject(id, OpenMode.ForRead, false);
                if (entity is DBText or MText or Dimension)
                {
                    result.Add(id);
                }
                if (entity is BlockReference br)
                {
                    AddAttributes(br, result);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Non-block ids pass through unchanged, even unsupported types. Each block reference is
    /// replaced by its attribute ids, so a block without attributes adds nothing. Duplicates are
    /// left for Extract to remove.
    /// </summary>
    public static IReadOnlyList<ObjectId> ExpandSelection(Document document, IEnumerable<ObjectId> objectIds)
    {
        var result = new List<ObjectId>();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        foreach (var id in objectIds)
        {
            if (transaction.GetObject(id, OpenMode.ForRead, false) is not BlockReference block)
            {
                result.Add(id);
                continue;
            }

            AddAttributes(block, result);
        }

        return result;
    }

    private static void AddAttributes(BlockReference block, ICollection<ObjectId> result)
    {
        foreach (ObjectId attributeId in block.AttributeCollection)
        {
            result.Add(attributeId);
        }
    }

    /// <summary>
    /// Reports whether the entity's extension dictionary holds a key with the given name. An entity
    /// with no dictionary has no marker.
    /// </summary>
    private static bool HasMarker(Entity entity, Transaction transaction, string name)
    {
        if (entity.ExtensionDictionary.IsNull)
        {
            return false;
        }

        var dictionary = transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
        return dictionary?.Contains(name) == true;
    }

    /// <summary>
    /// AttributeReference derives from DBText, so its case must stay above the DBText case. For a
    /// dimension, an empty override becomes the "&lt;&gt;" placeholder between the prefix and the
    /// suffix, so prefix "R", no override and suffix " TYP" give "R&lt;&gt; TYP".
    /// </summary>
    private static string? ReadRawText(Entity entity) => entity switch
    {
        AttributeReference attribute => attribute.TextString,
        DBText text => text.TextString,
        MText mText => mText.Contents,
        Dimension dimension => (dimension.Prefix ?? string.Empty) + (string.IsNullOrEmpty(dimension.DimensionText) ? "<>" : dimension.DimensionText) + (dimension.Suffix ?? string.Empty),
        _ => null
    };

    /// <summary>
    /// Text owned directly by a block record gets an empty owner handle. An attribute owned by a
    /// block reference takes its space and layout from the record that holds the reference, and the
    /// reference's handle becomes its owner handle. Any other owner yields space "unknown" with the
    /// owner's type name in the layout slot.
    /// </summary>
    private static CadOwnerSnapshot ReadOwner(Entity entity, Transaction transaction)
    {
        var owner = transaction.GetObject(entity.OwnerId, OpenMode.ForRead);
        if (owner is BlockTableRecord record)
        {
            return FromRecord(record, transaction, string.Empty);
        }

        if (owner is BlockReference insert)
        {
            var insertOwner = (BlockTableRecord)transaction.GetObject(insert.OwnerId, OpenMode.ForRead);
            return FromRecord(insertOwner, transaction, insert.Handle.ToString());
        }

        return new CadOwnerSnapshot("unknown", owner.GetType().Name, string.Empty);
    }

    private static CadOwnerSnapshot FromRecord(BlockTableRecord record, Transaction transaction, string ownerHandle)
    {
        // Any record that is not model space is labelled paper, and the record's name stays the
        // layout name unless the record is linked to a Layout object.
        var space = record.Name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase) ? "model" : "paper";
        var layoutName = record.Name;
        if (!record.LayoutId.IsNull && transaction.GetObject(record.LayoutId, OpenMode.ForRead) is Layout layout)
        {
            layoutName = layout.LayoutName;
        }

        return new CadOwnerSnapshot(space, layoutName, ownerHandle);
    }

    /// <summary>
    /// For dimensions the anchor is the position of the dimension text, not a definition point of
    /// the dimension.
    /// </summary>
    private static Point3d ReadAnchor(Entity entity) => entity switch
    {
        AttributeReference attribute => attribute.Position,
        DBText text => text.Position,
        MText mText => mText.Location,
        Dimension dimension => dimension.TextPosition,
        _ => Point3d.Origin
    };

    private static Vector3d ReadNormal(Entity entity) => entity switch
    {
        AttributeReference attribute => attribute.Normal,
        DBText text => text.Normal,
        MText mText => mText.Normal,
        Dimension dimension => dimension.Normal,
        _ => Vector3d.ZAxis
    };

    private static double ReadRotation(Entity entity) => entity switch
    {
        AttributeReference attribute => attribute.Rotation,
        DBText text => text.Rotation,
        MText mText => mText.Rotation,
        Dimension dimension => dimension.TextRotation,
        _ => 0
    };

    /// <summary>
    /// GeometricExtents can throw for some entities. Any exception falls back to a zero-size box at
    /// the given point.
    /// </summary>
    private static Extents3d ReadBounds(Entity entity, Point3d fallback)
    {
        try
        {
            return entity.GeometricExtents;
        }
        catch
        {
            return new Extents3d(fallback, fallback);
        }
    }

    /// <summary>
    /// MText and dimensions report a fixed width factor of 1. Dimensions take their text height and
    /// text colour from the dimension variables. The throwing branch is reached only for types that
    /// ReadRawText also rejects, and Extract filters those out before calling this method.
    /// </summary>
    private static CadTextStyleSnapshotDto ReadStyle(Entity entity) => entity switch
    {
        AttributeReference attribute => new CadTextStyleSnapshotDto
        {
            StyleName = attribute.TextStyleName,
            Height = attribute.Height,
            WidthFactor = attribute.WidthFactor,
            Color = attribute.Color.ToString(),
            Alignment = attribute.HorizontalMode.ToString()
        },
        DBText text => new CadTextStyleSnapshotDto
        {
            StyleName = text.TextStyleName,
            Height = text.Height,
            WidthFactor = text.WidthFactor,
            Color = text.Color.ToString(),
            Alignment = text.HorizontalMode.ToString()
        },
        MText text => new CadTextStyleSnapshotDto
        {
            StyleName = text.TextStyleName,
            Height = text.TextHeight,
            WidthFactor = 1,
            Color = text.Color.ToString(),
            Alignment = text.Attachment.ToString()
        },
        Dimension dimension => new CadTextStyleSnapshotDto
        {
            StyleName = dimension.DimensionStyleName,
            Height = dimension.Dimtxt,
            WidthFactor = 1,
            Color = dimension.Dimclrt.ToString(),
            Alignment = dimension.TextAttachment.ToString()
        },
        _ => throw new NotSupportedException("Unsupported CAD text style source.")
    };

    private static CadVector3Dto ToDto(Point3d point) => new() { X = point.X, Y = point.Y, Z = point.Z };

    private static CadVector3Dto ToDto(Vector3d vector) => new() { X = vector.X, Y = vector.Y, Z = vector.Z };

    /// <summary>
    /// Space is "model", "paper" or "unknown". OwnerHandle is empty unless the text belongs to a
    /// block reference.
    /// </summary>
    private sealed record CadOwnerSnapshot(string Space, string LayoutName, string OwnerHandle);
}
