/*
 * Writes translated text into an open drawing and reports one result per operation. Execute locks
 * the document, reads the existing translations for the target language into a map keyed by source
 * handle, then runs WriteOne for each operation in its own transaction. After each commit, Execute
 * updates that map, so later operations in the same request see what earlier ones wrote. WriteOne
 * reads the map to find a previous translation to erase. Failures are logged and recorded, and the
 * loop goes on to the next operation.
 */
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Contracts.Pipe;
using Pelrenor.Core.Documents;
using Pelrenor.Core.Translation;
using Pelrenor.Core.Writeback;
using Pelrenor.Plugin.AutoCAD.TranslationEditing;
using Serilog;

namespace Pelrenor.Plugin.AutoCAD.Writeback;

/// <summary>
/// Applies a writeback_request payload (WritebackPayloadBuilder) to a drawing. Each operation runs
/// in its own transaction: the source must still hold the text the translation was made from, the
/// placeholders are restored, the mode's strategy writes the translation, colour and style are set
/// and the translation metadata is attached. A failed operation rolls back alone. An earlier
/// translation of the same source and language is replaced, except when it is the source itself.
/// </summary>
public sealed class AutoCadWritebackExecutor
{
    private static readonly ILogger Log = Serilog.Log.ForContext<AutoCadWritebackExecutor>();

    /// <summary>
    /// Throws InvalidDataException when the payload deserializes to null. A failing operation never
    /// stops the batch; it only adds a "failed" result and a failure entry.
    /// </summary>
    public AutoCadWritebackResult Execute(Document document, JsonElement payload)
    {
        Throw.IfNull(document);
        var request = payload.Deserialize<WritebackRequest>(PipeJson.Options)
            ?? throw new InvalidDataException("writeback payload is empty.");
        var results = new List<AutoCadWritebackUnitResult>();
        var failures = new List<AutoCadWritebackFailure>();
        var database = document.Database;
        // The document lock is held across the map build and every operation, so the whole batch
        // runs under one lock.
        using (document.LockDocument())
        {
            Dictionary<string, (ObjectId EntityId, string Layer)> existing;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // The map is built once before any writes and committed straight away. It keeps
                // ObjectIds and layer names, which stay usable after this transaction ends.
                existing = TranslationMetaXrecord.BuildExistingTranslationMap(database, transaction, request.TargetLanguage);
                transaction.Commit();
            }

            // A null Operations list gives an empty loop, so the result reports zero written and
            // zero failed.
            foreach (var operation in request.Operations ?? [])
            {
                try
                {
                    // The committed entity is no longer open, so what is reported is read inside the
                    // transaction.
                    var written = AtomicWritebackUnitTransaction.Execute(
                        () => database.TransactionManager.StartTransaction(),
                        transaction => WriteOne(database, transaction, request, operation, existing),
                        transaction => transaction.Commit());
                    // Runs only after a successful commit. Without it, a second operation on the
                    // same source in this request would not find the entity just written, and
                    // would leave two translations instead of replacing the first.
                    TranslationSourceHandleMap.SetCommittedTarget(existing, written.Meta.PrimarySourceHandle, written.Meta.SourceHandles, (written.EntityId, written.Layer));
                    results.Add(new AutoCadWritebackUnitResult(operation.UnitId, written.Handle, "written", written.Layer, string.Empty));
                }
                catch (Exception exception)
                {
                    Log.Warning(exception, "Writeback of unit {UnitId} failed", operation.UnitId);
                    // A failed unit reports an empty handle and the layer it asked for, since no
                    // entity exists to read one from.
                    results.Add(new AutoCadWritebackUnitResult(operation.UnitId, string.Empty, "failed", operation.TargetLayer, exception.Message));
                    failures.Add(new AutoCadWritebackFailure(operation.UnitId, exception.Message));
                }
            }
        }

        // Each result is either "written" or "failed", so the second count equals the number of
        // failures; for example, 5 operations with 3 written give (3, 2).
        var writtenCount = results.Count(static result => result.Status == "written");
        return new AutoCadWritebackResult(writtenCount, results.Count - writtenCount, results, failures);
    }

    private static WrittenTarget WriteOne(
        Database database,
        Transaction transaction,
        WritebackRequest request,
        WritebackOperationPayload operation,
        IReadOnlyDictionary<string, (ObjectId EntityId, string Layer)> existing)
    {
        // Throws when the handle doesn't resolve or the object isn't an Entity; the exception
        // rolls back only this unit's transaction.
        if (!TranslationEntityReader.TryResolveObjectId(database, operation.SourceHandle, out var sourceId) ||
            transaction.GetObject(sourceId, OpenMode.ForRead) is not Entity source)
        {
            throw new InvalidOperationException("原文对象不存在");
        }

        var sourceText = CadEntityTextSupport.ReadText(source)
            ?? throw new NotSupportedException($"暂不支持回写 {source.GetType().Name}");
        var sourceFingerprint = TranslationResultSafety.ComputeSourceFingerprint(sourceText);
        // An empty fingerprint skips the staleness check. Otherwise the stored fingerprint must
        // match the current text, ignoring case, or the unit fails.
        if (!string.IsNullOrEmpty(operation.TargetSourceFingerprint) &&
            !string.Equals(operation.TargetSourceFingerprint, sourceFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("翻译后原文发生变化");
        }

        // For MText and Dimension, placeholders are extracted again from the current source text
        // and restored into the translation. Other entities only get single-line preparation.
        var targetText = source is MText or Dimension
            ? CadEntityTextSupport.PrepareForWriteback(source, operation.TargetText, CadEntityTextSupport.ExtractForTranslation(source, sourceText).Placeholders).Text
            : TranslationEditTextPreparer.PrepareSingleLine(operation.TargetText);
        // Any mode that normalizes to neither replace nor bilingual append falls back to cloning
        // onto a layer.
        IWritebackStrategy strategy = WritebackModes.NormalizeOrDefault(operation.WritebackMode) switch
        {
            WritebackModes.ReplaceSource => new ReplaceSourceWritebackStrategy(),
            WritebackModes.BilingualAppend => new BilingualAppendWritebackStrategy(),
            _ => new CloneToLayerWritebackStrategy()
        };
        // Read before the strategy runs, so the metadata records the source as it was before any
        // change Apply makes.
        var sourceHandle = source.Handle.ToString();
        var sourceLayer = source.Layer;
        var target = strategy.Apply(source, targetText, operation.TargetLayer, database, transaction)
            ?? throw new InvalidOperationException("回写策略未生成译文实体");
        // A null ObjectId means Apply returned an entity not yet in the database. Only then is an
        // earlier translation erased, and never when that earlier entry is the source itself.
        if (target.ObjectId.IsNull)
        {
            if (existing.TryGetValue(sourceHandle, out var previous) && previous.EntityId != sourceId &&
                !previous.EntityId.IsErased && transaction.GetObject(previous.EntityId, OpenMode.ForWrite) is Entity old)
            {
                old.Erase();
            }

            // Attribute references are owned by their block reference; the translation goes into
            // the space that holds the block reference.
            var ownerId = transaction.GetObject(source.OwnerId, OpenMode.ForRead) is BlockReference reference ? reference.OwnerId : source.OwnerId;
            var owner = (BlockTableRecord)transaction.GetObject(ownerId, OpenMode.ForWrite);
            owner.AppendEntity(target);
            // Registering the entity with the transaction makes it commit or roll back together
            // with the rest of this unit.
            transaction.AddNewlyCreatedDBObject(target, true);
        }

        TranslationColorController.Apply(source, target, request.TranslationColorMode, request.ConsolidateTargetLayer, database, transaction);
        TranslationStyleController.Apply(target, operation.StyleOverride, database, transaction);
        if (target is Dimension dimension)
        {
            // Rebuilds the dimension's block so the new text, colour and style show in the
            // drawing.
            dimension.RecomputeDimensionBlock(true);
        }

        var meta = new TranslationMeta
        {
            SourceHandle = sourceHandle,
            SourceHandles = sourceHandle,
            PrimarySourceHandle = sourceHandle,
            SourceFingerprint = sourceFingerprint,
            TranslatedSourceFingerprint = string.IsNullOrEmpty(operation.TargetSourceFingerprint) ? sourceFingerprint : operation.TargetSourceFingerprint,
            SourceText = sourceText,
            SourceLayer = sourceLayer,
            TargetLanguage = request.TargetLanguage,
            UnitId = operation.UnitId,
            SessionId = request.SessionId,
            WrittenAt = DateTimeOffset.UtcNow
        };
        TranslationMetaXrecord.Attach(target, meta, transaction);
        // These values are read here because the entity is closed once the caller commits.
        return new WrittenTarget(target.ObjectId, target.Handle.ToString(), target.Layer, meta);
    }

    private sealed record WrittenTarget(ObjectId EntityId, string Handle, string Layer, TranslationMeta Meta);

    private sealed class WritebackRequest
    {
        public string SessionId { get; set; } = string.Empty;
        public string TargetLanguage { get; set; } = string.Empty;
        /// <summary>
        /// Requests without a colour mode keep the source's colour.
        /// </summary>
        public string TranslationColorMode { get; set; } = TranslationColorModes.PreserveSource;
        public bool ConsolidateTargetLayer { get; set; }
        public List<WritebackOperationPayload>? Operations { get; set; }
    }

    private sealed class WritebackOperationPayload
    {
        public string UnitId { get; set; } = string.Empty;
        public string SourceHandle { get; set; } = string.Empty;
        public string TargetText { get; set; } = string.Empty;
        public string TargetSourceFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Operations without a mode clone the translation onto a layer.
        /// </summary>
        public string WritebackMode { get; set; } = WritebackModes.CloneToLayer;
        public string TargetLayer { get; set; } = string.Empty;
        public WritebackStyleOverride? StyleOverride { get; set; }
    }
}
