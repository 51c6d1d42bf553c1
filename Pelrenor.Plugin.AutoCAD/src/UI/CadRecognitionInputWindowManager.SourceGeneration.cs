/*
 * Runs the source-generation actions of the recognition input window against the local Host
 * client. These actions prepare a generation authorization, query past generations, execute or
 * commit a generation, register the CAD receipt, hand off to the workspace and audit current
 * targets. Shared fields carry state from one action to the next, and each remote result passes
 * VerifyGeneration plus plan or receipt binding before it replaces _sourceGeneration. After every
 * await the handler re-checks Live(id) and returns true without touching state when that fails.
 * Follow-up steps are posted to the window dispatcher as new requests rather than called directly,
 * so source_generate_flow chains prepare, save and execute across several turns.
 */
using System.IO;
using Serilog;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using Win = System.Windows;
using WinThreading = System.Windows.Threading;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed partial class CadRecognitionInputWindowManager
{
    private async Task<bool> HandleSourceGenerationActionAsync(string action, LocalClient client, CancellationToken token, CadRecognitionInputWindow window, Guid id)
    {
        // Only these seven actions are handled here; any other action returns false and is left
        // untouched.
        switch (action)
        {
            case "source_save_generation":
            case "source_query_generation":
            case "source_register_receipt":
            case "source_execute_generation":
            case "source_save_audit":
            case "source_open_workspace":
            case "source_generate_flow":
                break;
            default:
                return false;
        }

        // EnsureCurrent runs for every handled action before any shared state is read.
        EnsureCurrent();
        // If the held generation's plan hash equals the current preview's plan hash, the flow goes
        // straight to execution. Otherwise it validates that preparation is allowed and starts the
        // save path. Clearing the marker first keeps an earlier flow from auto-executing.
        if (action == "source_generate_flow")
        {
            _generateAfterPreparePlan = null;
            if (_sourceGeneration is not null && _sourcePreview?.PlanSha256 == _sourceGeneration.Generation.PlanSha256)
            {
                window.Dispatcher.BeginInvoke(new Action(() => RequestSourceGenerationExecute(id)));
                return true;
            }

            ValidateSourceGenerationAction("source_prepare_generation");
            // The save branch later compares this hash with the prepared generation's PlanSha256
            // and posts execution only on a match.
            _generateAfterPreparePlan = _sourcePreview.PlanSha256;
            window.Dispatcher.BeginInvoke(new Action(() => RequestSourceGenerationSave(id)));
            return true;
        }

        if (action == "source_save_generation")
        {
            ValidateSourceGenerationAction("source_prepare_generation");
            // Preview and candidate are read into locals once, so the request is built from one
            // consistent snapshot even though fields can change across the await.
            RecognizedSourcePreviewDto preview = _sourcePreview;
            CadRecognizedSourceNativeResult candidate = _sourceGenerationCandidate;
            // Each save gets a fresh operation id. The id is marked pending and put into the
            // window's query box before the remote call, so the query action can still find the
            // operation by this id if the response never arrives.
            _sourceGenerationOperationId = "source_generation_op_" + Guid.NewGuid().ToString("N");
            _sourceGenerationDocumentId = preview.DocumentId;
            _sourceGenerationPending = true;
            window.SetGenerationQueryIdentity(_sourceGenerationOperationId);

            GetRecognizedSourceGenerationResultDto prepared;
            try
            {
                prepared = await client.PrepareRecognizedSourceGenerationAsync(
                    preview.DocumentId,
                    preview.DocumentRevision,
                    _sourceGenerationOperationId,
                    new PrepareRecognizedSourceGenerationRequestDto
                    {
                        PreviewId = preview.Id,
                        AdoptionSha256 = preview.Adoption.AdoptionSha256,
                        DisplaySessionId = preview.DisplaySessionId,
                        CurrentMeasurement = candidate.Probe
                    },
                    token);
            }
            catch (LocalRemoteException ex) when (ex.Code == "recognition.generation_invalid" || ex.Code == "recognition.revision_conflict")
            {
                // Only these two error codes clear the pending flag, and only while the window is
                // live. Other failures leave _sourceGenerationPending true. Both cases rethrow.
                if (Live(id))
                {
                    _sourceGenerationPending = false;
                }

                throw;
            }

            if (!Live(id))
            {
                return true;
            }

            // The prepared generation must verify and bind to the current _sourcePlan before it is
            // stored. The query box then switches from the operation id to the generation id.
            VerifyGeneration(prepared);
            RecognizedSourceGenerationBinding.RequirePlan(prepared.Generation, _sourcePlan);
            _sourceGeneration = prepared;
            _sourceGenerationPending = false;
            window.SetGenerationQueryIdentity(prepared.Generation.Id);
            window.ShowSourcePlanState("Host 已保存两分钟生成授权；生成前仍需在 CAD 明确确认。尚未写入 CAD。", prepared);
            // Example: the flow stored hash H and the prepared plan hash is H, so execution is
            // posted. A plain save leaves the marker null, which never equals a non-null hash. The
            // marker is cleared either way.
            bool generateNow = _generateAfterPreparePlan == prepared.Generation.PlanSha256;
            _generateAfterPreparePlan = null;
            if (generateNow)
            {
                window.Dispatcher.BeginInvoke(new Action(() => RequestSourceGenerationExecute(id)));
            }

            return true;
        }

        // The remaining actions need a document id. It comes from the last save or query, else
        // from the loaded review; with neither the action throws.
        string documentId = _sourceGenerationDocumentId
            ?? _review?.Document.DocumentId
            ?? throw new InvalidOperationException("请先载入对应识别任务。");

        if (action == "source_query_generation")
        {
            string identity = window.GenerationQueryIdentity;
            // An empty query box falls back to the held generation's id, then to the last
            // operation id.
            if (identity.Length == 0)
            {
                identity = _sourceGeneration?.Generation.Id
                    ?? _sourceGenerationOperationId
                    ?? throw new InvalidOperationException("请输入历史生成 ID 或原操作编号。");
            }

            // Ids are classified by prefix. "source_generation_op_ab" is sent as OperationId, and
            // "source_generation_xy" as GenerationId. Anything without the "source_generation_"
            // prefix is also sent as OperationId.
            GetRecognizedSourceGenerationRequestDto request =
                !identity.StartsWith("source_generation_", StringComparison.Ordinal) || identity.StartsWith("source_generation_op_", StringComparison.Ordinal)
                    ? new GetRecognizedSourceGenerationRequestDto { OperationId = identity }
                    : new GetRecognizedSourceGenerationRequestDto { GenerationId = identity };
            GetRecognizedSourceGenerationResultDto queried = await client.GetRecognizedSourceGenerationAsync(documentId, request, token);
            if (!Live(id))
            {
                return true;
            }

            VerifyGeneration(queried);
            // While a captured receipt still awaits registration, switching to a different
            // generation is refused.
            if (_pendingSourceReceipt is not null && _pendingSourceReceipt.GenerationId != queried.Generation.Id)
            {
                throw new InvalidOperationException("上次原回执尚待登记，请先查询或补登记该操作，再切换历史生成。");
            }

            // The plan is fetched by the generation's PlanId and bound to it before any field
            // changes. After a query, _sourcePlan and _sourceGeneration therefore describe the
            // same plan.
            RecognizedSourcePlanDto plan = await client.GetRecognizedSourcePlanAsync(
                documentId,
                new GetRecognizedSourcePlanRequestDto { PlanId = queried.Generation.PlanId },
                token);
            if (!Live(id))
            {
                return true;
            }

            RecognizedSourceGenerationBinding.RequirePlan(queried.Generation, plan);
            _sourceGeneration = queried;
            _sourcePlan = plan;
            _sourceGenerationDocumentId = queried.Generation.DocumentId;
            _sourceGenerationPending = false;
            window.ShowSourcePlanState("已查询历史生成和回执；不恢复可见采用、不重放 CAD。需要时核对当前目标或补登记原回执。DWG 保存状态尚未核对。", queried);
            return true;
        }

        // Every action below operates on the held generation; without one they throw.
        RecognizedSourceGenerationDto generation = _sourceGeneration?.Generation
            ?? throw new InvalidOperationException("请先准备或查询生成授权。");

        if (action == "source_open_workspace")
        {
            // Handoff is refused while a receipt awaits registration. Otherwise it re-reads the
            // generation, requires complete targets against _sourcePlan, and needs a RegisteredAt
            // time.
            if (_pendingSourceReceipt is not null)
            {
                throw new InvalidOperationException("原文已经生成，请先补登记原回执；无需再次生成。");
            }

            GetRecognizedSourceGenerationResultDto current = await client.GetRecognizedSourceGenerationAsync(
                documentId,
                new GetRecognizedSourceGenerationRequestDto { GenerationId = generation.Id },
                token);
            if (!Live(id))
            {
                return true;
            }

            VerifyGeneration(current);
            CadRecognizedSourceHandoff.RequireCompleteTargets(_sourcePlan, current);
            if (!current.RegisteredAt.HasValue)
            {
                throw new InvalidOperationException("Host 尚未登记原回执，请先核对并补登记。");
            }

            _sourceGeneration = current;
            window.ShowSourcePlanState($"准备交接本次 {current.Receipt.Targets.Count} 个原文对象；即将重新读取当前 CAD 目标，不会重新生成。", current);
            window.Dispatcher.BeginInvoke(new Action(() => BeginSourceWorkspaceHandoff(id)));
            return true;
        }

        if (action == "source_execute_generation")
        {
            // Host state is re-read first. An existing receipt means the operation already
            // finished, so the window only displays it. The commit step is posted only when there
            // is no receipt.
            GetRecognizedSourceGenerationResultDto current = await client.GetRecognizedSourceGenerationAsync(
                documentId,
                new GetRecognizedSourceGenerationRequestDto { GenerationId = generation.Id },
                token);
            if (!Live(id))
            {
                return true;
            }

            VerifyGeneration(current);
            _sourceGeneration = current;
            if (current.Receipt is not null)
            {
                window.ShowSourcePlanState("原操作已有回执，只允许核对；再次生成需显式建立新计划与操作。", current);
                return true;
            }

            ValidateSourceGenerationAction("source_commit_generation");
            window.Dispatcher.BeginInvoke(new Action(() => BeginSourceGenerationCommit(id)));
            return true;
        }

        if (action == "source_register_receipt")
        {
            // The current Host generation is read first. The receipt is recorded only when Host
            // has none, under an operation id fixed by the generation id, so a retry reuses the
            // same id. A Host receipt whose hash differs from the CAD receipt throws instead.
            RecognizedSourceReceiptDto receipt = _pendingSourceReceipt
                ?? throw new InvalidOperationException("原回执缺失，请先核对 DWG 操作 marker。");
            RecognizedSourceGenerationBinding.RequireReceipt(generation, receipt);
            GetRecognizedSourceGenerationResultDto registered = await client.GetRecognizedSourceGenerationAsync(
                documentId,
                new GetRecognizedSourceGenerationRequestDto { GenerationId = generation.Id },
                token);
            if (registered.Receipt is null)
            {
                registered = await client.RecordRecognizedSourceReceiptAsync(
                    documentId,
                    generation.DocumentRevision,
                    "source_receipt_op_" + generation.Id,
                    new RecordRecognizedSourceReceiptRequestDto { Receipt = receipt },
                    token);
            }
            else if (registered.Receipt.ReceiptSha256 != receipt.ReceiptSha256)
            {
                throw new InvalidDataException("Host 回执与 CAD 原回执冲突。");
            }

            // Liveness is checked after both remote calls. If it fails, the Host-side registration
            // stands but the local pending receipt stays set.
            if (!Live(id))
            {
                return true;
            }

            VerifyGeneration(registered);
            _sourceGeneration = registered;
            _pendingSourceReceipt = null;
            // The message shows the target count only when Outcome is "committed"; any other
            // outcome gets the uncommitted message.
            window.ShowSourcePlanState(
                registered.Receipt.Outcome == "committed"
                    ? $"原文已生成 {registered.Receipt.Targets.Count} 个对象，Host 回执已登记。可点击“打开翻译工作区”；生成不自动保存 DWG。"
                    : "未提交结果已登记，历史操作保持不变。",
                registered);
            return true;
        }

        // Only source_save_audit reaches this point. It submits the candidate's audit facts under
        // a new random operation id each time, so repeated audits are recorded separately.
        AuditRecognizedSourceTargetsRequestDto audit = _sourceGenerationCandidate?.Audit
            ?? throw new InvalidOperationException("当前目标核对事实缺失。");
        GetRecognizedSourceGenerationResultDto audited = await client.AuditRecognizedSourceTargetsAsync(
            documentId,
            "source_audit_op_" + Guid.NewGuid().ToString("N"),
            audit,
            token);
        // Here a non-live window skips only the local update; the audit has already been submitted
        // and the method still returns true.
        if (Live(id))
        {
            VerifyGeneration(audited);
            _sourceGeneration = audited;
            window.ShowSourcePlanState("当前目标核对已登记；缺失或变化保留为新 audit，原提交不回退。该核对不证明 DWG 已保存。", audited);
        }

        return true;
    }

    // The flow's next steps, each posted to the dispatcher by the handler above and run only while
    // the same window is live. Saving an authorization first needs the native prepare
    // measurement, whose completion requests source_save_generation.
    private void RequestSourceGenerationSave(Guid id) { if (Live(id)) Request("source_prepare_generation"); }

    private void RequestSourceGenerationExecute(Guid id) { if (Live(id)) Request("source_execute_generation"); }

    private void BeginSourceGenerationCommit(Guid id) { if (Live(id)) Request("source_commit_generation"); }

    private void BeginSourceWorkspaceHandoff(Guid id) { if (Live(id)) Request("source_handoff_workspace"); }
}
