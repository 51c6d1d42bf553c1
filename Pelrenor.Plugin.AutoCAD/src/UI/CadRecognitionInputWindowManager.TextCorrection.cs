/*
 * Handles the window's text-correction actions: starting or replaying a correction run, polling
 * its status, adopting suggested line text, and exporting a replay file. A run or replay stores
 * its operation id in shared fields before calling the local client. A later query can then look
 * up that operation, and a new run is refused while the id is pending. Adoption checks every
 * selected line before sending anything, then applies lines one at a time and reloads the review
 * after each. State and window updates after an await happen only while Live(id) holds.
 */
using System.Linq;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed partial class CadRecognitionInputWindowManager
{
    private async Task<bool> PerformTextCorrectionActionAsync(CadRecognitionInputWindow window, LocalClient client, string action, CancellationToken token, Guid id)
    {
        // Any other action returns false so the caller can route it elsewhere. Handled actions
        // return true or throw.
        if (action is not ("text_ai_run" or "text_ai_query" or "text_ai_adopt" or "text_ai_export_replay" or "text_ai_replay")) return false;
        if (action is "text_ai_run" or "text_ai_replay")
        {
            EnsureCurrent();
            // The pending id is set before the request, so a leftover id means an earlier
            // request's outcome is unknown. Only a query with a non-running status, success, or
            // the three rejection codes below clear it.
            if (_pendingTextCorrectionOperation is not null) throw new InvalidOperationException("上次文本 AI 状态未知，请先查询；不会自动重复请求。");
            var run = _loadedRun ?? throw new InvalidOperationException("请先载入完成的本地识别。");
            var review = _review ?? throw new InvalidOperationException("请先载入完整行校对。");
            var selected = window.SelectedLine;
            // The request is built from the saved review, so text still in the editor would not be
            // part of the run.
            if (selected is not null && window.EditedText != selected.SourceText) throw new InvalidOperationException("当前行有未保存编辑，请先保存或重载校对，再运行文本 AI。");
            var request = window.TextCorrectionRequest;
            if (action == "text_ai_replay")
            {
                request.ReplayResponseJson = window.ReadTextCorrectionReplay();
                // A null replay ends the action as handled, with no request sent and no state
                // changed.
                if (request.ReplayResponseJson is null) return true;
            }
            request.SourceRunId = run.RunId;
            request.ExpectedReviewRevision = review.ReviewRevision;
            // Fresh ids are recorded before the call. If it fails or is cancelled, the id stays
            // queryable through both the pending and last fields.
            var operation = "text_correction_" + Guid.NewGuid().ToString("N");
            _pendingTextCorrectionOperation = operation;
            _lastTextCorrectionOperation = operation;
            _textCorrectionDocumentId = review.Document.DocumentId;
            _runDocumentId = review.Document.DocumentId;
            _runningOperationId = operation;
            window.ShowStatus(action == "text_ai_replay" ? "正在离线回放；不发送模型请求。" : "正在独立运行文本 AI 校对；复用当前识别候选，原文与确认状态保持到明确采用。");
            RecognitionRunDto result;
            try
            {
                result = await client.CorrectRecognitionTextAsync(review.Document.DocumentId, review.Document.Revision, operation, request, token);
            }
            catch (LocalRemoteException exception) when (exception.Code is "recognition.review_invalid" or "recognition.unavailable" or "recognition.revision_conflict")
            {
                // These codes mean the request was rejected outright, so clearing the pending id
                // allows a new run. Other exceptions leave it set.
                if (Live(id)) _pendingTextCorrectionOperation = null;
                throw;
            }
            finally { if (Live(id)) _runningOperationId = null; }
            // A result arriving after the window's id went stale is dropped without touching
            // state.
            if (!Live(id)) return true;
            _pendingTextCorrectionOperation = null;
            await LoadTextCorrectionAsync(window, result, review.Document.DocumentId, client, token, id);
            return true;
        }
        if (action == "text_ai_query")
        {
            var document = _textCorrectionDocumentId ?? throw new InvalidOperationException("当前窗口尚无文本 AI 操作；可从历史记录载入。");
            // Falls back to the last operation, so a completed run can still be reloaded.
            var operation = _pendingTextCorrectionOperation ?? _lastTextCorrectionOperation ?? throw new InvalidOperationException("没有待查询文本 AI 操作。");
            var result = await client.GetRecognitionRunAsync(document, new GetRecognitionRunRequestDto { OperationId = operation }, token);
            if (!Live(id)) return true;
            // A running status keeps the id pending and keeps blocking new runs.
            if (result.Status != "running") _pendingTextCorrectionOperation = null;
            await LoadTextCorrectionAsync(window, result, document, client, token, id);
            return true;
        }
        if (action == "text_ai_adopt")
        {
            EnsureCurrent();
            var review = _review ?? throw new InvalidOperationException("请先载入校对。");
            var correction = _textCorrection ?? throw new InvalidOperationException("请先运行或载入文本 AI 建议。");
            var selected = window.SelectedLine ?? throw new InvalidOperationException("请先选择一行。");
            if (correction.MappingId != review.Original.MappingId) throw new InvalidOperationException("建议属于其他映射，请载入对应结果。");
            if (window.EditedText != selected.SourceText) throw new InvalidOperationException("本行有未保存编辑，请先保存或重载后再采用 AI 建议。");
            var selectedIds = window.SelectedLineIds;
            if (selectedIds.Count == 0) throw new InvalidOperationException("请先选中要采用的行，可用 Ctrl / Shift 多选。");
            // Selected ids with no matching review line are skipped silently.
            var targets = review.Lines.Where(x => selectedIds.Contains(x.Id)).ToArray();
            foreach (var target in targets)
            {
                var suggestion = correction.Lines.SingleOrDefault(x => x.LineId == target.Id);
                var alreadyAdopted = target.AdoptedTextCorrectionRunId == correction.RunId && target.SourceText == suggestion?.ProposedSourceText;
                // A line passes if it has a suggestion and is not excluded. It must also still
                // match the suggestion's ContentVersion and SourceText, unless it already holds
                // this run's proposed text. For example, a line adopted earlier from the same run
                // passes despite a newer version, and the server may then answer no_change.
                if (suggestion is null || target.Excluded || (!alreadyAdopted && (suggestion.ContentVersion != target.ContentVersion || suggestion.SourceText != target.SourceText))) throw new InvalidOperationException($"选中行 {target.Id} 的建议缺失或已过期；本次尚未开始采用，请重载或调整明确选中范围。");
            }
            var adopted = 0; var unchanged = 0;
            try
            {
                foreach (var target in targets)
                {
                    // Checked per line, so a stale window or cancellation stops the loop between
                    // lines.
                    EnsureCurrent(); token.ThrowIfCancellationRequested();
                    var result = await client.ApplyRecognitionTextCorrectionAsync(review.Document.DocumentId, review.Document.Revision, "adopt_text_" + Guid.NewGuid().ToString("N"), new ApplyRecognitionTextCorrectionRequestDto { RunId = correction.RunId, LineId = target.Id, ExpectedReviewRevision = review.ReviewRevision, ChangedAt = DateTimeOffset.UtcNow }, token);
                    if (result.Status == "no_change") unchanged++; else adopted++;
                    // The reload supplies the revision and ReviewRevision for the next line's
                    // request.
                    review = await client.GetRecognitionReviewAsync(review.Document.DocumentId, review.Original.RegionId, review.Original.MappingId, token);
                    if (!Live(id)) return true;
                    RefreshSourcePlanReview(window, review);
                    _review = review; window.SetReview(review); Render(window);
                }
                window.ShowStatus($"已明确采用 {adopted} 行 AI 建议，{unchanged} 行无需改变。原始候选保留；采用不等于确认，相关字划仍需重新核对。");
            }
            catch (Exception exception) { if (Live(id)) window.ShowStatus($"已确认采用 {adopted} 行，{unchanged} 行未改变；后续已停止。可能有一个操作尚待核对，请重载校对查看实际状态；不会自动继续。{exception.Message}"); }
            return true;
        }
        {
            // Reached only for text_ai_export_replay, because every other action returned earlier.
            var document = _textCorrectionDocumentId ?? throw new InvalidOperationException("请先载入文本 AI 结果。");
            var run = _textCorrectionRun ?? throw new InvalidOperationException("请先载入文本 AI 结果。");
            var request = await client.DownloadRecognitionRunArtifactAsync(document, run, "request.json", token);
            var response = await client.DownloadRecognitionRunArtifactAsync(document, run, "response.json", token);
            if (!Live(id)) return true;
            using var json = System.Text.Json.JsonDocument.Parse(response);
            using var hash = System.Security.Cryptography.SHA256.Create();
            // Pairs the lowercase hex SHA-256 of the request bytes with the response JSON. Clone
            // detaches the element from the JsonDocument disposed at method end.
            var replay = new { requestHash = Convert.ToHexString(hash.ComputeHash(request)).ToLowerInvariant(), response = json.RootElement.Clone() };
            // Relaxed escaping keeps non-ASCII text readable in the saved file.
            window.SaveTextCorrectionReplay(System.Text.Json.JsonSerializer.Serialize(replay, new System.Text.Json.JsonSerializerOptions(LocalJson.Options) { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            return true;
        }
    }
}
