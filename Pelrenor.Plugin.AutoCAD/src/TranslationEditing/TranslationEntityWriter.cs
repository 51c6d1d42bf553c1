/*
 * Writes edited translation text from an editor request back onto translated entities in an open
 * AutoCAD drawing, then passes the per-entity outcomes to a session sync step. Execute first
 * checks that the request was built for this same document object. It then locks the document and
 * writes each change in its own nested transaction inside one outer transaction, so a failed
 * change is rolled back without undoing the others. WriteOne checks each target, rewrites its text
 * by entity type, refreshes its attached translation metadata and re-reads what was stored. Errors
 * inside WriteOne are caught and returned as unsuccessful unit results rather than thrown.
 */
using System.Runtime.CompilerServices;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Core.Documents;
using Pelrenor.Core.Projects;
using Pelrenor.Core.Translation;
using Pelrenor.Plugin.AutoCAD.Writeback;
using cadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

internal sealed class TranslationEntityWriter
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<TranslationEntityWriter>();

    public TranslationEditSaveResult Execute(
        Autodesk.AutoCAD.ApplicationServices.Document document,
        TranslationEditSaveRequest request)
    {
        Throw.IfNull(document, nameof(document));
        Throw.IfNull(request, nameof(request));

        // A mismatched key means the request was built for a different document instance, so no
        // entity is touched and every change is reported as failed.
        var documentKey = GetDocumentKey(document);
        if (!string.Equals(documentKey, request.DocumentKey, StringComparison.OrdinalIgnoreCase))
            return BuildDocumentMismatchResult(request, documentKey);

        var results = new List<TranslationEditUnitResult>();
        using (document.LockDocument())
        using (var outerTransaction = document.Database.TransactionManager.StartTransaction())
        {
            foreach (var change in request.Changes)
            {
                // Disposing this inner transaction without Commit aborts it, so a failed change
                // leaves its entity unchanged while earlier successful changes stay pending in the
                // outer transaction.
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var result = WriteOne(document.Database, transaction, change);
                if (result.Success) transaction.Commit();
                results.Add(result);
            }

            outerTransaction.Commit();
        }

        // Sync runs after the document lock is released and receives failed results as well as
        // successful ones; the drawing name is used in preference to the request path when it is
        // present.
        var sync = new TranslationSessionSyncService().Sync(
            document.Name ?? request.DwgFilePath,
            results);
        return new TranslationEditSaveResult(
            request.DocumentKey,
            results,
            sync.UpdatedUnits,
            sync.Message);
    }

    /// <summary>
    /// The key is the runtime identity hash of the document object as eight uppercase hex digits (a
    /// hash of 255 gives "000000FF"), so it identifies this object instance in the current session,
    /// not the drawing file.
    /// </summary>
    public static string GetDocumentKey(Autodesk.AutoCAD.ApplicationServices.Document document)
    {
        return RuntimeHelpers.GetHashCode(document)
            .ToString("X8", CultureInfo.InvariantCulture);
    }

    private static TranslationEditUnitResult WriteOne(
        Database database,
        Transaction transaction,
        TranslationEditChange change)
    {
        if (string.IsNullOrWhiteSpace(change.EditedTargetText))
            return Failure(change.TargetHandle, "译文为空，未写入图纸");

        try
        {
            if (!TranslationEntityReader.TryResolveObjectId(
                    database, change.TargetHandle, out var objectId))
            {
                return Failure(change.TargetHandle, "译文实体已失效，请重新打开译文对照");
            }

            if (transaction.GetObject(objectId, OpenMode.ForWrite) is not Entity entity)
                return Failure(change.TargetHandle, "目标对象不是可编辑实体");

            var meta = TranslationMetaXrecord.Read(entity, transaction);
            if (meta is null)
                return Failure(change.TargetHandle, "目标对象已不再是同文译文实体");

            var currentText = TranslationEntityReader.ReadText(entity);
            if (currentText is null)
                return Failure(change.TargetHandle, $"暂不支持编辑 {entity.GetType().Name}");
            // The entity's current text must match exactly, by ordinal comparison, the text the
            // editor last read; any change made outside the editor in the meantime fails this unit
            // instead of being overwritten.
            if (!string.Equals(
                    currentText, change.ExpectedRawTargetText, StringComparison.Ordinal))
            {
                return Failure(
                    change.TargetHandle, "图中的译文已在窗口外发生变化；请重新读取后再保存");
            }

            // For attributes and DBText this stays true; for MText and dimensions it comes from
            // the preparer and only changes the success message, because the prepared text is
            // written either way.
            var formatPreserved = true;
            switch (entity)
            {
                case MText mText:
                    var preparedMText = TranslationEditTextPreparer.PrepareMText(
                        change.EditedTargetText, change.TargetPlaceholders);
                    mText.Contents = preparedMText.Text;
                    formatPreserved = preparedMText.FormatPreserved;
                    break;
                case Dimension dimension:
                    var preparedDimension =
                        DimensionTextProtector.PrepareForWriteback(
                            change.EditedTargetText, change.TargetPlaceholders);
                    CadEntityTextSupport.WriteText(dimension, preparedDimension.Text);
                    // The dimension block is rebuilt after the text is set so that the dimension's
                    // graphics reflect the new text.
                    dimension.RecomputeDimensionBlock(true);
                    formatPreserved = preparedDimension.FormatPreserved;
                    break;
                case AttributeReference attribute:
                    attribute.TextString = TranslationEditTextPreparer.PrepareSingleLine(
                        change.EditedTargetText);
                    break;
                case DBText dbText:
                    dbText.TextString = TranslationEditTextPreparer.PrepareSingleLine(
                        change.EditedTargetText);
                    break;
                default:
                    return Failure(change.TargetHandle, $"暂不支持编辑 {entity.GetType().Name}");
            }

            // A blank incoming fingerprint keeps the stored one, so a save that arrives without
            // fresh source information does not clear it.
            var updatedMeta = meta with
            {
                TranslatedSourceFingerprint = string.IsNullOrWhiteSpace(
                        change.CurrentSourceFingerprint)
                    ? meta.TranslatedSourceFingerprint
                    : change.CurrentSourceFingerprint,
                LastWrittenBy = "editor",
                WrittenAt = DateTimeOffset.UtcNow
            };
            TranslationMetaXrecord.Attach(entity, updatedMeta, transaction);

            // The text is read back after writing so the result reports what the entity actually
            // holds; for dimensions and MText it is split again into plain text and placeholder
            // tokens.
            var written = TranslationEntityReader.ReadText(entity) ?? string.Empty;
            var stored = entity switch
            {
                Dimension => DimensionTextProtector.Extract(written),
                MText => MTextFormatProtector.Extract(written),
                _ => (Text: written, Placeholders: Array.Empty<PlaceholderToken>())
            };
            return new TranslationEditUnitResult(
                change.TargetHandle,
                true,
                formatPreserved,
                formatPreserved ? "已保存" : "格式标记不完整，已按安全普通文字保存",
                written,
                stored.Text,
                stored.Placeholders,
                updatedMeta);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            Log.Warning(ex, "Translation editor failed to write entity {Handle}",
                change.TargetHandle);
            return Failure(
                change.TargetHandle,
                DescribeCadFailure(ex));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Translation editor failed to write entity {Handle}",
                change.TargetHandle);
            return Failure(change.TargetHandle, ex.Message);
        }
    }

    private static string DescribeCadFailure(Autodesk.AutoCAD.Runtime.Exception exception)
    {
        // Only the erased, unknown-handle and locked-layer statuses get specific messages; any
        // other status falls back to AutoCAD's own exception message.
        return exception.ErrorStatus switch
        {
            Autodesk.AutoCAD.Runtime.ErrorStatus.WasErased =>
                "译文实体已删除，未写入",
            Autodesk.AutoCAD.Runtime.ErrorStatus.UnknownHandle =>
                "译文实体已失效，未写入",
            Autodesk.AutoCAD.Runtime.ErrorStatus.OnLockedLayer =>
                "译文图层已锁定，未写入",
            _ => $"AutoCAD 拒绝写入：{exception.Message}"
        };
    }

    /// <summary>
    /// Failure results carry empty texts, no placeholders and no metadata, and are marked as not
    /// format-preserved.
    /// </summary>
    private static TranslationEditUnitResult Failure(string handle, string message)
    {
        return new TranslationEditUnitResult(
            handle,
            false,
            false,
            message,
            string.Empty,
            string.Empty,
            [],
            null);
    }

    private static TranslationEditSaveResult BuildDocumentMismatchResult(
        TranslationEditSaveRequest request,
        string actualDocumentKey)
    {
        var unitResults = request.Changes
            .Select(change => Failure(change.TargetHandle, "当前图纸已切换，未执行任何写入"))
            .ToArray();
        Log.Warning(
            "Translation edit request document mismatch. Expected={Expected}, Actual={Actual}",
            request.DocumentKey,
            actualDocumentKey);
        return new TranslationEditSaveResult(request.DocumentKey, unitResults, 0, string.Empty);
    }
}
