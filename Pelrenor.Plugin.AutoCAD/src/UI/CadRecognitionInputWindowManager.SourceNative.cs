/*
 * Handles the recognition review edits and the source-text pipeline of the input window: line
 * edits, candidate adoption, confirmation, exclusion, split and merge; cancelling a run; member
 * assignment, style, probe, preview and generation; and restoring plans and generations from
 * history. Each source_ action first passes ValidateSourceNativeAction, which checks the shared
 * fields (_review, _sourcePlan, _sourceAssignments, _sourceGeneration, _pendingSourceReceipt and
 * the pending-split fields) against what the window shows. When the native work ends,
 * CompleteSourceNative stores its result or queues the next step through Dispatcher.BeginInvoke
 * and Request. A split result queues split_save, which ChangeReviewAsync consumes. A prepared
 * generation queues source_save_generation. A commit, audit or recovery queues source_save_audit
 * or source_register_receipt.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed partial class CadRecognitionInputWindowManager
{
    /// <summary>
    /// Turns one review action into a single change and sends it to the Host with the expected
    /// review revision. It then reloads the full review, so the window only shows what the Host
    /// stored, not a locally patched copy.
    /// </summary>
    private async Task ChangeReviewAsync(
        CadRecognitionInputWindow window,
        LocalClient client,
        string action,
        Guid id,
        CancellationToken token)
    {
        EnsureCurrent();
        var review = _review ?? throw new InvalidOperationException("请先载入校对结果。");
        // split_save is queued by CompleteSourceNative after the native split. It uses the line
        // recorded then, not the current selection, which may have moved in the meantime.
        var line = action == "split_save"
            ? review.Lines.SingleOrDefault(x => x.Id == _pendingSplitLineId)
            : window.SelectedLine;
        if (line is null)
            throw new InvalidOperationException("请先选择一行，或重载已变化的校对。");
        // Every action other than edit and split_save needs the editor text to equal the stored
        // line text. Adopting, merging, excluding or confirming must not silently drop a pending
        // edit.
        if (action is not ("edit" or "split_save") && window.EditedText != line.SourceText)
            throw new InvalidOperationException("本行有未保存编辑，请先保存本行，再采用、合并、排除或确认。");
        RecognitionReviewChangeDto change;
        if (action == "edit")
        {
            change = new() { Kind = "edit", LineId = line.Id, Text = window.EditedText };
        }
        else if (action == "adopt")
        {
            var candidate = window.SelectedCandidate
                ?? throw new InvalidOperationException("请先选择候选。");
            change = new() { Kind = "adopt", LineId = line.Id, CandidateId = candidate.Id };
        }
        else if (action == "confirm")
        {
            if (window.EditedText != line.SourceText)
                throw new InvalidOperationException("当前编辑尚未保存；请先保存本行，再核对并确认。");
            // Confirmation acknowledges every issue currently listed on the line. Issues added by
            // a later reload are not covered by this confirmation.
            change = new()
            {
                Kind = "confirm",
                LineId = line.Id,
                AcknowledgedIssueIds = line.Issues.Select(x => x.Id).ToList()
            };
        }
        else if (action == "exclude")
        {
            change = new() { Kind = "exclude", LineId = line.Id, Excluded = !line.Excluded };
        }
        else if (action == "split_save")
        {
            // The split parts were computed for a specific mapping and line content version. If
            // either changed since the native split, the parts may no longer fit the line, so the
            // save is refused.
            if (_pendingSplitParts is null
                || _pendingSplitMapping != review.Original.MappingId
                || line.ContentVersion != _pendingSplitContentVersion)
                throw new InvalidOperationException("拆分行或映射已变化，请重新核对各行范围。");
            change = new() { Kind = "split", LineId = line.Id, Parts = _pendingSplitParts };
        }
        else
        {
            // Any action not matched above is treated as merge. The merged ids are taken in review
            // line order, not selection order, and the new line gets a fresh "merged_" id.
            var selected = window.SelectedLineIds;
            if (selected.Count < 2)
                throw new InvalidOperationException("请按 Ctrl / Shift 选择至少两行。");
            change = new()
            {
                Kind = "merge",
                LineIds = review.Lines.Where(x => selected.Contains(x.Id))
                    .Select(x => x.Id).ToList(),
                NewLineId = "merged_" + Guid.NewGuid().ToString("N"),
                Join = "new_line"
            };
        }
        // Each call gets a new operation id. ExpectedReviewRevision lets the Host reject a change
        // made against an outdated review.
        var result = await client.UpdateRecognitionReviewAsync(
            review.Document.DocumentId, review.Document.Revision,
            operationId: Guid.NewGuid().ToString("N"),
            request: new()
            {
                RegionId = review.Original.RegionId,
                MappingId = review.Original.MappingId,
                ExpectedReviewRevision = review.ReviewRevision,
                ChangedAt = DateTimeOffset.UtcNow,
                Change = change
            },
            cancellationToken: token);
        // Only these three statuses count as success; "already_applied" and "no_change" are
        // accepted as well. Any other status is reported as a revision conflict.
        if (result.Status is not ("written" or "already_applied" or "no_change"))
            throw new InvalidOperationException("校对版本已变化，请重载校对后重新操作。原始证据保留。");
        var loaded = await client.GetRecognitionReviewAsync(
            review.Document.DocumentId, review.Original.RegionId,
            review.Original.MappingId, token);
        // The reload has already happened, but window state is updated only while Live(id) holds.
        // The pending split is therefore kept if the window is no longer live.
        if (!Live(id)) return;
        if (action == "split_save")
        {
            _pendingSplitParts = null;
            _pendingSplitLineId = null;
            _pendingSplitMapping = null;
        }
        // RefreshSourcePlanReview receives the new review before _review is replaced, so it can
        // compare it with the previous value still held in the field.
        RefreshSourcePlanReview(window, loaded);
        _review = loaded;
        window.SetReview(loaded);
        Render(window);
        window.ShowStatus("校对已由 Host 保存；内容修改会撤销相关行确认，原始候选始终保留。");
    }

    /// <summary>
    /// Starts a cancel only when a client, run document and running operation id are all known. The
    /// call is not awaited, so the UI thread is not blocked.
    /// </summary>
    private void CancelRecognition()
    {
        if (_client is not null
            && _runDocumentId is not null
            && _runningOperationId is not null)
            _ = CancelRecognitionAsync(
                _client, _runDocumentId, _runningOperationId, _windowId);
    }

    private async Task CancelRecognitionAsync(
        LocalClient client, string documentId, string operationId, Guid id)
    {
        // The cancel request is bounded to 5 seconds. A timeout lands in the catch below, like any
        // other failure.
        using var timeout = new CancellationTokenSource(
            TimeSpan.FromSeconds(5));
        try
        {
            await client.CancelRecognitionAsync(
                documentId, operationId, timeout.Token);
        }
        catch
        {
            // Any failure, including the timeout, is reported only as "not acknowledged". The run
            // may still have been cancelled, so the user is told to query its final state.
            if (Live(id))
                _window!.ShowStatus("取消信号未得到确认；请查询上次运行的最终状态。");
        }
    }


    /// <summary>
    /// Drops the generation authorization, the pending flags, the native candidate, the
    /// unregistered receipt and the queued generate-after-prepare plan together. A half-cleared set
    /// could let a commit pair with an unrelated authorization.
    /// </summary>
    private void ResetSourceGenerationState()
    {
        _sourceGeneration = null;
        _sourceGenerationOperationId = null;
        _sourceGenerationDocumentId = null;
        _sourceGenerationPending = false;
        _sourceGenerationCandidate = null;
        _pendingSourceReceipt = null;
        _generateAfterPreparePlan = null;
    }

    /// <summary>
    /// Runs only for prepare and commit generation. Both need an adopted preview whose plan,
    /// display session and geometry are still shown in CAD (HasSourceDisplay), with no
    /// authorization query or receipt registration outstanding.
    /// </summary>
    private void ValidateSourceGenerationAction(string action)
    {
        if (action is not ("source_prepare_generation" or "source_commit_generation"))
            return;
        var preview = _sourcePreview
            ?? throw new InvalidOperationException("请先显示并采用完整预览。");
        if (preview.Adoption is null
            || _sourceGenerationPending
            || _pendingSourceReceipt is not null
            || !HasSourceDisplay(
                _windowId, preview.PlanSha256, preview.DisplaySessionId,
                preview.GeometrySha256))
            throw new InvalidOperationException("当前可见采用不可生成，或上次结果待核对。");
        // A second prepare for the same plan id is refused while an authorization for it is held,
        // so one plan does not end up with two authorizations.
        if (action == "source_prepare_generation"
            && _sourceGeneration is not null
            && _sourceGeneration.Generation.PlanId == preview.PlanId)
            throw new InvalidOperationException(
                "本计划已有生成授权，请查询并核对；过期后显式建立新计划。");
        if (action == "source_commit_generation")
        {
            // A commit needs an authorization with no receipt yet whose plan, preview and adoption
            // hashes all equal the visible preview's, checked before ExpiresAt. For example, any
            // change to the preview changes PreviewSha256 and blocks the commit until a new
            // prepare.
            if (_sourceGeneration is null
                || _sourceGeneration.Receipt is not null
                || _sourceGeneration.Generation.PlanSha256 != preview.PlanSha256
                || _sourceGeneration.Generation.PreviewSha256
                    != preview.PreviewSha256
                || _sourceGeneration.Generation.AdoptionSha256
                    != preview.Adoption.AdoptionSha256
                || DateTimeOffset.UtcNow
                    >= _sourceGeneration.Generation.ExpiresAt)
                throw new InvalidOperationException("授权缺失、过期或已执行，请先查询原操作。");
        }
    }

    /// <summary>
    /// Runs the materializer synchronously with no cancellation. It passes a callback that
    /// re-checks that the authorized display is still shown, so the materializer can verify it
    /// again during execution.
    /// </summary>
    public RecognizedSourceReceiptDto CommitSourceGeneration(
        CadRecognitionNativeRequest request,
        CadRecognitionCaptureDto current)
    {
        var generation = request.SourceGeneration!.Generation;
        // The counter is raised for the duration of the commit and lowered in finally, even if
        // Execute throws. Other code can read it to tell that this manager's own measurement is in
        // progress.
        _ownSourceMeasurement++;
        try
        {
            return CadRecognizedSourceMaterializer.Execute(
                request.Document, request.Lease, request.SourcePlan!,
                generation, current,
                () => HasSourceDisplay(
                    request.WindowId, generation.PlanSha256,
                    generation.DisplaySessionId, generation.GeometrySha256),
                CancellationToken.None);
        }
        finally
        {
            _ownSourceMeasurement--;
        }
    }

    /// <summary>
    /// Keeps the native result as the candidate for the next Host call and chooses that call. After
    /// prepare it is source_save_generation; otherwise source_save_audit when an audit was
    /// produced, else source_register_receipt.
    /// </summary>
    private void CompleteSourceGeneration(
        CadRecognitionNativeRequest request,
        CadRecognizedSourceNativeResult result,
        CadRecognitionInputWindow window)
    {
        _sourceGenerationCandidate = result;
        var next = request.Action == "source_prepare_generation"
            ? "source_save_generation"
            : result.Audit is not null ? "source_save_audit" : "source_register_receipt";
        // A receipt means CAD has changed, or has rolled back. The preview and the verified
        // location are cleared, and the receipt stays pending, blocking context changes, until it
        // is registered.
        if (result.Receipt is not null)
        {
            _pendingSourceReceipt = result.Receipt;
            ClearSourcePreview();
            _input.InvalidateNativeLocation();
            window.ShowSourcePlanState(
                result.Receipt.Outcome == "committed"
                    ? "CAD 已整区生成可编辑原文，原字划保留；回执待登记。"
                    + "生成没有保存 DWG，请按需要自行保存。"
                    : "本次未提交，整区已回滚；正在登记原结果，不能直接重放。",
                result.Receipt);
        }
        // The follow-up is queued on the dispatcher instead of called directly, so it starts after
        // the current completion returns, and only if the request's window is still live.
        window.Dispatcher.BeginInvoke(() =>
        {
            if (Live(request.WindowId))
                Request(next);
        });
    }

    private static void VerifyGeneration(
        GetRecognizedSourceGenerationResultDto value) =>
        RecognizedSourceGenerationBinding.RequireResult(value);

    /// <summary>
    /// Guards switching region or history. An unregistered receipt, an unanswered authorization or
    /// an unsaved line edit would otherwise lose its context.
    /// </summary>
    private void EnsureContextCanChange(CadRecognitionInputWindow window)
    {
        if (_pendingSourceReceipt is not null)
            throw new InvalidOperationException(
                "原生成回执尚待登记，请先补登记或查询同一操作，再切换区域或历史。");
        if (_sourceGenerationPending)
            throw new InvalidOperationException(
                "生成授权结果尚待查询，请先查询原操作，再切换区域或历史。");
        var local = window.SelectedLine;
        if (local is not null && window.EditedText != local.SourceText)
            throw new InvalidOperationException(
                "本行有未保存编辑，请先保存本行；需要放弃时可明确重载校对。");
    }

    private void ClearSourceHistory(CadRecognitionInputWindow window)
    {
        _sourceHistoryDocumentId = null;
        window.ClearSourceHistory();
    }

    /// <summary>
    /// Returns false for actions it does not own, so the caller can dispatch them elsewhere.
    /// source_history only refreshes the catalog; the other two restore a plan, optionally with its
    /// generation, together with the review of the run it was made from.
    /// </summary>
    private async Task<bool> RunSourceHistoryActionAsync(
        string action,
        CadRecognitionInputWindow window,
        LocalClient client,
        Guid id,
        CancellationToken token)
    {
        if (action is not ("source_history" or "source_history_plan"
            or "source_history_generation"))
            return false;
        if (action == "source_history")
        {
            await LoadSourceHistoryAsync(client, token, id, window);
            if (Live(id))
                window.ShowStatus(
                    "本区域计划与生成目录已刷新；目录不核对当前 CAD，不会重放模型或生成。");
            return true;
        }
        EnsureContextCanChange(window);
        var documentId = _sourceHistoryDocumentId
            ?? throw new InvalidOperationException("请先刷新本区域记录。");
        GetRecognizedSourceGenerationResultDto? generation = null;
        RecognizedSourcePlanDto plan;
        if (action == "source_history_generation")
        {
            var selected = window.SelectedSourceGeneration
                ?? throw new InvalidOperationException("请选择生成记录。");
            // For a generation, the record is fetched and checked first. Its plan is then fetched
            // by the plan id inside the generation, bound to it, and compared with the catalog
            // row, so a catalog entry cannot pair a generation with another plan.
            generation = await client.GetRecognizedSourceGenerationAsync(
                documentId, new() { GenerationId = selected.GenerationId }, token);
            VerifyGeneration(generation);
            plan = await client.GetRecognizedSourcePlanAsync(
                documentId, new()
                {
                    PlanId = generation.Generation.PlanId
                }, token);
            RecognizedSourceGenerationBinding.RequirePlan(
                generation.Generation, plan);
            if (plan.PlanSha256 != selected.PlanSha256
                || plan.RegionId != selected.RegionId
                || plan.MappingId != selected.MappingId)
                throw new InvalidDataException("生成目录与完整计划不一致。");
        }
        else
        {
            var selected = window.SelectedSourcePlan
                ?? throw new InvalidOperationException("请选择原文计划。");
            plan = await client.GetRecognizedSourcePlanAsync(
                documentId, new() { PlanId = selected.Id }, token);
            if (plan.PlanSha256 != selected.PlanSha256
                || plan.RegionId != selected.RegionId
                || plan.MappingId != selected.MappingId)
                throw new InvalidDataException("计划目录与完整计划不一致。");
        }
        VerifySourcePlan(plan);
        // The restored plan must belong to both the catalog's document and the drawing identity of
        // the current lease, so history from another drawing is refused.
        if (plan.DocumentId != documentId
            || plan.DrawingIdentity != _lease.DrawingIdentity)
            throw new InvalidDataException("历史计划不属于当前图纸身份。");
        // The plan must trace back to one completed local recognition run with the same region,
        // mapping and capture artifact. No match throws the message below. More than one match
        // makes SingleOrDefault throw, so history is never attached to a different review.
        var run = (await client.ListRecognitionRunsAsync(documentId, token)).Items
            .SingleOrDefault(x => x.Stage == "local_recognition"
                && x.Status == "completed"
                && x.RegionId == plan.RegionId
                && x.MappingId == plan.MappingId
                && x.CaptureArtifactId == plan.CaptureArtifactId)
            ?? throw new InvalidDataException(
                "原计划对应的成功识别记录缺失，历史不能套用其他校对。");
        // Live(id) is checked after each await. State is only replaced for a window that is still
        // live.
        if (!Live(id))
            return true;
        await LoadRunAsync(window, client, documentId, run, id, token);
        if (!Live(id))
            return true;
        // Plan, preview and generation state are all cleared before the restored values are set.
        // _sourcePlanFromHistory then marks the plan as view-only, which
        // ValidateSourceNativeAction enforces.
        ResetSourcePlanState();
        ResetSourcePreviewHistory();
        ResetSourceGenerationState();
        _sourcePlan = plan;
        _sourcePlanFromHistory = true;
        _sourcePlanDocumentId = documentId;
        _sourcePlanOperationId = plan.OperationId;
        if (generation is not null)
        {
            _sourceGeneration = generation;
            _sourceGenerationDocumentId = documentId;
            _sourceGenerationOperationId = generation.Generation.OperationId;
            window.SetGenerationQueryIdentity(generation.Generation.Id);
        }
        window.ShowSourcePlanState(
            generation is null
                ? "已恢复历史计划及对应校对。计划只供查看；新生成需重新核对当前成员、样式和完整预览。"
                : "已恢复生成及对应校对。可核对当前目标、补登记原回执或打开翻译工作区；不恢复生成权限，不自动保存 DWG。",
            generation as object ?? plan);
        window.ShowStatus("已恢复所选历史。下一步请进入“预览与生成”；历史提交和当前目标状态分别核对。");
        return true;
    }

    /// <summary>
    /// Clears everything a plan is built from (assignments, style, offset, position mode) together
    /// with the plan, its operation identity and the history flag.
    /// </summary>
    private void ResetSourcePlanState()
    {
        ClearSourcePreview();
        _sourceAssignments.Clear();
        _sourceStyle = null;
        _sourceOffset = null;
        _sourceMode = null;
        _sourcePlan = null;
        _sourcePlanOperationId = null;
        _sourcePlanDocumentId = null;
        _sourcePlanPending = false;
        _sourcePlanFromHistory = false;
    }

    /// <summary>
    /// Gates every source_ action before native work starts. The SHX snapshot only needs a saved
    /// input region. Audit, recovery and handoff need a queried generation bound to its plan. All
    /// other actions need a loaded review, a loaded run and a verified CAD location.
    /// </summary>
    private void ValidateSourceNativeAction(
        string action, CadRecognitionInputWindow window)
    {
        if (!action.StartsWith("source_", StringComparison.Ordinal))
            return;
        if (action == "source_shx_snapshot")
        {
            if (_input.Capture is null || _input.ArtifactId is null
                || _input.ArtifactSha256 is null)
                throw new InvalidOperationException("请先保存或恢复输入区域。");
            return;
        }
        if (action is "source_audit_generation" or "source_recover_receipt"
            or "source_handoff_workspace")
        {
            if (_sourceGeneration is null || _sourcePlan is null
                || _input.Capture is null)
                throw new InvalidOperationException("请先查询原生成操作并载入原采集。");
            RecognizedSourceGenerationBinding.RequirePlan(
                _sourceGeneration.Generation, _sourcePlan);
            if (action == "source_handoff_workspace")
            {
                // Handoff requires the receipt to be registered by the Host (RegisteredAt set) and
                // no local receipt to be pending. CadRecognizedSourceHandoff then checks that the
                // plan's targets are complete.
                if (_pendingSourceReceipt is not null
                    || _sourceGeneration.RegisteredAt is null)
                    throw new InvalidOperationException(
                        "请先登记或补登记原回执，再交接翻译工作区；不会再次生成原文。");
                CadRecognizedSourceHandoff.RequireCompleteTargets(
                    _sourcePlan, _sourceGeneration);
            }
            return;
        }
        // A plan restored from history can be inspected, but it cannot be probed, previewed,
        // adopted or generated. A new plan has to be saved first.
        if (_sourcePlanFromHistory
            && action is "source_probe" or "source_preview"
                or "source_adopt_preview"
                or "source_prepare_generation" or "source_commit_generation")
            throw new InvalidOperationException(
                "历史计划只供查看；请重新核对本行字划、样式和位置，再保存新计划并预览。");
        if (_review is null || _loadedRun is null
            || !_input.NativeLocationVerified
            || _input.ArtifactId is null)
            throw new InvalidOperationException("请先载入识别结果并核对当前 CAD。");
        if (action == "source_members"
            && (window.SelectedLine is null
                || window.SelectedLine.Excluded
                || !window.SelectedLine.Confirmed))
            throw new InvalidOperationException(
                "请在完整行主表选中已核对确认、未排除的一行。");
        if (action == "source_split" && (window.SelectedLine is null
            || window.SelectedLine.Excluded))
            throw new InvalidOperationException(
                "请先选择未排除的一行，并在编辑框为各行输入换行。");
        // A plan is only usable while its review revision, document revision and mapping all equal
        // those of the loaded review. Editing text or members bumps these values, which forces a
        // rebuild.
        if (action is "source_probe" or "source_preview"
            or "source_adopt_preview"
            or "source_prepare_generation"
            or "source_commit_generation"
            && (_sourcePlan is null
                || _sourcePlan.ReviewRevision != _review.ReviewRevision
                || _sourcePlan.DocumentRevision != _review.Document.Revision
                || _sourcePlan.MappingId != _review.Original.MappingId))
            throw new InvalidOperationException(
                "请先保存与当前校对版本一致的原文计划。文字或成员修改后需重建。");
        if (action is "source_probe" or "source_preview"
            or "source_adopt_preview"
            or "source_prepare_generation"
            or "source_commit_generation"
            && _sourcePlan!.PositionMode != window.SourcePositionMode)
            throw new InvalidOperationException(
                "位置模式已变化，请重新读取位置并保存计划。");
        // The preview and generation checks run last, after the plan has been shown to match the
        // current review.
        ValidateSourcePreviewAction(action);
        ValidateSourceGenerationAction(action);
    }

    /// <summary>
    /// Receives the outcome of a native request. An error clears the preview and the verified
    /// location; null results mean a user cancel and keep the plan data. Otherwise the request's
    /// action or the result's contents select one handler. Results that only update plan inputs
    /// re-verify the capture first.
    /// </summary>
    public void CompleteSourceNative(
        CadRecognitionNativeRequest request,
        CadRecognitionCaptureDto? capture,
        CadRecognizedSourceNativeResult? result,
        string? error)
    {
        if (!Live(request.WindowId)) return;
        var window = _window!;
        // Busy state and the window are restored before any branch. Error, cancel and exception
        // paths all leave the window usable.
        _busy = false;
        window.SetBusy(false);
        RestoreWindow();
        if (error is not null)
        {
            // Any failure or cancel also drops a queued generate-after-prepare plan, so no
            // generation follows automatically later.
            _generateAfterPreparePlan = null;
            ClearSourcePreview();
            _input.InvalidateNativeLocation();
            Render(window);
            window.ShowStatus(error);
            return;
        }
        if (result is null || capture is null)
        {
            _generateAfterPreparePlan = null;
            window.ShowStatus("已取消；原文、成员与计划保留。");
            return;
        }
        try
        {
            EnsureCurrent();
            if (request.Action == "source_handoff_workspace")
            {
                if (result.WorkspaceId is null)
                    throw new InvalidOperationException(
                        "翻译工作区未打开；原文保留，可重试交接。");
                window.ShowSourcePlanState(
                    $"已把本次 {result.WorkspaceObjectCount} 个实际原文对象交给翻译工作区。没有自动翻译、批准或再次生成；DWG 保存仍由用户控制。",
                    new { result.WorkspaceId, result.WorkspaceObjectCount });
                window.Hide();
                return;
            }
            if (request.Action is
                "source_commit_generation" or "source_audit_generation"
                or "source_recover_receipt" or "source_prepare_generation")
            {
                CompleteSourceGeneration(request, result, window);
                return;
            }
            // Generation and handoff results return before this check. All remaining results
            // require the current CAD strokes to still match the stored capture.
            if (!_input.VerifyNativeLocation(capture))
                throw new InvalidOperationException(
                    "字划已改变，请重新采集。");
            if (result.ShxInput is not null)
            {
                // The SHX result arriving without an open request means the snapshot was cancelled
                // meanwhile. The snapshot is discarded instead of starting recognition.
                if (!_shxSnapshotRequested)
                {
                    _shxInput = null;
                    window.ShowStatus(
                        "SHX 快照后续识别已取消，没有启动模型或 Console。");
                    return;
                }
                _shxSnapshotRequested = false;
                _shxInput = result.ShxInput;
                window.Dispatcher.BeginInvoke(() =>
                {
                    if (Live(request.WindowId))
                        Request("recognize_with_snapshot");
                });
                return;
            }
            // Split parts are not applied here. They are recorded with the line id, content
            // version and mapping, and split_save sends them through ChangeReviewAsync, which
            // re-checks all three.
            if (result.SplitParts is not null)
            {
                _pendingSplitParts = result.SplitParts;
                _pendingSplitLineId = request.SourceLine!.Id;
                _pendingSplitContentVersion = request.SourceLine.ContentVersion;
                _pendingSplitMapping = _review!.Original.MappingId;
                window.Dispatcher.BeginInvoke(() =>
                {
                    if (Live(request.WindowId))
                        Request("split_save");
                });
                return;
            }
            if (request.Action is "source_preview" or "source_adopt_preview")
            {
                CompleteSourcePreview(request, result, window);
                return;
            }
            if (result.MemberIds is not null)
            {
                var line = request.SourceLine!;
                // The assignment is keyed by line id, so confirming a line again replaces its
                // earlier members. It records the content version and text hash the members were
                // confirmed against.
                _sourceAssignments[line.Id] = new()
                {
                    LineId = line.Id,
                    MemberIds = result.MemberIds,
                    ContentVersion = line.ContentVersion,
                    TextSha256 = TextHash(line.SourceText),
                    ConfirmedAt = DateTimeOffset.UtcNow
                };
                // Changing members or style invalidates any saved plan, so a new one must be built
                // from the updated inputs.
                _sourcePlan = null;
            }
            if (result.Style is not null)
            {
                _sourceStyle = result.Style;
                _sourceOffset = result.Offset;
                _sourceMode = request.PositionMode;
                _sourcePlan = null;
            }
            if (result.Probe is not null)
            {
                // Adds up the blocking collisions over all probe rows; non-blocking collisions are
                // not counted.
                var blocking = result.Probe.Rows.Sum(
                    x => x.Collisions.Count(c => c.Blocking));
                window.ShowSourcePlanState(
                    $"原生回滚试算：{result.Probe.Rows.Count} 行，{blocking} 个阻挡；"
                    + $"对象数 {result.Probe.EntityCountBefore} → "
                    + $"{result.Probe.EntityCountAfter}。"
                    + "尚未采用预览或生成 CAD；字体字符需人工检查。", result.Probe);
            }
            else
            {
                ShowSourceAssignments(window);
            }
            Render(window);
            window.ShowStatus(
                "当前 CAD 字划已重新核对；成员确认/样式位置已更新，"
                    + "没有生成或保存 DWG。");
        }
        catch (Exception ex)
        {
            // Any exception from the handlers drops the verified location, so the next action has
            // to re-check CAD.
            _input.InvalidateNativeLocation();
            Render(window);
            window.ShowStatus(ex.Message);
        }
    }

    /// <summary>
    /// Summarizes the member assignments across lines. For example, lines with members [a,b] and
    /// [b,c] and a capture of 4 members give 4 links, 3 distinct, 1 duplicate and 1 unassigned.
    /// </summary>
    private void ShowSourceAssignments(CadRecognitionInputWindow window)
    {
        var ids = _sourceAssignments.Values.SelectMany(x => x.MemberIds)
            .ToArray();
        var duplicates = ids.Length
            - ids.Distinct(StringComparer.Ordinal).Count();
        // Unassigned is the capture's member count minus the number of distinct assigned ids. It
        // is 0 minus that count when no capture is loaded.
        var unassigned = (_input.Capture?.Members.Count ?? 0)
            - ids.Distinct(StringComparer.Ordinal).Count();
        window.ShowSourcePlanState(
            $"字划确认 {_sourceAssignments.Count} 行 / {ids.Length} 次关联；"
            + $"未归属 {unassigned} 个；跨行重复 {duplicates} 次。"
            + $"拟用样式 {_sourceStyle?.Name ?? "未指定"}；"
            + $"位置 {_sourceMode ?? "未指定"}。",
            (_sourceAssignments.Values.ToArray(), _sourceStyle,
            _sourceOffset));
    }
}
