/*
 * Hides and restores the source entities that translation entities point to, keeping each source's
 * original Visible value so it can be put back. Hiding scans layout spaces and block attributes
 * for entities with translation metadata and gathers the source handles they name. It then records
 * each source's original value in an Xrecord in the source's extension dictionary and hides it.
 * Restoring merges an older drawing-wide record in the named objects dictionary with the
 * per-entity records, letting the per-entity value win. It applies each value and deletes the
 * records. Each source runs in its own transaction, so one failure only undoes that source, and
 * the counts go into a SourceTextVisibilityResult.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

/// <summary>
/// Controls whether translated source text disappears in CAD.
///
/// Hiding a source does not erase it: its original Visible value is kept in an
/// extension-dictionary Xrecord and restored when the sources are shown again.
/// </summary>
internal sealed class SourceTextVisibilityController
{
    /// <summary>
    /// One key names both the per-entity Xrecord in an extension dictionary and the drawing-wide
    /// Xrecord in the named objects dictionary.
    /// </summary>
    internal const string EntryName = "TW_SOURCE_TEXT_VISIBILITY_STATE";
    /// <summary>
    /// Written as the first value of each record; the readers here skip it and look only for their
    /// own prefixes.
    /// </summary>
    private const string EntitySchema = "tw-source-vis.v2";
    private const string LegacyDrawingSchema = "tw-source-vis.v1";

    /// <summary>
    /// false hides the referenced sources; true undoes whatever hiding is on record.
    /// </summary>
    public SourceTextVisibilityResult SetVisible(Database database, bool visible)
    {
        Throw.IfNull(database);

        if (!visible)
        {
            return HideReferenced(database);
        }

        return RestoreRecordedState(database);
    }

    /// <summary>
    /// The entity records overwrite drawing-wide entries with the same handle; the keys ignore
    /// case, because ReadLegacyDrawingState builds its dictionary that way.
    /// </summary>
    internal static IReadOnlyDictionary<string, bool> ReadRecordedState(Database database, Transaction transaction)
    {
        var drawingState = ReadLegacyDrawingState(database, transaction);
        foreach (var entityState in ReadEntityStates(database, transaction))
        {
            drawingState[entityState.Key] = entityState.Value;
        }

        return drawingState;
    }

    private static SourceTextVisibilityResult HideReferenced(Database database)
    {
        SourceReferenceScan scan;
        Dictionary<string, bool> drawingState;
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            // The scan and the drawing-wide read share one read-only transaction that is committed
            // before any change. Each write after it gets its own transaction, so a failing source
            // rolls back only itself.
            scan = CollectSourceReferences(database, transaction);
            drawingState = ReadLegacyDrawingState(database, transaction);
            transaction.Commit();
        }

        int hidden = 0, alreadyInDesiredState = 0, failed = 0;
        var details = new List<string>();
        foreach (var sourceHandle in scan.SourceHandles)
        {
            try
            {
                using var transaction = database.TransactionManager.StartTransaction();
                // A handle that no longer resolves to an entity is skipped without being tallied,
                // but it still counts toward the total passed to the result.
                if (!TryResolveObjectId(database, sourceHandle, out var objectId) ||
                    transaction.GetObject(objectId, OpenMode.ForRead) is not Entity source)
                {
                    transaction.Commit();
                    continue;
                }

                var existingEntityState = ReadEntityState(source, transaction);
                var hasLegacyState = drawingState.TryGetValue(sourceHandle, out var legacyWasVisible);
                // An item that is already hidden and has no record gets no record either, so a
                // later restore leaves it hidden. It is still counted in alreadyInDesiredState.
                if (!source.Visible && existingEntityState is null && !hasLegacyState)
                {
                    alreadyInDesiredState++;
                    transaction.Commit();
                    continue;
                }

                // An existing entity record wins over a drawing-wide entry, which wins over the
                // current state. If a source is hidden twice, the second pass finds
                // original_visible=1 and keeps it instead of recording the hidden state.
                var originalVisible = existingEntityState
                    ?? (hasLegacyState ? legacyWasVisible : source.Visible);
                // This also opens the entity for write, which the Visible change below needs.
                WriteEntityState(source, transaction, originalVisible);
                if (source.Visible)
                {
                    source.Visible = false;
                    hidden++;
                }
                else
                {
                    alreadyInDesiredState++;
                }

                // A drawing-wide entry moves into the entity record: the drawing record is
                // rewritten without it in the same transaction. The local copy is swapped only
                // after commit, so it matches the database if the commit fails.
                if (hasLegacyState)
                {
                    var remaining = new Dictionary<string, bool>(drawingState, StringComparer.OrdinalIgnoreCase);
                    remaining.Remove(sourceHandle);
                    WriteLegacyDrawingState(database, transaction, remaining);
                    transaction.Commit();
                    drawingState = remaining;
                    continue;
                }

                transaction.Commit();
            }
            catch (Exception exception)
            {
                failed++;
                AddDetail(details, $"原文 Handle {sourceHandle}：{exception.Message}");
            }
        }

        // The total is the number of scanned source handles. Hiding never reports hidden-by-layer,
        // so that slot is 0.
        return new SourceTextVisibilityResult(
            scan.SourceHandles.Count,
            hidden,
            alreadyInDesiredState,
            scan.InPlaceSkipped,
            failed,
            0,
            details);
    }

    private static SourceTextVisibilityResult RestoreRecordedState(Database database)
    {
        Dictionary<string, bool> drawingState, state;
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            drawingState = ReadLegacyDrawingState(database, transaction);
            // A separate copy is made so drawingState keeps only the drawing-wide entries, which
            // must be rewritten as they are used.
            state = new Dictionary<string, bool>(drawingState, StringComparer.OrdinalIgnoreCase);
            foreach (var entityState in ReadEntityStates(database, transaction))
            {
                state[entityState.Key] = entityState.Value;
            }

            transaction.Commit();
        }

        int restored = 0, alreadyInDesiredState = 0, failed = 0, hiddenByLayer = 0;
        var details = new List<string>();
        foreach (var entry in state)
        {
            try
            {
                using var transaction = database.TransactionManager.StartTransaction();
                var hasLegacyState = drawingState.ContainsKey(entry.Key);
                // An unresolved handle that has a drawing-wide entry loses that entry, so it is
                // not tried again. Entity-only keys come from live entities, so they resolve here.
                if (!TryResolveObjectId(database, entry.Key, out var objectId) ||
                    transaction.GetObject(objectId, OpenMode.ForRead) is not Entity source)
                {
                    if (hasLegacyState)
                    {
                        var remaining = new Dictionary<string, bool>(drawingState, StringComparer.OrdinalIgnoreCase);
                        remaining.Remove(entry.Key);
                        WriteLegacyDrawingState(database, transaction, remaining);
                        transaction.Commit();
                        drawingState = remaining;
                    }
                    else
                    {
                        transaction.Commit();
                    }
                    continue;
                }

                var existingEntityState = ReadEntityState(source, transaction);
                // The entity record is read again in this transaction; if it is gone, the merged
                // value from the drawing-wide entry is used.
                var originalVisible = existingEntityState ?? entry.Value;

                if (source.Visible != originalVisible)
                {
                    // The entity was opened for read above, so it must be upgraded before Visible
                    // is set.
                    source.UpgradeOpen();
                    source.Visible = originalVisible;
                    restored++;
                }
                else
                {
                    alreadyInDesiredState++;
                }

                // A source set back to visible may still not show if its layer is off or frozen.
                // That case is counted apart, on top of restored or already-in-state.
                if (originalVisible)
                {
                    var layer = (LayerTableRecord)transaction.GetObject(source.LayerId, OpenMode.ForRead);
                    if (layer.IsOff || layer.IsFrozen)
                    {
                        hiddenByLayer++;
                    }
                }

                // The record is deleted after restoring, so a later hide records the entity's
                // current state afresh.
                if (existingEntityState is not null)
                {
                    RemoveEntityState(source, transaction);
                }
                if (hasLegacyState)
                {
                    var remaining = new Dictionary<string, bool>(drawingState, StringComparer.OrdinalIgnoreCase);
                    remaining.Remove(entry.Key);
                    WriteLegacyDrawingState(database, transaction, remaining);
                    transaction.Commit();
                    drawingState = remaining;
                }
                else
                {
                    transaction.Commit();
                }
            }
            catch (Exception exception)
            {
                failed++;
                AddDetail(details, $"原文 Handle {entry.Key}：{exception.Message}");
            }
        }

        return new SourceTextVisibilityResult(
            state.Count,
            restored,
            alreadyInDesiredState,
            0,
            failed,
            hiddenByLayer,
            details);
    }

    /// <summary>
    /// A source handle that resolves to the translation entity itself is in-place: the text was
    /// translated where it stands, and hiding it would hide the translation.
    /// </summary>
    private static SourceReferenceScan CollectSourceReferences(
        Database database,
        Transaction transaction)
    {
        var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inPlaceSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (entity, meta) in EnumerateTranslations(database, transaction))
        {
            foreach (var sourceHandle in meta.GetSourceHandles())
            {
                if (TryResolveObjectId(database, sourceHandle, out var sourceId))
                {
                    if (sourceId == entity.ObjectId) inPlaceSources.Add(sourceHandle);
                    else sources.Add(sourceHandle);
                }
            }
        }

        // A handle that is in-place for any translation is left out, even if other translations
        // name it as a separate source. InPlaceSkipped counts distinct handles.
        sources.ExceptWith(inPlaceSources);
        return new SourceReferenceScan(sources.ToArray(), inPlaceSources.Count);
    }

    /// <summary>
    /// Lazy: the entities stay valid only while the caller's transaction is open.
    /// </summary>
    private static IEnumerable<(Entity, TranslationMeta)> EnumerateTranslations(
        Database database,
        Transaction transaction)
    {
        foreach (var entity in EnumerateEntities(database, transaction))
        {
            var meta = TryReadMeta(entity, transaction);
            if (meta is not null) yield return (entity, meta);
        }
    }

    /// <summary>
    /// Only layout block records (model and paper spaces) are walked, so entities inside block
    /// definitions are never visited. Attributes of block references in those layouts are yielded
    /// after their owner. The visited set stops an id from being yielded twice.
    /// </summary>
    private static IEnumerable<Entity> EnumerateEntities(Database database, Transaction transaction)
    {
        var visited = new HashSet<ObjectId>();
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId recordId in table)
        {
            var record = (BlockTableRecord)transaction.GetObject(recordId, OpenMode.ForRead);
            if (!record.IsLayout) continue;

            foreach (ObjectId entityId in record)
            {
                if (entityId.IsNull || entityId.IsErased || !visited.Add(entityId)) continue;
                if (transaction.GetObject(entityId, OpenMode.ForRead) is not Entity entity) continue;
                yield return entity;
                if (entity is not BlockReference blockReference) continue;
                foreach (ObjectId attributeId in blockReference.AttributeCollection)
                {
                    if (attributeId.IsNull || attributeId.IsErased || !visited.Add(attributeId)) continue;
                    if (transaction.GetObject(attributeId, OpenMode.ForRead) is Entity attribute) yield return attribute;
                }
            }
        }
    }

    /// <summary>
    /// Metadata that fails to read counts the same as no metadata, so one damaged entity does not
    /// stop the scan.
    /// </summary>
    private static TranslationMeta? TryReadMeta(Entity entity, Transaction transaction)
    {
        try { return TranslationMetaXrecord.Read(entity, transaction); }
        catch { return null; }
    }

    /// <summary>
    /// Entities whose record cannot be read are skipped. Keys are the hexadecimal handle text, the
    /// same form TryResolveObjectId parses.
    /// </summary>
    private static Dictionary<string, bool> ReadEntityStates(
        Database database,
        Transaction transaction)
    {
        var state = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var entity in EnumerateEntities(database, transaction))
        {
            try
            {
                var wasVisible = ReadEntityState(entity, transaction);
                if (wasVisible is not null)
                {
                    state[entity.Handle.ToString()] = wasVisible.Value;
                }
            }
            catch
            {
                continue;
            }
        }

        return state;
    }

    /// <summary>
    /// Returns the first string value with the original_visible= prefix: "1" gives true, and any
    /// other suffix gives false. No extension dictionary, no entry, no data or no such value gives
    /// null.
    /// </summary>
    private static bool? ReadEntityState(Entity entity, Transaction transaction)
    {
        if (entity.ExtensionDictionary.IsNull) return null;
        var extension = (DBDictionary)transaction.GetObject(entity.ExtensionDictionary, OpenMode.ForRead);
        if (!extension.Contains(EntryName)) return null;
        var xrecord = (Xrecord)transaction.GetObject((ObjectId)extension[EntryName], OpenMode.ForRead);
        if (xrecord.Data is null) return null;

        var enumerator = xrecord.Data.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var typed = enumerator.Current;
            if (typed.TypeCode != 1000) continue;
            var text = typed.Value?.ToString() ?? string.Empty;
            if (!text.StartsWith("original_visible=", StringComparison.OrdinalIgnoreCase)) continue;
            return string.Equals(text["original_visible=".Length..], "1", StringComparison.Ordinal);
        }
        return null;
    }

    private static void WriteEntityState(Entity entity, Transaction transaction, bool originalVisible)
    {
        // Callers open entities for read, and creating the extension dictionary needs write
        // access.
        if (!entity.IsWriteEnabled) entity.UpgradeOpen();
        if (entity.ExtensionDictionary.IsNull) entity.CreateExtensionDictionary();

        var extension = (DBDictionary)transaction.GetObject(
            entity.ExtensionDictionary,
            OpenMode.ForWrite);
        var data = new ResultBuffer(
            new TypedValue(1000, $"schema={EntitySchema}"),
            new TypedValue(1000, $"original_visible={(originalVisible ? "1" : "0")}"));

        // An existing Xrecord keeps its ObjectId and only has its data replaced.
        if (extension.Contains(EntryName))
        {
            var id = (ObjectId)extension[EntryName];
            var xrecord = (Xrecord)transaction.GetObject(id, OpenMode.ForWrite);
            xrecord.Data = data;
            return;
        }

        var created = new Xrecord { Data = data };
        extension.SetAt(EntryName, created);
        transaction.AddNewlyCreatedDBObject(created, true);
    }

    /// <summary>
    /// The Xrecord is first unlinked from the dictionary, then erased, so the dictionary holds no
    /// entry to an erased object. The extension dictionary itself stays.
    /// </summary>
    private static void RemoveEntityState(Entity entity, Transaction transaction)
    {
        if (entity.ExtensionDictionary.IsNull) return;
        if (!entity.IsWriteEnabled) entity.UpgradeOpen();
        var extension = (DBDictionary)transaction.GetObject(
            entity.ExtensionDictionary,
            OpenMode.ForWrite);
        if (!extension.Contains(EntryName)) return;

        var old = (ObjectId)extension[EntryName];
        extension.Remove(EntryName);
        if (!old.IsNull && !old.IsErased)
        {
            transaction.GetObject(old, OpenMode.ForWrite).Erase();
        }
    }

    /// <summary>
    /// Entries look like source=HANDLE|FLAG. For example "source=2A3|0" gives 2A3 → false. Entries
    /// that lack the bar or have a blank handle are ignored, as is a flag other than "1", which
    /// reads as false.
    /// </summary>
    private static Dictionary<string, bool> ReadLegacyDrawingState(
        Database database,
        Transaction transaction)
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!named.Contains(EntryName)) return result;

        var id = (ObjectId)named[EntryName];
        var xrecord = (Xrecord)transaction.GetObject(id, OpenMode.ForRead);
        if (xrecord.Data is null) return result;

        var enumerator = xrecord.Data.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var typed = enumerator.Current;
            if (typed.TypeCode != 1000) continue;
            var text = typed.Value?.ToString() ?? string.Empty;
            if (!text.StartsWith("source=", StringComparison.OrdinalIgnoreCase)) continue;
            var pair = text["source=".Length..].Split('|');
            if (pair.Length == 2 && !string.IsNullOrWhiteSpace(pair[0]))
            {
                result[pair[0]] = string.Equals(pair[1], "1", StringComparison.Ordinal);
            }
        }
        return result;
    }

    /// <summary>
    /// The whole record is replaced each call: the old Xrecord is erased, then a new one is written
    /// holding every entry, sorted by handle. An empty state leaves no record, so the key
    /// disappears once every drawing-wide entry has been moved or dropped.
    /// </summary>
    private static void WriteLegacyDrawingState(
        Database database,
        Transaction transaction,
        IReadOnlyDictionary<string, bool> state)
    {
        var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
        if (named.Contains(EntryName))
        {
            var oldId = (ObjectId)named[EntryName];
            named.Remove(EntryName);
            if (!oldId.IsNull && !oldId.IsErased)
            {
                transaction.GetObject(oldId, OpenMode.ForWrite).Erase();
            }
        }

        if (state.Count == 0) return;
        var values = new List<TypedValue>
        {
            new(1000, $"schema={LegacyDrawingSchema}")
        };
        values.AddRange(state
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new TypedValue(1000, $"source={pair.Key}|{(pair.Value ? "1" : "0")}")));
        var xrecord = new Xrecord { Data = new ResultBuffer(values.ToArray()) };
        named.SetAt(EntryName, xrecord);
        transaction.AddNewlyCreatedDBObject(xrecord, true);
    }

    /// <summary>
    /// Handle text is hexadecimal, so "2A3" parses to 675. Blank or unparsable text, an unknown
    /// handle, or an erased object all give false with ObjectId.Null or the looked-up id.
    /// </summary>
    private static bool TryResolveObjectId(Database database, string handleText, out ObjectId objectId)
    {
        objectId = ObjectId.Null;
        if (string.IsNullOrWhiteSpace(handleText) ||
            !long.TryParse(
                handleText,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out var value))
        {
            return false;
        }
        return database.TryGetObjectId(new Handle(value), out objectId) &&
               !objectId.IsNull && !objectId.IsErased;
    }

    private static void AddDetail(ICollection<string> details, string detail)
    {
        // Only the first eight failure messages are kept; the failed count still counts every
        // failure.
        if (details.Count < 8) details.Add(detail);
    }

    /// <summary>
    /// Source handles to hide, and how many distinct in-place handles were left out.
    /// </summary>
    private sealed record SourceReferenceScan(
        IReadOnlyList<string> SourceHandles,
        int InPlaceSkipped);
}
