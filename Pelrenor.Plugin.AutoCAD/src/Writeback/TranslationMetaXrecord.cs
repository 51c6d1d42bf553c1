/*
 * Stores translation metadata as key=value ASCII strings in an Xrecord under a fixed entry in an
 * entity's extension dictionary, and finds translation entities in a drawing by reading that
 * record back. Attach serializes a TranslationMeta through BuildSerializedValues into a
 * ResultBuffer and replaces any earlier record. Read reverses this through ParseResultBuffer and
 * ParseSerializedValues, which also fill default writer fields. The two scans walk entities in
 * layout block table records and use Read to pick out translations: one erases unadopted quick
 * translations, the other maps source handles to the translation entity and its layer. Every call
 * runs inside a Transaction supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Core.Knowledge;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

public static class TranslationMetaXrecord
{
    /// <summary>
    /// Written as the first "schema=" value; parsing reads keys by name and does not compare this
    /// value.
    /// </summary>
    public const string SchemaVersion = "tw-meta.v2";
    /// <summary>
    /// Attach and Read both use this key, so an entity carries at most one metadata record.
    /// </summary>
    public const string EntryName = "TW_TRANSLATION_META";

    /// <summary>
    /// Erases any existing record under EntryName before storing the new one, so the old Xrecord
    /// does not stay in the drawing once its dictionary slot is reused.
    /// </summary>
    public static void Attach(Entity translationEntity, TranslationMeta meta, Transaction transaction)
    {
        Throw.IfNull(translationEntity);
        Throw.IfNull(meta);
        Throw.IfNull(transaction);

        // Creating an extension dictionary changes the entity, so the entity must be open for
        // write first.
        if (!translationEntity.IsWriteEnabled)
        {
            translationEntity.UpgradeOpen();
        }

        var dictionary = EnsureExtensionDictionary(translationEntity, transaction);
        if (dictionary.Contains(EntryName))
        {
            var existingId = (ObjectId)dictionary[EntryName];
            var existing = (Xrecord)transaction.GetObject(existingId, OpenMode.ForWrite);
            existing.Erase();
        }

        var xrecord = new Xrecord
        {
            Data = BuildResultBuffer(meta)
        };
        // The Xrecord is added to the dictionary before AddNewlyCreatedDBObject, so the
        // transaction commits or rolls it back together with the dictionary change.
        dictionary.SetAt(EntryName, xrecord);
        transaction.AddNewlyCreatedDBObject(xrecord, true);
    }

    /// <summary>
    /// Returns null when the entity has no extension dictionary or no entry, or when the stored
    /// values lack a non-blank source_handle; everything is opened for read only.
    /// </summary>
    public static TranslationMeta? Read(Entity entity, Transaction transaction)
    {
        Throw.IfNull(entity);
        Throw.IfNull(transaction);
        if (entity.ExtensionDictionary.IsNull)
        {
            return null;
        }

        var dictionary = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
        if (!dictionary.Contains(EntryName))
        {
            return null;
        }

        var xrecordId = (ObjectId)dictionary[EntryName];
        var xrecord = (Xrecord)transaction.GetObject(xrecordId, OpenMode.ForRead);
        return ParseResultBuffer(xrecord.Data);
    }

    /// <summary>
    /// Runs a full parse, so an entry without a usable source_handle does not count as a
    /// translation.
    /// </summary>
    public static bool IsTranslationEntity(Entity entity, Transaction transaction)
    {
        return Read(entity, transaction) is not null;
    }

    /// <summary>
    /// Erases translations whose created_by is "quick" in any case, whose project and session ids
    /// are blank, and whose language passes LanguageMatcher, then returns the count. For example,
    /// CreatedBy "Quick" with empty ProjectId and SessionId is erased, but the same record with
    /// ProjectId "p1" is kept. Only entities placed directly in layouts are visited, not
    /// attributes.
    /// </summary>
    public static int DeleteUnadoptedQuickTranslations(
        Database database,
        Transaction transaction,
        string? targetLanguage = null,
        ISet<string>? sourceHandles = null)
    {
        var deleted = 0;
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId btrId in blockTable)
        {
            var btr = (BlockTableRecord)transaction.GetObject(btrId, OpenMode.ForRead);
            if (!btr.IsLayout)
            {
                continue;
            }

            foreach (ObjectId entId in btr)
            {
                // Every entity is opened for read; it is upgraded to write only once Read has
                // decided it is to be erased, because Erase needs a write-open object.
                if (transaction.GetObject(entId, OpenMode.ForRead) is not Entity entity)
                {
                    continue;
                }

                var meta = Read(entity, transaction);
                if (meta is null)
                {
                    continue;
                }

                if (!string.Equals(meta.CreatedBy, "quick", StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(meta.ProjectId)
                    || !string.IsNullOrWhiteSpace(meta.SessionId)
                    || !LanguageMatcher.IsMatch(targetLanguage, meta.TargetLanguage))
                {
                    continue;
                }

                // A null set turns off handle filtering; otherwise at least one of the entity's
                // source handles must be in the set, compared with the set's own comparer.
                if (sourceHandles is not null
                    && !meta.GetSourceHandles().Any(sourceHandles.Contains))
                {
                    continue;
                }

                if (!entity.IsWriteEnabled)
                {
                    entity.UpgradeOpen();
                }

                entity.Erase();
                deleted++;
            }
        }

        return deleted;
    }

    /// <summary>
    /// Maps every source handle to the translation entity's ObjectId and layer name, and also looks
    /// at attribute references of block references. When two translations share a handle, the one
    /// visited last keeps the entry.
    /// </summary>
    public static Dictionary<string, (ObjectId EntityId, string Layer)> BuildExistingTranslationMap(
        Database database,
        Transaction transaction,
        string? targetLanguage = null)
    {
        // Keys ignore case, so handles "1A" and "1a" share one entry.
        var map = new Dictionary<string, (ObjectId, string)>(StringComparer.OrdinalIgnoreCase);
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);

        foreach (ObjectId btrId in blockTable)
        {
            var btr = (BlockTableRecord)transaction.GetObject(btrId, OpenMode.ForRead);
            if (!btr.IsLayout)
            {
                continue;
            }

            foreach (ObjectId entId in btr)
            {
                if (transaction.GetObject(entId, OpenMode.ForRead) is not Entity entity)
                {
                    continue;
                }

                TryAddToMap(entity, entId, map, transaction, targetLanguage);

                if (entity is BlockReference blockRef)
                {
                    foreach (ObjectId attId in blockRef.AttributeCollection)
                    {
                        // Null attribute ids are skipped before GetObject is called.
                        if (attId.IsNull)
                        {
                            continue;
                        }

                        if (transaction.GetObject(attId, OpenMode.ForRead) is not Entity attEntity)
                        {
                            continue;
                        }

                        TryAddToMap(attEntity, attId, map, transaction, targetLanguage);
                    }
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Adds nothing unless the entity has metadata with a non-blank source handle and a matching
    /// target language.
    /// </summary>
    private static void TryAddToMap(
        Entity entity,
        ObjectId entityId,
        Dictionary<string, (ObjectId, string)> map,
        Transaction transaction,
        string? targetLanguage)
    {
        if (!IsTranslationEntity(entity, transaction))
        {
            return;
        }

        var meta = Read(entity, transaction);
        if (meta is null || string.IsNullOrWhiteSpace(meta.SourceHandle))
        {
            return;
        }

        if (!LanguageMatcher.IsMatch(targetLanguage, meta.TargetLanguage))
        {
            return;
        }

        var layerRecord = (LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead);
        // Every handle from GetSourceHandles points to the same entity and layer, replacing any
        // earlier mapping for that handle.
        foreach (var sourceHandle in meta.GetSourceHandles())
        {
            map[sourceHandle] = (entityId, layerRecord.Name);
        }
    }

    /// <summary>
    /// Returns the dictionary open for write and creates it when it is missing; creation needs the
    /// entity open for write, which Attach handles.
    /// </summary>
    private static DBDictionary EnsureExtensionDictionary(Entity entity, Transaction transaction)
    {
        if (!entity.ExtensionDictionary.IsNull)
        {
            return (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
        }

        entity.CreateExtensionDictionary();
        return (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForWrite);
    }

    /// <summary>
    /// Each value is typed as an extended-data ASCII string, the only type code ParseResultBuffer
    /// keeps.
    /// </summary>
    private static ResultBuffer BuildResultBuffer(TranslationMeta meta)
    {
        var values = BuildSerializedValues(meta)
            .Select(value => new TypedValue((int)DxfCode.ExtendedDataAsciiString, value))
            .ToArray();
        return new ResultBuffer(values);
    }

    /// <summary>
    /// Null fields become empty text after the "=". SourceHandles and SourceText are cut to 2048
    /// characters, and WrittenAt uses the round-trip "O" format so the parse step can read it back
    /// with its offset.
    /// </summary>
    internal static IReadOnlyList<string> BuildSerializedValues(TranslationMeta meta)
    {
        return new[]
        {
            $"schema={SchemaVersion}",
            $"source_handle={meta.SourceHandle}",
            $"source_handles={Truncate(meta.SourceHandles)}",
            $"primary_source_handle={meta.PrimarySourceHandle}",
            $"source_group_id={meta.SourceGroupId}",
            $"source_fingerprint={meta.SourceFingerprint}",
            $"translated_source_fingerprint={meta.TranslatedSourceFingerprint}",
            $"source_text={Truncate(meta.SourceText)}",
            $"source_layer={meta.SourceLayer}",
            $"target_language={meta.TargetLanguage}",
            $"unit_id={meta.UnitId}",
            $"session_id={meta.SessionId}",
            $"created_by={meta.CreatedBy}",
            $"last_written_by={meta.LastWrittenBy}",
            $"quick_run_id={meta.QuickRunId}",
            $"project_id={meta.ProjectId}",
            $"written_at={meta.WrittenAt:O}"
        };
    }

    /// <summary>
    /// Values of other type codes are ignored, and a null value becomes an empty string, which has
    /// no "=" and is then skipped.
    /// </summary>
    private static TranslationMeta? ParseResultBuffer(ResultBuffer buffer)
    {
        var texts = buffer.Cast<TypedValue>()
            .Where(value => value.TypeCode == (short)DxfCode.ExtendedDataAsciiString)
            .Select(value => value.Value?.ToString() ?? string.Empty);
        return ParseSerializedValues(texts);
    }

    /// <summary>
    /// Splits each line at its first "=", so "source_text=a=b" gives key source_text and value
    /// "a=b". A line with no "=" or starting with "=" is skipped, and a repeated key keeps its last
    /// value. Missing keys become empty strings, and a missing or blank source_handle returns null.
    /// </summary>
    internal static TranslationMeta? ParseSerializedValues(IEnumerable<string> values)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in values)
        {
            var idx = line.IndexOf('=');
            if (idx <= 0)
            {
                continue;
            }

            dict[line[..idx]] = line[(idx + 1)..];
        }

        if (!dict.TryGetValue("source_handle", out var sourceHandle) || string.IsNullOrWhiteSpace(sourceHandle))
        {
            return null;
        }

        return NormalizeWriterMetadata(new TranslationMeta
        {
            SourceHandle = sourceHandle,
            SourceHandles = TryGetValue(dict, "source_handles"),
            PrimarySourceHandle = TryGetValue(dict, "primary_source_handle"),
            SourceGroupId = TryGetValue(dict, "source_group_id"),
            SourceFingerprint = TryGetValue(dict, "source_fingerprint"),
            TranslatedSourceFingerprint = TryGetValue(dict, "translated_source_fingerprint"),
            SourceText = TryGetValue(dict, "source_text"),
            SourceLayer = TryGetValue(dict, "source_layer"),
            TargetLanguage = TryGetValue(dict, "target_language"),
            UnitId = TryGetValue(dict, "unit_id"),
            SessionId = TryGetValue(dict, "session_id"),
            CreatedBy = TryGetValue(dict, "created_by"),
            LastWrittenBy = TryGetValue(dict, "last_written_by"),
            QuickRunId = TryGetValue(dict, "quick_run_id"),
            ProjectId = TryGetValue(dict, "project_id"),
            WrittenAt = TryParseDateTime(TryGetValue(dict, "written_at"))
        });
    }

    /// <summary>
    /// A blank CreatedBy becomes "workspace", and a blank LastWrittenBy takes CreatedBy's value.
    /// For example, CreatedBy "quick" with LastWrittenBy "" gives "quick" for both. The result is a
    /// new record made with "with".
    /// </summary>
    internal static TranslationMeta NormalizeWriterMetadata(TranslationMeta meta)
    {
        Throw.IfNull(meta);
        var createdBy = string.IsNullOrWhiteSpace(meta.CreatedBy) ? "workspace" : meta.CreatedBy;
        var lastWrittenBy = string.IsNullOrWhiteSpace(meta.LastWrittenBy) ? createdBy : meta.LastWrittenBy;
        return meta with { CreatedBy = createdBy, LastWrittenBy = lastWrittenBy };
    }

    /// <summary>
    /// An empty or unparseable value becomes DateTimeOffset.MinValue instead of throwing.
    /// </summary>
    private static DateTimeOffset TryParseDateTime(string? value)
    {
        return DateTimeOffset.TryParse(value, out var parsed) ? parsed : DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Null becomes "", and text up to maxLength is returned unchanged; a 3000-character text keeps
    /// its first 2048 characters.
    /// </summary>
    private static string Truncate(string? text, int maxLength = 2048)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text ?? "";
        return text[..maxLength];
    }

    /// <summary>
    /// Returns "" for a missing key, so parsed fields are never null.
    /// </summary>
    private static string TryGetValue(Dictionary<string, string> dict, string key)
    {
        return dict.TryGetValue(key, out var value) ? value : "";
    }
}
