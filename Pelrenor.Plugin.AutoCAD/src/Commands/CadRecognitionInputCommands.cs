/*
 * Registers two AutoCAD commands that link a recognition input window to native drawing work. The
 * public command opens the window for a saved, active DWG and binds it to a document lease and a
 * local client. The window asks for native work by queuing the internal command with a request id
 * as typed input. That command reads the id back, takes the pending request from the window
 * manager and checks that the document and lease are still current. It then replays a stored
 * source step, captures geometry, runs a source action or zooms the view, and its finally block
 * hands the result or error back to the manager.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using Pelrenor.Plugin.AutoCAD.Updates;
using Pelrenor.Plugin.AutoCAD.UI;

namespace Pelrenor.Plugin.AutoCAD.Commands;

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed class CadRecognitionInputCommands
{
    /// <summary>
    /// User-facing entry point; it stops without a message when the update policy refuses, and in
    /// headless mode it only prints a notice because the window needs the full graphical interface.
    /// </summary>
    [CommandMethod("TW_RECOVER_TEXT")]
    public void OpenRecoveryInput()
    {
        if (!PluginUpdatePolicyManager.Instance.EnsureAvailable()) return;
        if (PluginHostEnvironment.IsHeadless)
        {
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n散线输入窗口需要完整 AutoCAD 图形界面。");
            return;
        }
        // The window work sits in a separate NoInlining method, so its body is compiled and run
        // only after both checks above have passed.
        ShowWindow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowWindow()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        try
        {
            AutoCadHostSupport.EnsureBusinessWorkspaceSupported();
            // A rooted path to an existing file is required because the drawing identity is a hash
            // of that path; an unsaved drawing has no such path and is rejected here.
            if (document is null || !Path.IsPathRooted(document.Name) || !File.Exists(document.Name))
                throw new InvalidOperationException("请先保存当前 DWG。");
            var pathHash = CadDrawingIdentity.ComputePathHash(document.Name);
            // The lease records this document and path hash; later requests are accepted only
            // while IsCurrent still matches it.
            var lease = CadDocumentControllerRegistry.Capture(document, pathHash);
            var client = LocalClientFactory.CreateForCurrentUser(typeof(CadRecognitionInputCommands).Assembly);
            // The callback queues the internal command followed by the request id and a trailing
            // space; the space ends the string prompt in RunNativeAction, which does not allow
            // spaces, so the id arrives as its answer.
            CadRecognitionInputWindowManager.Instance.Show(
                document,
                lease,
                client,
                requestId => document.SendStringToExecute("TW_INTERNAL_RECOVERY_ACTION " + requestId + " ", true, false, false));
        }
        catch (Exception error) { document?.Editor.WriteMessage("\n散线输入窗口未打开：{0}", error.Message); }
    }

    /// <summary>
    /// Internal command reached only through the queued string; unlike the public command it gives
    /// no message in headless mode.
    /// </summary>
    [CommandMethod("TW_INTERNAL_RECOVERY_ACTION")]
    public void ExecuteRecoveryAction()
    {
        if (!PluginUpdatePolicyManager.Instance.EnsureAvailable()) return;
        if (PluginHostEnvironment.IsHeadless) return;
        RunNativeAction();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunNativeAction()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var resumptionOptions = new PromptStringOptions("\n散线回调编号：") { AllowSpaces = false };
        var resumption = document.Editor.GetString(resumptionOptions);
        // A cancelled prompt or an id the manager no longer holds ends here, before the try block,
        // so nothing is reported back for it.
        if (resumption.Status != PromptStatus.OK ||
            !CadRecognitionInputWindowManager.Instance.TryTakeNative(resumption.StringResult, out var request))
            return;
        // These three values are filled in by the branches below and read by the finally block,
        // which reports them even after an early return or an exception.
        CadRecognitionCaptureDto? native = null;
        string? error = null;
        CadRecognizedSourceNativeResult? sourceResult = null;
        try
        {
            AutoCadHostSupport.EnsureBusinessWorkspaceSupported();
            var pathHash = CadDrawingIdentity.ComputePathHash(document.Name);
            // Rejects requests from a window opened for another document or an older lease before
            // any drawing access happens.
            if (!ReferenceEquals(document, request.Document) ||
                !CadDocumentControllerRegistry.IsCurrent(request.Lease, document, pathHash))
                throw new InvalidOperationException("CAD 文档已变化，拒绝旧窗口请求。");
            var action = request.Action;
            // These three actions reuse the earlier capture in Previous instead of capturing
            // again; the return at the end still passes through finally, so the manager receives
            // that capture.
            if (action is "source_audit_generation" or "source_recover_receipt" or "source_handoff_workspace")
            {
                native = request.Previous!;
                if (request.Action == "source_handoff_workspace")
                {
                    IReadOnlyList<ObjectId> objectIds;
                    // The document is locked only while the handoff objects are resolved; the lock
                    // is released before the workspace is opened.
                    using (document.LockDocument())
                        objectIds = CadRecognizedSourceHandoff.Resolve(
                            document.Database, pathHash, request.SourcePlan!, request.SourceGeneration!);
                    var session = CadWorkspaceCommands.OpenRecognizedSourceWorkspace(
                        document, request.Lease, objectIds);
                    // The local action variable is reused to carry the workspace id into the
                    // result, while request.Action keeps its value so finally still takes the
                    // source path.
                    action = session.WorkspaceId;
                    sourceResult = new(null, null, null, null, null, null, false, null, null, 
                        action, objectIds.Count);
                }
                else if (request.Action == "source_audit_generation")
                {
                    var audit = CadRecognizedSourceMaterializer.Audit(
                        document.Database, request.SourcePlan!, request.SourceGeneration!,
                        request.Lease, native);
                    sourceResult = new(null, null, null, null, null, null, false, null, audit, null, 0);
                }
                else
                {
                    // A missing operation marker is an error, not an empty receipt, so an unknown
                    // state is never reported as success.
                    var operation = CadRecognizedSourceMaterializer.ReadOperation(
                        document.Database, request.SourceGeneration!.Generation.Id)
                        ?? throw new InvalidOperationException("未找到操作 marker；状态未知，不能据此重新生成。");
                    // The receipt is accepted only when the drawing's generation hash equals the
                    // one in the request.
                    if (operation.Generation.GenerationSha256 !=
                        request.SourceGeneration.Generation.GenerationSha256)
                        throw new InvalidDataException("CAD 操作与 Host 授权不同。");
                    sourceResult = new(null, null, null, null, null, null, false, operation.Receipt, null, null, 0);
                }
                return;
            }
            // Only "capture" asks the user for a new window; other actions re-read the window
            // stored with the earlier capture. A cancelled pick returns null here, and finally
            // then reports no capture and no error.
            var window = request.Action == "capture"
                ? CadRecognitionCaptureCommands.PromptWindow(document.Editor)
                : request.Previous!.Window;
            if (window is null) return;
            native = new CadRecognitionCaptureExtractor().Capture(
                document.Database, pathHash, request.Lease.DrawingInstanceId,
                request.Lease.ActivationEpoch, request.RegionId, window, CancellationToken.None);
            // The lease is checked again after capture, since prompting and extraction give the
            // document time to change.
            if (!CadDocumentControllerRegistry.IsCurrent(
                    request.Lease, document, CadDrawingIdentity.ComputePathHash(document.Name)))
                throw new InvalidOperationException("采集期间文档上下文已变化。");
            // Non-capture actions need the geometry to match the earlier capture exactly; any
            // difference in fingerprint rejects the request.
            if (request.Action != "capture" &&
                native.SourceFingerprint != request.Previous!.SourceFingerprint)
                throw new InvalidOperationException("当前 CAD 几何与历史工件不同，请重新框选；原工件保留。");
            // Source actions run on the fresh capture and are followed by one more lease check,
            // because they can prompt the user again.
            if (request.Action.StartsWith("source_", StringComparison.Ordinal))
            {
                sourceResult = RunSourceAction(document, request, native);
                if (!CadDocumentControllerRegistry.IsCurrent(
                        request.Lease, document, CadDrawingIdentity.ComputePathHash(document.Name)))
                    throw new InvalidOperationException("原文操作期间文档已变化。");
                return;
            }
            if (request.Action is "locate" or "locate_line")
            {
                // Zooming needs the world UCS and a plan view without twist, so that drawing X/Y
                // offsets map directly to view offsets.
                if (!document.Editor.CurrentUserCoordinateSystem.IsEqualTo(Matrix3d.Identity))
                    throw new NotSupportedException("定位前请切换到世界 UCS。");
                using var view = document.Editor.GetCurrentView();
                if (view.ViewDirection != Vector3d.ZAxis || Math.Abs(view.ViewTwist) > 1e-8)
                    throw new NotSupportedException("首版定位请使用模型空间俯视图。");
                // The current width-to-height ratio is kept; the 1e-8 floor avoids dividing by
                // zero on a degenerate view.
                var targetAspect = view.Width / Math.Max(view.Height, 1e-8);
                var bounds = request.Action == "locate_line"
                    ? request.SourceLine?.Bounds ?? throw new InvalidOperationException("待定位文字行缺失。")
                    : window;
                // CenterPoint is relative to the view target, so the target is subtracted: bounds
                // X 100..200 with target X 0 give centre X 150.
                view.CenterPoint = new Point2d(
                    (bounds.Min.X + bounds.Max.X) / 2 - view.Target.X,
                    (bounds.Min.Y + bounds.Max.Y) / 2 - view.Target.Y);
                // Height is chosen to fit both extents plus a 20% margin: bounds 100 wide and 20
                // tall at aspect 2 give max(20, 50) × 1.2 = 60, then width 120.
                view.Height = Math.Max(
                    bounds.Max.Y - bounds.Min.Y,
                    (bounds.Max.X - bounds.Min.X) / Math.Max(targetAspect, 1e-8)) * 1.2;
                view.Width = view.Height * targetAspect;
                document.Editor.SetCurrentView(view);
            }
        }
        catch (Exception exception)
        {
            // Every failure in the try block becomes one message, printed here and passed on to
            // the manager.
            error = "CAD 操作未完成：" + exception.Message;
            document.Editor.WriteMessage("\n{0}", error);
        }
        finally
        {
            // Actions are routed by their "source_" prefix, so each request taken above is
            // completed exactly once through one of the two manager calls.
            if (request.Action.StartsWith("source_", StringComparison.Ordinal))
                CadRecognitionInputWindowManager.Instance.CompleteSourceNative(request, native, sourceResult, error);
            else
                CadRecognitionInputWindowManager.Instance.CompleteNative(request, native, error);
        }
    }

    /// <summary>
    /// Runs one source action on a verified capture and returns its result, or null when the user
    /// cancels a prompt; the result constructor is positional, so each branch fills only its own
    /// slot.
    /// </summary>
    private static CadRecognizedSourceNativeResult? RunSourceAction(
        Document document,
        CadRecognitionNativeRequest request,
        CadRecognitionCaptureDto capture)
    {
        var editor = document.Editor;
        if (request.Action == "source_shx_snapshot")
        {
            // After the snapshot is exported, the region is captured again; a changed fingerprint
            // discards the snapshot rather than returning data from a moving source.
            var snapshot = CadRecognitionShxSnapshot.Export(
                document.Database, request.Previous,
                request.CaptureSha256 ?? throw new InvalidOperationException("输入摘要缺失。"));
            var reread = new CadRecognitionCaptureExtractor().Capture(
                document.Database, capture.DrawingIdentity,
                request.Lease.DrawingInstanceId, request.Lease.ActivationEpoch,
                request.RegionId, capture.Window, CancellationToken.None);
            if (reread.SourceFingerprint != capture.SourceFingerprint)
                throw new InvalidDataException("导出期间源选区发生变化，快照未用于识别。");
            return new(null, null, null, null, null, null, false, null, null, null, 0,
                null, snapshot);
        }
        if (request.Action == "source_split")
        {
            var texts = request.SplitTexts ?? throw new InvalidOperationException("拆分文字缺失。");
            var sourceLine = request.SourceLine ?? throw new InvalidOperationException("拆分原行缺失。");
            var parts = new List<RecognitionSplitPartDto>(texts.Count);
            // One window is picked for each split text in order; cancelling any pick returns null
            // and drops the parts gathered so far.
            for (var index = 0; index < texts.Count; index++)
            {
                editor.WriteMessage("\n框定拆分第 {0}/{1} 行：{2}", index + 1, texts.Count, texts[index]);
                var bounds = CadRecognitionCaptureCommands.PromptWindow(editor);
                if (bounds is null) return null;
                // Each split window must lie inside the original line's bounds.
                if (!CadRecognitionCaptureValidation.Contains(sourceLine.Bounds, bounds))
                    throw new InvalidOperationException("拆分范围须位于原行框内；请取消并重新核对原行或合并范围。");
                // Each part gets a new random id and inherits the angle of the original line.
                parts.Add(new RecognitionSplitPartDto {
                    Id = "split_" + Guid.NewGuid().ToString("N"),
                    Text = texts[index],
                    Bounds = bounds,
                    AngleDegrees = sourceLine.AngleDegrees
                });
            }
            return new(null, null, null, null, null, null, false, null, null, null, 0, parts);
        }
        if (request.Action == "source_members")
        {
            editor.WriteMessage("\n核对本行：{0}", request.SourceLine!.SourceText);
            var options = new PromptSelectionOptions {
                MessageForAdding = "\n选择本行全部字划（可追加/移除），按 Enter 完成：",
                RejectObjectsOnLockedLayers = false
            };
            var result = editor.GetSelection(options);
            if (result.Status != PromptStatus.OK) return null;
            // Only strokes present in the saved capture are eligible; ToDictionary would throw if
            // the capture held duplicate handles.
            var eligible = capture.Members.ToDictionary(x => x.ObjectHandle, StringComparer.Ordinal);
            var members = new List<string>();
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in result.Value.GetObjectIds())
                {
                    var entity = transaction.GetObject(id, OpenMode.ForRead);
                    // A single selected object outside the eligible set aborts the whole selection
                    // instead of being skipped.
                    if (!eligible.TryGetValue(entity.Handle.ToString(), out var member))
                        throw new InvalidOperationException("选中对象不属于已保存的合格字划集合；请重新选取。");
                    members.Add(member.MemberId);
                }
            }
            var confirmOptions = new PromptKeywordOptions(
                $"\n已选择 {members.Count} 个对象，确认它们全部属于这一行文字？ [确认/取消] <取消>：", "确认 取消") { AllowNone = true };
            var answer = editor.GetKeywords(confirmOptions);
            // Only an explicit confirm yields a result; Enter on the default or any other answer
            // returns null. Ids are deduplicated before being returned.
            return answer.Status == PromptStatus.OK && answer.StringResult == "确认"
                ? new(members.Distinct(StringComparer.Ordinal).ToList(), null, null, null, null, null, false, null, null, null, 0)
                : null;
        }
        if (request.Action == "source_context")
        {
            // The style read with a null name supplies the default answer for the prompt; the name
            // actually entered is resolved afterwards.
            var referenceStyle = CadRecognizedSourceNative.ReadStyle(
                document.Database, null);
            var styleOptions = new PromptStringOptions("\n拟用文字样式名称：") {
                AllowSpaces = true, UseDefaultValue = true, DefaultValue = referenceStyle.Name };
            var style = editor.GetString(styleOptions);
            if (style.Status != PromptStatus.OK) return null;
            var resolved = CadRecognizedSourceNative.ReadStyle(document.Database, style.StringResult);
            var offset = new CadVector3Dto();
            // Outside "offset" mode the offset stays a zero vector.
            if (request.PositionMode == "offset")
            {
                var point = editor.GetPoint("\n指定新原文区域左下角插入点：");
                if (point.Status != PromptStatus.OK) return null;
                // The picked point is converted from UCS to WCS and must lie in the Z = 0 plane.
                var value = point.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                if (Math.Abs(value.Z) > 1e-8)
                    throw new NotSupportedException("插入点必须在 WCS XY 零平面。");
                // The offset is measured from the capture window's lower-left corner: a pick at
                // (150, 80) with window minimum (100, 50) gives (50, 30).
                offset.X = value.X - capture.Window.Min.X;
                offset.Y = value.Y - capture.Window.Min.Y;
            }
            return new(null, resolved, offset, null, null, null, false, null, null, null, 0);
        }
        if (request.Action == "source_probe")
            return new(null, null, null, CadRecognitionInputWindowManager.Instance
                .MeasureSourcePreview(request.SourcePlan!, capture), null, null, false, null, null, null, 0);
        if (request.Action == "source_preview")
            return CadRecognitionInputWindowManager.Instance.ShowSourcePreview(request, capture);
        // Preparation needs an existing adoption, no blocking collisions and a geometry hash equal
        // to the adopted preview, measured again on the current capture.
        if (request.Action == "source_prepare_generation")
        {
            var preview = request.SourcePreview!;
            var probe = CadRecognitionInputWindowManager.Instance.MeasureSourcePreview(request.SourcePlan!, capture);
            if (preview.Adoption is null || probe.Rows.Any(x => x.Collisions.Any(c => c.Blocking)) ||
                RecognizedSourcePreviewFingerprint.Geometry(probe) != preview.GeometrySha256)
                throw new InvalidOperationException("当前采用已变化或阻挡。");
            return new(null, null, null, probe, null, null, false, null, null, null, 0);
        }
        if (request.Action == "source_commit_generation")
        {
            var generation = request.SourceGeneration!.Generation;
            // Generation needs an explicit keyword; the default and Enter both cancel.
            var keyword = editor.GetKeywords(new PromptKeywordOptions(
                $"\n在新图层生成 {request.SourcePlan!.Rows.Count} 行可编辑原文，保留原字划，不保存 DWG？ [生成/取消] <取消>：",
                "生成 取消") { AllowNone = true });
            if (keyword.Status != PromptStatus.OK || keyword.StringResult != "生成") return null;
            // The region is captured again just before commit, so the manager receives geometry
            // read after the user confirmed.
            var reread = new CadRecognitionCaptureExtractor().Capture(
                document.Database, capture.DrawingIdentity, request.Lease.DrawingInstanceId,
                request.Lease.ActivationEpoch, capture.RegionId, capture.Window, CancellationToken.None);
            var receipt = CadRecognitionInputWindowManager.Instance.CommitSourceGeneration(request, reread);
            return new(null, null, null, null, null, null, false, receipt, null, null, 0);
        }
        if (request.Action == "source_adopt_preview")
        {
            var preview = request.SourcePreview ?? throw new InvalidOperationException("预览记录缺失。");
            var manager = CadRecognitionInputWindowManager.Instance;
            var fresh = manager.MeasureSourcePreview(request.SourcePlan!, capture);
            // Adoption is refused if the preview has expired, any row has a blocking collision,
            // the geometry hash differs, or the preview is no longer on display.
            if (DateTimeOffset.UtcNow >= preview.ExpiresAt || fresh.Rows.Any(x => x.Collisions.Any(c => c.Blocking)) ||
                RecognizedSourcePreviewFingerprint.Geometry(fresh) != preview.GeometrySha256 ||
                !manager.HasSourceDisplay(request.WindowId, request.SourcePlan!.PlanSha256, preview.DisplaySessionId, preview.GeometrySha256))
                throw new InvalidOperationException("可见预览已过期、变化或有阻挡，请重新显示完整区域。");
            var options = new PromptKeywordOptions(
                "\n请核对整区文字内容、字形/字体、位置与全部字划，采用当前完整预览？ [采用/取消] <取消>：",
                "采用 取消") { AllowNone = true };
            var answer = editor.GetKeywords(options);
            if (answer.Status != PromptStatus.OK || answer.StringResult != "采用") return null;
            // The display is checked again after the prompt, since the user may take any amount of
            // time to answer.
            if (!manager.HasSourceDisplay(request.WindowId, preview.PlanSha256,
                preview.DisplaySessionId, preview.GeometrySha256))
                throw new InvalidOperationException("确认期间显示已失效，请重新预览。");
            // The preview is measured once more after confirmation, and that measurement is
            // returned with the adoption flag set.
            fresh = manager.MeasureSourcePreview(request.SourcePlan!, capture);
            return new(null, null, null, fresh, preview.DisplaySessionId, preview.DisplayedAt, true, null, null, null, 0, null, null);
        }
        // Any other "source_" action throws here; the caller catches it and reports it as the
        // request's error.
        throw new NotSupportedException("原文操作不受支持。");
    }
}
