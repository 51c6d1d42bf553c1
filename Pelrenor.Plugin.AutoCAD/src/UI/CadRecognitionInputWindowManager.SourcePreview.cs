/*
 * Runs the recognized-source workflow of the recognition window. A confirmed review is turned into
 * an immutable source plan through the local client. That plan is shown as a transient AutoCAD
 * preview, registered with the Host, and then adopted. Shared fields (plan, preview, candidate,
 * transient, operation ids and pending flags) carry state between actions that are chained through
 * the window dispatcher. The order is source_plan, then source_preview, then
 * source_submit_preview, then source_save_adoption. A pending flag set before each Host call
 * blocks automatic resends, so an unknown outcome can only be resolved by the matching query
 * action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed partial class CadRecognitionInputWindowManager
{
    /// <summary>
    /// Reconciles cached source state with a freshly loaded review, so that stale assignments and
    /// plans cannot reach a later plan request.
    /// </summary>
    private void RefreshSourcePlanReview(CadRecognitionInputWindow window, GetRecognitionReviewResultDto review)
    {
        // A different mapping or capture means every cached assignment and plan belongs to other
        // input, so all source-plan state is discarded before the finer checks below.
        if (_review != null && (_review.Original.MappingId != review.Original.MappingId ||
            _review.Original.CaptureSha256 != review.Original.CaptureSha256))
            ResetSourcePlanState();
        // The keys are copied with ToArray so that entries can be removed from the dictionary
        // while looping.
        foreach (var id in _sourceAssignments.Keys.ToArray())
        {
            var line = review.Lines.SingleOrDefault(x => x.Id == id);
            var assigned = _sourceAssignments[id];
            // An assignment survives only while its line still exists, is kept, is confirmed, and
            // has the same content version and UTF-8 text hash; an edited or merged line therefore
            // needs a new assignment.
            if (line is null || line.Excluded || !line.Confirmed || line.ContentVersion != assigned.ContentVersion ||
                TextHash(line.SourceText) != assigned.TextSha256)
                _sourceAssignments.Remove(id);
        }
        // A plan built against an older review revision or document revision no longer matches the
        // review, so it is dropped together with any preview drawn from it.
        if (_sourcePlan is not null && (_sourcePlan.ReviewRevision != review.ReviewRevision ||
            _sourcePlan.DocumentRevision != review.Document.Revision)) { _sourcePlan = null; ClearSourcePreview(); }
        ShowSourceAssignments(window);
    }

    /// <summary>
    /// Each helper returns true when it has handled the action, so at most one branch runs; actions
    /// that no branch recognises fall through to the final return and do nothing.
    /// </summary>
    private async Task RunSourcePlanActionAsync(string action, CadRecognitionInputWindow window, LocalClient client, Guid id, CancellationToken token)
    {
        if (await RunSourceHistoryActionAsync(action, window, client, id, token)) return;
        if (await HandleSourceGenerationActionAsync(action, client, token, window, id)) return;
        if (await RunSourcePreviewActionAsync(action, window, client, id, token)) return;
        if (action == "source_preview_flow")
        {
            EnsureCurrent();
            // If no plan exists, or the plan only came from history, a fresh plan is built first
            // by re-entering this method with source_plan; the preview must follow a plan saved in
            // this session.
            if (_sourcePlan is null || _sourcePlanFromHistory) await RunSourcePlanActionAsync("source_plan", window, client, id, token);
            if (!Live(id)) return;
            // The preview request is queued rather than run inline, so the current action finishes
            // first; Live is checked again because the window may have closed in between.
            window.Dispatcher.BeginInvoke(() => { if (Live(id)) Request("source_preview"); });
            return;
        }
        if (action == "source_query")
        {
            // A query can only reuse the ids recorded by an earlier source_plan attempt in this
            // window.
            if (_sourcePlanDocumentId is null || _sourcePlanOperationId is null) throw new InvalidOperationException("此窗口尚无计划操作编号。");
            RecognizedSourcePlanDto existing;
            try
            {
                existing = await client.GetRecognizedSourcePlanAsync(_sourcePlanDocumentId,
                    new GetRecognizedSourcePlanRequestDto { OperationId = _sourcePlanOperationId }, token);
            }
            catch (LocalRemoteException ex) when (ex.Code == "recognition.not_found")
            {
                if (!Live(id)) return;
                // Not found clears the pending flag, so that an explicit new source_plan is
                // allowed again.
                _sourcePlanPending = false; _sourcePlan = null;
                window.ShowSourcePlanState("Host 尚未查到这个意图；可以再次显式保存新计划。原操作可能仍在结束，历史保留；不会重放 CAD。",
                    new { operationId = _sourcePlanOperationId });
                return;
            }
            // The returned plan is checked locally before it replaces the cached plan.
            if (!Live(id)) return; VerifySourcePlan(existing); _sourcePlan = existing; _sourcePlanPending = false;
            window.ShowSourcePlanState("已查询原计划；这是历史生成意图，没有执行或重放 CAD 生成。", existing);
            return;
        }
        if (action != "source_plan") return;
        EnsureCurrent();
        var review = _review ?? throw new InvalidOperationException("请先载入校对。");
        var captureId = _input.ArtifactId ?? throw new InvalidOperationException("请先保存输入。");
        // The native location must be verified, the style and offset read, and the position mode
        // unchanged since they were read; otherwise the plan would describe a different placement.
        if (!_input.NativeLocationVerified || _sourceStyle is null || _sourceOffset is null || _sourceMode != window.SourcePositionMode)
            throw new InvalidOperationException("请重新核对当前 CAD，并读取当前样式/位置。");
        // A pending flag means the earlier request's outcome is unknown; resending could create a
        // second plan, so source_query must resolve it first.
        if (_sourcePlanPending) throw new InvalidOperationException("上次计划结果未知，请先查询上次计划，不能自动重发。");
        var keep = review.Lines.Where(x => !x.Excluded).ToArray();
        // An empty kept set is rejected. Every kept line must be confirmed, and its assignment
        // must match both the line's content version and its text hash.
        if (keep.Length == 0 || keep.Any(x => !x.Confirmed || !_sourceAssignments.TryGetValue(x.Id, out var assignment) ||
            assignment.ContentVersion != x.ContentVersion || assignment.TextSha256 != TextHash(x.SourceText)))
            throw new InvalidOperationException("每个保留行都需核对原文并选择确认当前版本的字划。修改或合并后的行需重新确认。");
        // A new operation id is set and pending is raised before the call. Only review_invalid,
        // revision_conflict and unavailable clear pending; a cancellation, any other error, or a
        // closed window leaves it set, forcing source_query.
        _sourcePlanOperationId = "source_plan_op_" + Guid.NewGuid().ToString("N"); _sourcePlanDocumentId = review.Document.DocumentId; _sourcePlanPending = true;
        try
        {
            // The lease is assumed present here; its drawing instance and activation epoch tie the
            // plan to the current drawing session.
            var plan = await client.BuildRecognizedSourcePlanAsync(review.Document.DocumentId, review.Document.Revision, _sourcePlanOperationId,
                new BuildRecognizedSourcePlanRequestDto
                {
                    CaptureArtifactId = captureId, RegionId = review.Original.RegionId, MappingId = review.Original.MappingId,
                    ExpectedReviewRevision = review.ReviewRevision, DrawingInstanceId = _lease!.DrawingInstanceId, ActivationEpoch = _lease.ActivationEpoch,
                    PositionMode = _sourceMode, Offset = _sourceOffset, Style = _sourceStyle,
                    Assignments = keep.Select(x => _sourceAssignments[x.Id]).ToList(), CreatedAt = DateTimeOffset.UtcNow
                }, token);
            // Verification runs before the plan is stored, and storing it marks the plan as
            // freshly built rather than taken from history.
            if (!Live(id)) return; VerifySourcePlan(plan); _sourcePlan = plan; _sourcePlanPending = false; _sourcePlanFromHistory = false;
            window.ShowSourcePlanState("不可变原文计划已由 Host 保存；下一步为回滚原文试算，没有 CAD 写入。", plan);
        }
        catch (LocalRemoteException ex) when (ex.Code is "recognition.review_invalid" or "recognition.revision_conflict" or "recognition.unavailable") { _sourcePlanPending = false; throw; }
    }

    /// <summary>
    /// Recomputes the plan and style fingerprints locally and checks the fixed origin and target
    /// layer; any mismatch throws InvalidDataException, so no unverified plan is cached.
    /// </summary>
    private static void VerifySourcePlan(RecognizedSourcePlanDto plan)
    {
        if (plan.EvidenceOrigin != "host_generation_intent" || plan.TargetLayer != "PELRENOR_RECOGNIZED_SOURCE" ||
            plan.PlanSha256 != RecognizedSourcePlanFingerprint.Compute(plan) ||
            plan.Style.Fingerprint != RecognizedSourcePlanFingerprint.Style(plan.Style))
            throw new InvalidDataException("Host 原文计划摘要不匹配。");
    }
    /// <summary>
    /// Produces a lowercase 64-character hex SHA-256 of the UTF-8 bytes, matching the form compared
    /// against assignment TextSha256 values.
    /// </summary>
    private static string TextHash(string text)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
    /// <summary>
    /// Forgets the preview operation ids as well as the display, so source_query_preview has
    /// nothing left to query.
    /// </summary>
    private void ResetSourcePreviewHistory()
    { ClearSourcePreview(); _sourcePreviewOperationId = null; _sourcePreviewDocumentId = null; _sourcePreviewPending = false; }
    /// <summary>
    /// Requires a document. Database edits, appends and erases all route to invalidation, and the
    /// timer drives expiry; pair this with StopPreviewLifecycle to avoid duplicate handlers.
    /// </summary>
    private void StartPreviewLifecycle()
    { _document!.Database.ObjectModified += SourceDatabaseChanged; _document.Database.ObjectAppended += SourceDatabaseChanged; _document.Database.ObjectErased += SourceDatabaseErased; _sourceExpiry.Tick += SourcePreviewExpired; }
    /// <summary>
    /// Tolerates a missing document and clears the preview, so no transient outlives the
    /// subscriptions.
    /// </summary>
    private void StopPreviewLifecycle()
    { if (_document is not null) { _document.Database.ObjectModified -= SourceDatabaseChanged; _document.Database.ObjectAppended -= SourceDatabaseChanged; _document.Database.ObjectErased -= SourceDatabaseErased; } _sourceExpiry.Tick -= SourcePreviewExpired; ClearSourcePreview(); }
    private void SourceDatabaseChanged(object? sender, Autodesk.AutoCAD.DatabaseServices.ObjectEventArgs e) => InvalidateSourceDisplay();
    private void SourceDatabaseErased(object? sender, Autodesk.AutoCAD.DatabaseServices.ObjectErasedEventArgs e) => InvalidateSourceDisplay();
    private void InvalidateSourceDisplay()
    {
        // Events raised while this class probes or draws are ignored through the counter, and
        // nothing happens when no transient is shown.
        if (_ownSourceMeasurement > 0 || _sourceTransient is null) return;
        // Invalidating the native location makes the source_plan precondition fail until the
        // location is verified again.
        ClearSourcePreview(); _input.InvalidateNativeLocation();
        if (_window is not null) RefreshWorkflow(_window);
        _window?.ShowStatus("CAD 对象或样式已变化，原文预览失效；请重新核对并预览。");
    }
    /// <summary>
    /// The registered preview's ExpiresAt wins; before registration the transient lasts 10 minutes
    /// from display. For example, a transient displayed at time T with no registered preview is
    /// cleared on the first tick at or after T plus 10 minutes.
    /// </summary>
    private void SourcePreviewExpired(object? sender, EventArgs e)
    { if ((_sourcePreview?.ExpiresAt ?? _sourceTransient?.DisplayedAt.AddMinutes(10)) is DateTimeOffset expiry && DateTimeOffset.UtcNow >= expiry) { ClearSourcePreview(); _window?.ShowStatus("原文预览已过期，请重新显示后采用。"); } }
    private void ClearSourcePreview()
    {
        var wasDisplayed = _sourceTransient is not null || _sourcePreview is not null;
        // A pending generate-after-prepare plan is also dropped, so generation cannot run on a
        // preview that is no longer visible.
        _generateAfterPreparePlan = null;
        _sourceExpiry.Stop(); _sourceTransient?.Dispose(); _sourceTransient = null; _sourcePreview = null; _sourcePreviewCandidate = null;
        // The workflow is refreshed only when something was actually shown, which avoids redundant
        // UI updates.
        if (wasDisplayed && _window is not null) RefreshWorkflow(_window);
    }
    /// <summary>
    /// The counter is raised around the probe so that database events it triggers do not invalidate
    /// the display; finally keeps the counter balanced if the probe throws.
    /// </summary>
    public RecognizedSourceNativeProbeDto MeasureSourcePreview(RecognizedSourcePlanDto plan, CadRecognitionCaptureDto current)
    { _ownSourceMeasurement++; try { return CadRecognizedSourceNative.Probe(_document!.Database, plan, current, CancellationToken.None); } finally { _ownSourceMeasurement--; } }
    public CadRecognizedSourceNativeResult ShowSourcePreview(CadRecognitionNativeRequest request, CadRecognitionCaptureDto current)
    {
        // Any earlier transient is disposed first, so at most one preview is on screen.
        ClearSourcePreview(); var probe = MeasureSourcePreview(request.SourcePlan!, current);
        _ownSourceMeasurement++;
        try { _sourceTransient = new CadRecognizedSourceTransient(request.Document!, request.Lease, request.WindowId, request.SourcePlan!, probe); }
        finally { _ownSourceMeasurement--; }
        _sourceExpiry.Start();
        // Only the probe, session id and display time are filled; the remaining fields are empty,
        // false or zero.
        return new(null, null, null, probe, _sourceTransient.SessionId, _sourceTransient.DisplayedAt, false, null, null, null, 0, null, null);
    }
    /// <summary>
    /// True only when the live transient matches the window, plan hash, session and geometry hash,
    /// which ties Host records to what is actually on screen.
    /// </summary>
    public bool HasSourceDisplay(Guid windowId, string planSha256, string sessionId, string geometrySha256)
        => _sourceTransient is { IsDisplayed: true } && _sourceTransient.WindowId == windowId &&
            _sourceTransient.PlanSha256 == planSha256 && _sourceTransient.SessionId == sessionId && _sourceTransient.GeometrySha256 == geometrySha256;
    private void ValidateSourcePreviewAction(string action)
    {
        // A new preview is refused while the last preview record is unresolved.
        if (action == "source_preview" && _sourcePreviewPending) throw new InvalidOperationException("上次预览记录未知，请先查询；不能自动重发。");
        if (action != "source_adopt_preview") return;
        var preview = _sourcePreview ?? throw new InvalidOperationException("请先显示并登记完整原文预览。");
        // Adoption needs a registered, settled, unadopted and unexpired preview that is still
        // displayed unchanged.
        if (_sourcePreviewPending || preview.Adoption is not null || DateTimeOffset.UtcNow >= preview.ExpiresAt ||
            !HasSourceDisplay(_windowId, preview.PlanSha256, preview.DisplaySessionId, preview.GeometrySha256))
            throw new InvalidOperationException("当前可见预览不可采用。请核对上次操作或重新显示。");
    }
    /// <summary>
    /// Keeps the native result as the candidate and queues the Host step: a displayed preview is
    /// submitted, and a confirmed one is saved as an adoption.
    /// </summary>
    private void CompleteSourcePreview(CadRecognitionNativeRequest request, CadRecognizedSourceNativeResult result, CadRecognitionInputWindow window)
    {
        _sourcePreviewCandidate = result;
        window.ShowSourcePlanState(request.Action == "source_preview"
            ? "完整原文已显示：绿色行无阻挡，红色行存在碰撞。请在 CAD 中核对整区文字、字形和位置；正在登记预览。"
            : "已在 CAD 明确确认，正在登记采用；没有永久生成或保存 DWG。", result.Probe);
        window.Dispatcher.BeginInvoke(() => { if (Live(request.WindowId)) Request(request.Action == "source_preview" ? "source_submit_preview" : "source_save_adoption"); });
    }

    /// <summary>
    /// Returns false for any action it does not own, so that the caller can continue dispatching.
    /// </summary>
    private async Task<bool> RunSourcePreviewActionAsync(string action, CadRecognitionInputWindow window, LocalClient client, Guid id, CancellationToken token)
    {
        if (action == "source_query_preview")
        {
            if (_sourcePreviewOperationId is null || _sourcePreviewDocumentId is null) throw new InvalidOperationException("本窗口尚无预览操作编号。");
            RecognizedSourcePreviewDto preview;
            try { preview = await client.GetRecognizedSourcePreviewAsync(_sourcePreviewDocumentId, new() { OperationId = _sourcePreviewOperationId }, token); }
            catch (LocalRemoteException ex) when (ex.Code == "recognition.not_found")
            { if (Live(id)) { _sourcePreviewPending = false; ClearSourcePreview(); window.ShowSourcePlanState("尚未查到原预览/采用；历史操作可能仍在结束。请显式重新显示，不重放 CAD。", new { operationId = _sourcePreviewOperationId }); } return true; }
            if (!Live(id)) return true; VerifyPreview(preview); _sourcePreviewPending = false;
            // A queried record becomes the current preview only if this window still shows the
            // same display; otherwise it is shown for reference only.
            if (HasSourceDisplay(id, preview.PlanSha256, preview.DisplaySessionId, preview.GeometrySha256)) _sourcePreview = preview;
            window.ShowSourcePlanState("已查询历史预览/采用记录；只有本窗口仍显示相同完整预览时才可继续，不重放 CAD。", preview);
            return true;
        }
        if (action is not ("source_submit_preview" or "source_save_adoption")) return false;
        EnsureCurrent();
        var plan = _sourcePlan ?? throw new InvalidOperationException("原文计划已失效。");
        var result = _sourcePreviewCandidate ?? throw new InvalidOperationException("显示或用户确认结果缺失。");
        // The geometry hash is recomputed from the probe, so a changed measurement fails the
        // display check.
        var geometry = RecognizedSourcePreviewFingerprint.Geometry(result.Probe);
        if (!HasSourceDisplay(id, plan.PlanSha256, result.DisplaySessionId!, geometry)) throw new InvalidOperationException("本次完整显示会话已失效。");
        if (_sourcePreviewPending) throw new InvalidOperationException("预览操作尚无终态，请查询原操作。");
        // This uses the same pending pattern as plans; only review_invalid and revision_conflict
        // clear pending, and they also clear the preview.
        _sourcePreviewOperationId = "source_preview_op_" + Guid.NewGuid().ToString("N"); _sourcePreviewDocumentId = plan.DocumentId; _sourcePreviewPending = true;
        try
        {
            RecognizedSourcePreviewDto updated;
            if (action == "source_submit_preview")
                updated = await client.SubmitRecognizedSourcePreviewAsync(plan.DocumentId, plan.DocumentRevision, _sourcePreviewOperationId,
                    new() { PlanId = plan.Id, PlanSha256 = plan.PlanSha256, Measurement = result.Probe!, DisplayKind = "autocad_transient",
                        DisplaySessionId = result.DisplaySessionId!, DisplayedAt = result.DisplayedAt }, token);
            else
            {
                // Adoption refers to the registered preview by id and hash, so it cannot run
                // before submission succeeds.
                var preview = _sourcePreview ?? throw new InvalidOperationException("预览未登记。");
                updated = await client.AdoptRecognizedSourcePreviewAsync(plan.DocumentId, plan.DocumentRevision, _sourcePreviewOperationId,
                    new() { PreviewId = preview.Id, PreviewSha256 = preview.PreviewSha256, DisplaySessionId = result.DisplaySessionId!,
                        UserConfirmed = result.UserConfirmed, CurrentMeasurement = result.Probe! }, token);
            }
            if (!Live(id)) return true; VerifyPreview(updated); _sourcePreviewPending = false;
            // A record the Host saved for a display that is no longer current is not cached, which
            // blocks generation from it.
            if (!HasSourceDisplay(id, updated.PlanSha256, updated.DisplaySessionId, updated.GeometrySha256))
            { window.ShowSourcePlanState("Host 已保存历史预览/采用，但当前显示已失效；不能进入生成。", updated); return true; }
            _sourcePreview = updated; window.ShowSourcePlanState(updated.Adoption is null ? "完整预览已由 Host 登记；请看 CAD 并点击“采用当前预览”。" : "完整预览已显式采用。当前仍没有永久生成；生成前还需复核源、样式和周边。", updated);
            return true;
        }
        catch (LocalRemoteException ex) when (ex.Code is "recognition.review_invalid" or "recognition.revision_conflict") { _sourcePreviewPending = false; ClearSourcePreview(); throw; }
    }
    /// <summary>
    /// Checks the origin and recomputes the preview and geometry hashes. Any adoption must carry
    /// its own origin, point to this preview's id and hash, and hash correctly.
    /// </summary>
    private static void VerifyPreview(RecognizedSourcePreviewDto p)
    {
        if (p.EvidenceOrigin != "client_reported_native_preview" || p.PreviewSha256 != RecognizedSourcePreviewFingerprint.Compute(p) ||
            p.GeometrySha256 != RecognizedSourcePreviewFingerprint.Geometry(p.Measurement) ||
            (p.Adoption is { } a && (a.EvidenceOrigin != "client_reported_user_confirmation" || a.PreviewId != p.Id ||
               a.PreviewSha256 != p.PreviewSha256 || a.AdoptionSha256 != RecognizedSourcePreviewFingerprint.Adoption(a))))
            throw new InvalidDataException("Host 预览/采用摘要不匹配。");
    }

    /// <summary>
    /// Clears every text-correction field together, so that no operation id survives without its
    /// document.
    /// </summary>
    private void ResetTextCorrectionState()
    { _pendingTextCorrectionOperation = null; _lastTextCorrectionOperation = null; _textCorrectionDocumentId = null; _textCorrection = null; _textCorrectionRun = null; }
    /// <summary>
    /// A running status takes precedence over any error code. Each code maps to a user message, and
    /// unknown codes get a generic pointer to run history.
    /// </summary>
    private static string TextCorrectionFailureReason(RecognitionRunDto run) => run.Status == "running"
        ? "仍在运行，请查询同一操作。"
        : run.ErrorCode switch
        {
            "worker_text_auth_failed" => "凭据未通过认证，请在 Studio 设置核对 DeepSeek Key。",
            "worker_text_balance_insufficient" => "服务返回余额不足，请核对个人账户或体验凭据状态。",
            "worker_text_rate_limited" => "服务暂时限流，可稍后明确发起新请求。",
            "worker_text_network_failed" => "连接失败，请核对网络和服务状态。",
            "worker_text_provider_failed" => "模型或请求未被服务接受，请检查模型名和预算设置。",
            "worker_text_input_budget_exceeded" => "输入超过字符预算，请缩小区域或调整预算。",
            "worker_text_response_truncated" => "响应被截断，请缩小区域或提高输出上限。",
            "worker_text_replay_request_mismatch" => "回放包与本次文字、模型或参数不一致。",
            "completion_revision_conflict" => "等待期间校对版本已变化，没有覆盖当前人工内容。",
            "operation_canceled" or "worker_canceled" => "本次已取消。",
            "worker_deadline_exceeded" or "worker_timed_out" => "请求超时；请查询记录后决定是否新建请求。",
            "host_restarted" => "Host 重启中断了本次运行。",
            _ => "本次没有完整可用结果，请在运行历史核对诊断。"
        };
}
