/*
 * Builds a translation session from selected CAD text entities and later writes its confirmed
 * translations back into the open drawing. Writeback first checks that the selection's drawing key
 * matches the current document. It then re-reads each unit's source entity in a read-only
 * transaction and drops units whose entity is gone or whose text changed. The remaining units go
 * through a writeback plan, whose blocked units are reported and whose operations are run by the
 * AutoCAD executor. Stale, blocked and failed counts and reasons are merged into one report.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Contracts.Pipe;
using Pelrenor.Core.Documents;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Writeback;
using Pelrenor.Plugin.AutoCAD.QuickTranslation;
using Pelrenor.Plugin.AutoCAD.Writeback;

namespace Pelrenor.Plugin.AutoCAD.AgentWorkflow;

/// <summary>
/// The layer and style settings reach the writeback plan only when AdvancedWritebackEnabled is
/// true; otherwise null is passed in their place.
/// </summary>
internal sealed record AgentWorkflowCadSelection(
    string DocumentKey,
    string DrawingName,
    string SourceLanguage,
    string TargetLanguage,
    string Domain,
    string[] GlossaryPaths,
    string TranslationColorMode,
    bool ConsolidateLayer,
    TranslationSession Session,
    bool AdvancedWritebackEnabled = false,
    WritebackLayerSettings LayerSettings = null,
    WritebackStyleSettings StyleSettings = null)
{
    /// <summary>
    /// Only the languages, domain, glossary paths and session are serialized. The colour mode and
    /// layer options are left out. Keys are the workflow input's snake_case names (PipeJson).
    /// </summary>
    public string SerializeWorkflowInput()
        => JsonSerializer.Serialize(new
        {
            sourceLanguage = SourceLanguage,
            targetLanguage = TargetLanguage,
            domain = Domain,
            glossaryPaths = GlossaryPaths,
            session = Session
        }, PipeJson.Options);
}

/// <summary>
/// Only the units of ConfirmedSession are checked and written; Selection supplies the drawing name,
/// target language and layer options.
/// </summary>
internal sealed record AgentWorkflowWritebackRequest(
    AgentWorkflowCadSelection Selection,
    TranslationSession ConfirmedSession);

/// <summary>
/// Written and Failed come from the executor, Stale from the source re-read check and Blocked from
/// the plan. Details lists stale, then blocked, then failure reasons.
/// </summary>
internal sealed record AgentWorkflowWritebackReport(
    bool Success,
    int Written,
    int Failed,
    int Stale,
    int Blocked,
    string Message,
    IReadOnlyList<string> Details);

internal static class AgentWorkflowCadService
{
    /// <summary>
    /// Each entity becomes one pending unit with id "agent_" plus its handle, empty target text and
    /// no QA findings. Two entities with the same handle would produce the same unit id.
    /// </summary>
    public static TranslationSession BuildSession(Document document, IReadOnlyList<CadTextEntity> entities, string targetLanguage, string[] glossaryPaths)
    {
        if (entities.Count == 0)
        {
            throw new ArgumentException("选中文字不能为空。", nameof(entities));
        }
        // The N format gives 32 hex digits with no dashes.
        string sessionId = $"tw_agent_{Guid.NewGuid():N}";
        TranslationUnit[] units = entities.Select(entity => new TranslationUnit(
            $"agent_{entity.ObjectHandle}",
            entity,
            entity.SourceText,
            entity.NormalizedText,
            string.Empty,
            TranslationUnitStatus.Pending,
            Array.Empty<QaFinding>())).ToArray();
        return new TranslationSession(
            sessionId,
            new DrawingSnapshot(Path.GetFileName(document.Name), CadDrawingIdentity.ComputePathHash(document.Name), "AutoCAD", string.Empty),
            units,
            DateTimeOffset.UtcNow)
        {
            DwgFilePath = document.Name,
            TargetLanguage = targetLanguage,
            GlossaryRefs = glossaryPaths
        };
    }

    public static AgentWorkflowWritebackReport WriteConfirmedTranslations(Document document, AgentWorkflowWritebackRequest request)
    {
        string requestedKey = QuickTranslationCommandService.GetDocumentKey(request.Selection.DrawingName);
        string currentKey = QuickTranslationCommandService.GetDocumentKey(document.Name);
        // Keys are compared case-insensitively, and a mismatch returns before the database is
        // touched, with every count zero.
        if (!string.Equals(requestedKey, currentKey, StringComparison.OrdinalIgnoreCase))
        {
            return FailedReport("当前图纸与框选文字所属图纸不一致，已阻止回写。", 0);
        }
        var freshUnits = new List<TranslationUnit>();
        var staleNotes = new List<string>();
        // The transaction is used only for reading; Commit ends it with nothing modified.
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            foreach (TranslationUnit unit in request.ConfirmedSession.Units)
            {
                if (SourceTextIsCurrent(document.Database, transaction, unit, out string staleReason))
                {
                    freshUnits.Add(unit);
                }
                else
                {
                    staleNotes.Add($"Handle {unit.SourceEntity.ObjectHandle}：{staleReason}");
                }
            }
            transaction.Commit();
        }
        // Every unit is stale here, so the report carries only the stale count and notes.
        if (freshUnits.Count == 0)
        {
            return new AgentWorkflowWritebackReport(
                false,
                0,
                0,
                staleNotes.Count,
                0,
                "框选后的原文已经变化或删除，没有可安全回写的译文。",
                staleNotes);
        }
        // The with copy keeps every other session field and replaces only Units, so the plan never
        // sees stale units.
        TranslationSession safeSession = request.ConfirmedSession with { Units = freshUnits };
        WritebackPlan plan = new WritebackPlanBuilder().Build(
            safeSession,
            request.Selection.TargetLanguage,
            "clone_to_layer",
            request.Selection.ConsolidateLayer,
            WritebackValidationProfile.Standard,
            request.Selection.TranslationColorMode,
            request.Selection.AdvancedWritebackEnabled ? request.Selection.LayerSettings : null,
            request.Selection.AdvancedWritebackEnabled ? request.Selection.StyleSettings : null);
        // A blocked unit with several reasons yields one line per reason, so this array can be
        // longer than the Blocked count.
        string[] blockedDetails = plan.BlockedUnits.SelectMany(unit => unit.Reasons.Select(reason => $"{unit.UnitId}：{reason}")).ToArray();
        if (plan.Operations.Count == 0)
        {
            return new AgentWorkflowWritebackReport(
                false,
                0,
                0,
                staleNotes.Count,
                plan.BlockedUnits.Count,
                "没有译文通过写回安全检查，图纸未修改。",
                staleNotes.Concat(blockedDetails).ToArray());
        }
        JsonElement payload = WritebackPayloadBuilder.Build(plan);
        AutoCadWritebackResult result = new AutoCadWritebackExecutor().Execute(document, payload);
        string[] details = staleNotes.Concat(blockedDetails).Concat(result.Failures.Select(failure => $"{failure.UnitId}：{failure.Reason}")).ToArray();
        // Partial success still counts: Written 3 and Failed 1 gives true.
        bool success = result.Written > 0;
        string message = success
            ? $"回写完成：成功 {result.Written}，失败 {result.Failed}，原文变化跳过 {staleNotes.Count}，安全检查跳过 {plan.BlockedUnits.Count}。"
            : "回写未完成，没有创建或更新译文实体。";
        return new AgentWorkflowWritebackReport(success, result.Written, result.Failed, staleNotes.Count, plan.BlockedUnits.Count, message, details);
    }

    private static bool SourceTextIsCurrent(Database database, Transaction transaction, TranslationUnit unit, out string reason)
    {
        try
        {
            // Handles are hex strings, so "1A3" parses to 419; a malformed handle throws and is
            // caught below.
            long technicalHandle = long.Parse(unit.SourceEntity.ObjectHandle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (!database.TryGetObjectId(new Handle(technicalHandle), out ObjectId objectId)
                || transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity)
            {
                reason = "原文对象不存在";
                return false;
            }
            // An entity with no readable text compares as empty, so it only matches a unit whose
            // source text is also empty.
            string currentText = CadEntityTextSupport.ReadText(entity) ?? string.Empty;
            // Ordinal comparison treats any change in case or whitespace as a changed source.
            if (!string.Equals(currentText, unit.SourceEntity.SourceText, StringComparison.Ordinal))
            {
                reason = "翻译期间原文发生变化";
                return false;
            }
            reason = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            // Any exception is turned into a stale reason, so one unreadable unit does not stop
            // the loop over the others.
            reason = "无法重新读取原文：" + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Used only for the drawing-key mismatch, where the stale count passed is 0.
    /// </summary>
    private static AgentWorkflowWritebackReport FailedReport(string message, int stale)
        => new(false, 0, 0, stale, 0, message, Array.Empty<string>());
}
