/*
 * Works out, from the manager's shared state, which workflow actions the recognition input window
 * must disable and which single next step it should recommend. RefreshWorkflow reads the capture,
 * review, source style and position, preview, plan, generation and pending-operation fields. It
 * builds a map from action to disable reason, then walks a priority chain to pick one action with
 * its label and hint. It pushes the result to the window through SetWorkflow. Operations whose
 * outcome is still unknown outrank forward progress, so each is queried before anything could
 * repeat it.
 */
using System.Windows.Threading;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed partial class CadRecognitionInputWindowManager {
    /// <summary>
    /// Single shared manager, created once when the type is initialized.
    /// </summary>
    public static CadRecognitionInputWindowManager Instance { get; } = new();
    /// <summary>
    /// Holds the current capture, its saved ArtifactId and whether the native CAD location was
    /// verified, which all gate actions below.
    /// </summary>
    private RecognitionInputState _input = new();
    private readonly List<RecognitionCatalogDocumentDto> _tasks = [];
    /// <summary>
    /// Keys compare ordinally (exact, case-sensitive); only the values feed review progress here.
    /// </summary>
    private readonly Dictionary<string, RecognizedSourceMemberAssignmentDto> _sourceAssignments = new(StringComparer.Ordinal);
    private void RefreshWorkflow(CadRecognitionInputWindow window) {
        // With no capture an empty member list is passed, so progress is computed against no
        // members.
        RecognitionReviewProgress progress = RecognitionReviewProgress.Build(
            _review,
            _sourceAssignments.Values,
            _input.Capture?.Members.Select(x => x.MemberId) ?? []);
        // Maps an action id to the reason shown for why it is disabled.
        Dictionary<string, string> blocks = new(StringComparer.Ordinal);
        // Only the first reason recorded for an action is kept, so the order of the checks below
        // decides which message the window shows; with no capture and no verification, "locate"
        // keeps the capture reason.
        void Block(string reason, params string[] actions) {
            foreach (string action in actions) {
                if (!blocks.ContainsKey(action)) {
                    blocks.Add(action, reason);
                }
            }
        }
        bool hasCapture = _input.Capture != null;
        bool hasReview = _review != null && _loadedRun != null;
        // A chosen source position stops counting once the window's position mode differs from the
        // mode it was chosen under.
        bool sourceSelected = _sourceStyle != null && _sourceOffset != null
            && _sourceMode == window.SourcePositionMode;
        // Read once so every check below sees the same preview.
        RecognizedSourcePreviewDto? previewForState = _sourcePreview;
        // The preview counts as displayed only before it expires and while this window's CAD
        // display matches its plan hash, display session and geometry hash.
        bool previewDisplayed = previewForState != null && DateTimeOffset.UtcNow < previewForState.ExpiresAt
            && HasSourceDisplay(_windowId, previewForState.PlanSha256, previewForState.DisplaySessionId,
                previewForState.GeometrySha256);
        // With no preview the comparison against true yields false, so only a present preview with
        // a blocking collision counts as blocked.
        bool previewBlocked = previewForState?.Measurement.Rows
            .Any(row => row.Collisions.Any(collision => collision.Blocking)) == true;
        bool generationMatchesPlan = _sourceGeneration != null && _sourcePlan != null
            && _sourceGeneration.Generation.PlanId == _sourcePlan.Id;
        // Counts as complete only for the current plan, once registered, with a receipt whose
        // outcome is "committed".
        bool generationCompleted = generationMatchesPlan
            && _sourceGeneration!.RegisteredAt.HasValue
            && _sourceGeneration.Receipt?.Outcome == "committed";
        if (!hasCapture) Block("先框选或恢复一个输入区域。", "save", "verify", "locate", "locate_line");
        if (!hasReview) Block("先完成识别并载入完整文字行。",
            "text_ai_run", "text_ai_replay", "refresh_review",
            "source_members", "source_context", "source_plan", "source_preview_flow");
        if (!_input.NativeLocationVerified) Block("先点击“核对当前 CAD”，确认输入与当前字划一致。",
            "locate", "locate_line", "source_members", "source_context", "source_plan", "source_preview_flow");
        if (!progress.ReadyForPlan) Block("所有保留行都需确认原文和当前字划；跨行重复也需处理。",
            "source_plan", "source_preview_flow");
        if (!sourceSelected) Block("先读取当前文字样式，并确认原位置或另选插入点。",
            "source_plan", "source_preview_flow");
        if (_sourcePlanPending) Block("原计划结果待查询；先查询上次计划。", "source_plan", "source_preview_flow");
        if (_sourcePreviewPending) Block("原预览结果待查询；先查询上次预览。",
            "source_preview_flow", "source_adopt_preview", "source_generate_flow");
        // Adoption needs a displayed, not yet adopted, unblocked preview; the message names the
        // blockage when there is one.
        if (!previewDisplayed || previewForState?.Adoption != null || previewBlocked)
            Block(previewBlocked ? "预览存在阻挡，请调整位置、样式或字划归属后重新预览。" : "先显示尚未采用的完整预览，并在 CAD 核对。",
                "source_adopt_preview");
        // Generation needs the opposite adoption state: the displayed preview must already be
        // adopted.
        if (!previewDisplayed || previewForState?.Adoption == null || previewBlocked
            || _sourceGenerationPending || _pendingSourceReceipt != null)
            Block("先处理待查结果，并显示、核对和采用完整预览。", "source_generate_flow");
        if (!generationCompleted || _pendingSourceReceipt != null)
            Block("先生成原文并登记完整回执；历史提交仍需核对当前对象。", "source_open_workspace");
        if (_pendingRunOperationId != null) Block("上次识别结果未知；先查询同一操作。", "recognize");
        if (_pendingTextCorrectionOperation != null)
            Block("上次文本 AI 结果未知；先查询同一操作。", "text_ai_run", "text_ai_replay");
        // Filled by the first matching Ready branch below.
        string? action = null; string label = string.Empty; string hint = string.Empty;
        void Ready(string? value, string text, string description) {
            action = value; label = text; hint = description;
        }
        // Pending receipt, generation, preview, plan, recognition and text AI queries come first,
        // then an opening of the workspace after completed generation. After that the chain
        // follows capture, save, usable capture, recognition, review, verification and
        // style/position. Zero retained rows yield a null action. A matching generation with a
        // receipt, or one past its expiry, asks for a new plan before any preview, adoption or
        // generation.
        if (_pendingSourceReceipt != null)
            Ready("source_register_receipt", "补登记原回执",
                "CAD 结果已经返回，先登记同一份回执；不会重新生成。DWG 保存由你控制。");
        else if (_sourceGenerationPending)
            Ready("source_query_generation", "查询原生成操作",
                "生成授权结果尚不明确，先查询原操作，避免重复生成。");
        else if (_sourcePreviewPending) Ready("source_query_preview", "查询原预览", "先查清已提交的预览或采用记录，再继续。");
        else if (_sourcePlanPending) Ready("source_query", "查询原计划", "先查清上次原文计划，已有人工校对保留。");
        else if (_pendingRunOperationId != null) Ready("query_run", "查询上次识别", "只查询原识别运行，不重新识别或重复请求模型。");
        else if (_pendingTextCorrectionOperation != null) Ready("text_ai_query", "查询上次文本 AI", "只查询原模型运行，不发送新请求。");
        else if (generationCompleted) Ready("source_open_workspace", "打开翻译工作区",
            $"已生成 {_sourceGeneration!.Receipt!.Targets.Count} 个可编辑原文对象。交接前核对当前目标；请按需要保存 DWG。");
        else if (!hasCapture) Ready("capture", "框选散线文字", "先框选一个文字区域，随后选择路线和识别清晰度。");
        else if (_input.ArtifactId == null) Ready("save", "保存输入区域", "先保存当前采集；输入和历史记录保留在本机。");
        else if (!CadRecognitionCaptureValidation.IsUsable(_input.Capture))
            Ready("capture", "重新框选区域", "当前采集有阻止识别的诊断，请查看诊断并调整范围。");
        else if (!hasReview) Ready("recognize", "开始识别", "选择 OCR 或 SHX 路线和清晰度后开始；文字 AI 由你单独触发。");
        else if (progress.RetainedCount == 0)
            Ready(null, "没有保留行", "所有行已排除；恢复需要的文字行后继续校对。");
        else if (!progress.ReadyForPlan) Ready("review_pending", "继续校对待处理行",
            "逐行核对原文与字划。可以选择文本 AI 建议、人工修改或排除误识别行。");
        else if (!_input.NativeLocationVerified) Ready("verify", "核对当前 CAD", "原文与字划已核对；预览前重新核对当前 CAD 几何。");
        else if (!sourceSelected || previewBlocked) Ready("source_context", "设置样式与生成位置",
            previewBlocked ? "预览存在阻挡。可改为另选插入点，或调整样式和行字划后重做预览。" : "选择原位置或另选插入点，并读取当前文字样式。");
        else if (generationMatchesPlan && (_sourceGeneration!.Receipt != null
            || DateTimeOffset.UtcNow >= _sourceGeneration.Generation.ExpiresAt))
            Ready("source_plan", "建立新的原文计划", "原生成操作已结束或授权过期；需要再次生成时显式建立新计划，旧记录保留。");
        else if (!previewDisplayed) Ready("source_preview_flow", "预览已确认原文", "在 CAD 查看完整区域的字体、文字和位置，预览尚不创建永久文字。");
        else if (previewForState!.Adoption == null)
            Ready("source_adopt_preview", "确认采用当前预览", "请先看 CAD 中整区预览；此按钮还会在 CAD 要求明确确认。");
        else Ready("source_generate_flow", "生成可编辑原文", "按当前采用的预览在新图层生成，保留原字划。生成前仍需 CAD 确认。");
        // Progress, the chosen action (possibly null), its label and hint, and all disable reasons
        // go to the window together.
        window.SetWorkflow(progress, action, label, hint, blocks);
    }
    /// <summary>
    /// Timer ticking once per second.
    /// </summary>
    private readonly DispatcherTimer _sourceExpiry = new() { Interval = TimeSpan.FromSeconds(1) };
}
