using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using Microsoft.Win32;
using System.Windows.Media;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed partial class CadRecognitionInputWindow
{
    private UIElement RenderingControls()
    {
        var panel = new WrapPanel();
        panel.Children.Add(new TextBlock { Text = "识别清晰度", VerticalAlignment = VerticalAlignment.Center, Margin = new(4) });
        panel.Children.Add(_clarity);
        panel.Children.Add(new TextBlock { Text = "按区域设置；CAD 视图缩放不改变识别清晰度", VerticalAlignment = VerticalAlignment.Center, Margin = new(4) });
        _clarity.SelectionChanged += (_, _) =>
        {
            if (_syncingClarity)
            {
                return;
            }
            if (_clarity.SelectedIndex == 2)
            {
                _ocrParameters.IsExpanded = true;
                return;
            }
            try
            {
                var root = JsonNode.Parse(_configuration.Text) as JsonObject ?? throw new JsonException();
                var render = root["render"] as JsonObject ?? throw new JsonException();
                if (render["scale_mode"] is null || render["target_text_height"] is null)
                {
                    throw new JsonException();
                }
                render["scale_mode"] = "auto";
                render["target_text_height"] = _clarity.SelectedIndex == 0 ? 48 : 72;
                _configuration.Text = root.ToJsonString(new() { WriteIndented = true });
                ShowStatus("清晰度参数已更新；下次本地识别将从原始几何重渲染。达到像素预算时请缩小选区。");
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or FormatException)
            {
                _syncingClarity = true; _clarity.SelectedIndex = 2; _syncingClarity = false;
                _ocrParameters.IsExpanded = true;
                ShowStatus("高级参数 JSON 尚不完整，请先修正；当前参数没有被预设覆盖。");
            }
        };
        _configuration.TextChanged += (_, _) => SynchronizeClarity();
        _ocrParameters.Content = _configuration;
        SynchronizeClarity();
        return panel;
    }
    private void SynchronizeClarity()
    {
        _syncingClarity = true;
        try
        {
            using var document = JsonDocument.Parse(_configuration.Text);
            var render = document.RootElement.GetProperty("render");
            var height = render.GetProperty("target_text_height").GetInt32();
            _clarity.SelectedIndex = render.GetProperty("scale_mode").GetString() != "auto"
                ? 2
                : height == 72 ? 1 : height == 48 ? 0 : 2;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            _clarity.SelectedIndex = 2;
        }
        finally { _syncingClarity = false; }
    }
    /// <summary>Explains the actual raster scale and the configured target without overstating clarity.</summary>
    private static string RenderMeasurementSummary(JsonElement render)
    {
        string Number(JsonElement value, string name, string format) =>
            value.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number &&
            p.TryGetDouble(out var d) && !double.IsNaN(d) && !double.IsInfinity(d)
                ? d.ToString(format, System.Globalization.CultureInfo.InvariantCulture)
                : "未记录";
        var scale = Number(render, "pixels_per_unit", "0.###");
        var observed = render.TryGetProperty("observed_text_height", out var metric) && metric.ValueKind == JsonValueKind.Object
            ? "检测框中位字高 " + Number(metric, "median", "0.#") + "px"
            : "未记录有效检测框字高";
        var clamped = render.TryGetProperty("budget_clamped", out var value) && value.ValueKind == JsonValueKind.True
            ? " · 已受像素预算限制，建议缩小选区"
            : string.Empty;
        return $"实际像素密度 {scale}px/CAD单位 · {observed}{clamped}";
    }
    public bool EnableOcr => _enableOcr.IsChecked == true;
    public bool EnableShx => _enableShx.IsChecked == true;
    public int LocalTimeoutSeconds =>
        int.TryParse(_localDeadline.Text, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var seconds) && seconds is >= 1 and <= 600
            ? seconds
            : throw new InvalidOperationException("本地识别总时限需为 1–600 秒。");
    public RecognitionShxSettingsDto? ShxSettings
    {
        get
        {
            if (!int.TryParse(_shxThreshold.Text, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var threshold))
            {
                throw new InvalidOperationException("SHX 阈值需为 1–100 的整数。");
            }
            var settings = new RecognitionShxSettingsDto
            {
                Threshold = threshold,
                BestFont = _shxBestFont.IsChecked == true,
                AddFonts = Fonts(_shxAddFonts.Text),
                RemoveFonts = Fonts(_shxRemoveFonts.Text)
            };
            RecognitionShxValidation.Settings(settings);
            return settings;
        }
    }
    private static List<string> Fonts(string text) =>
        text.Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    private UIElement RouteControls()
    {
        var panel = new StackPanel();
        var route = new WrapPanel();
        panel.Children.Add(route);
        route.Children.Add(new TextBlock { Text = "识别路线", Margin = new(4), VerticalAlignment = VerticalAlignment.Center });
        route.Children.Add(_enableOcr);
        route.Children.Add(_enableShx);
        route.Children.Add(new TextBlock { Text = "总时限（秒）", Margin = new(4), VerticalAlignment = VerticalAlignment.Center });
        route.Children.Add(_localDeadline);
        var shx = new StackPanel();
        var settings = new WrapPanel();
        shx.Children.Add(settings);
        settings.Children.Add(new TextBlock { Text = "SHX 匹配阈值", Margin = new(4), VerticalAlignment = VerticalAlignment.Center });
        settings.Children.Add(_shxThreshold);
        settings.Children.Add(_shxBestFont);
        shx.Children.Add(new TextBlock { Text = "添加字体（安装的 .shx 文件名，逗号或换行分隔）", Margin = new(4) });
        shx.Children.Add(_shxAddFonts);
        shx.Children.Add(new TextBlock { Text = "移除字体（仅影响隔离配置）", Margin = new(4) });
        shx.Children.Add(_shxRemoveFonts);
        panel.Children.Add(new Expander { Header = "SHX 参数（高级）", Content = shx, Margin = new(4) });
        _enableOcr.Checked += (_, _) => UpdateActions();
        _enableOcr.Unchecked += (_, _) => UpdateActions();
        _enableShx.Checked += (_, _) =>
        {
            if (_localDeadline.Text == "120")
            {
                _localDeadline.Text = "240";
            }
            UpdateActions();
        };
        _enableShx.Unchecked += (_, _) => UpdateActions();
        return panel;
    }
    /// <summary>Restores the local controls from an existing run. Missing SHX survivors default to OCR.</summary>
    public void SetLocalRunParameters(RecognitionRunDto? run)
    {
        _enableOcr.IsChecked = run?.EnableOcr ?? true;
        _enableShx.IsChecked = run?.ShxInputSha256 is not null;
        _localDeadline.Text = (run?.TimeoutSeconds ?? 120).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var settings = run?.ShxConfigurationJson is null
            ? new RecognitionShxSettingsDto()
            : System.Text.Json.JsonSerializer.Deserialize<RecognitionShxSettingsDto>(run.ShxConfigurationJson, LocalJson.Options)
                ?? throw new InvalidDataException("SHX 参数缺失。");
        _shxThreshold.Text = settings.Threshold.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _shxBestFont.IsChecked = settings.BestFont;
        _shxAddFonts.Text = string.Join(Environment.NewLine, settings.AddFonts);
        _shxRemoveFonts.Text = string.Join(Environment.NewLine, settings.RemoveFonts);
    }
    private static string LocalRouteLabel(RecognitionRunDto run) => run.ShxInputSha256 is null
        ? "OCR"
        : run.EnableOcr == false ? "SHX" : "SHX / OCR";
    public RecognizedSourcePlanSummaryDto? SelectedSourcePlan =>
        (_sourcePlanHistory.SelectedItem as SourcePlanChoice)?.Value;
    public RecognizedSourceGenerationSummaryDto? SelectedSourceGeneration =>
        (_sourceGenerationHistory.SelectedItem as SourceGenerationChoice)?.Value;
    private void AddSourceHistoryTab(TabControl tabs, Action<string> request)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "本区域的计划与生成记录。选择记录即可恢复对应校对；历史不恢复预览权限，也不会再次生成文字。",
            Margin = new(4),
            TextWrapping = TextWrapping.Wrap
        });
        Button(panel, "刷新本区域记录", "source_history");
        panel.Children.Add(_sourceHistorySummary);
        panel.Children.Add(new TextBlock { Text = "生成记录", Margin = new(4) });
        panel.Children.Add(_sourceGenerationHistory);
        Button(panel, "载入所选生成 / 回执", "source_history_generation");
        panel.Children.Add(new TextBlock { Text = "原文计划", Margin = new(4) });
        panel.Children.Add(_sourcePlanHistory);
        Button(panel, "载入所选计划（查看）", "source_history_plan");
        panel.Children.Add(new TextBlock
        {
            Text = "载入生成后，可在“预览与生成”核对当前目标、补登记原回执或打开翻译工作区。回执登记与 DWG 保存分别记录；提交状态未登记时请先核对原操作。",
            Margin = new(4),
            TextWrapping = TextWrapping.Wrap
        });
        var historyTab = new TabItem { Header = "生成记录", Content = panel };
        tabs.Items.Add(historyTab);
        tabs.SelectionChanged += (_, change) =>
        {
            if (ReferenceEquals(change.Source, tabs) && ReferenceEquals(tabs.SelectedItem, historyTab))
            {
                request("source_history");
            }
        };
        void Button(Panel parent, string label, string action)
        {
            var button = new Button { Content = label, Margin = new(4), Padding = new(10, 5, 10, 5), HorizontalAlignment = HorizontalAlignment.Left };
            button.Click += (_, _) => request(action);
            parent.Children.Add(button);
            _actions.Add(button);
        }
    }
    public void SetSourceHistory(
        string regionId,
        IEnumerable<RecognizedSourcePlanSummaryDto> plans,
        IEnumerable<RecognizedSourceGenerationSummaryDto> generations)
    {
        var oldPlan = SelectedSourcePlan?.Id;
        var oldGeneration = SelectedSourceGeneration?.GenerationId;
        var planRows = plans.Select(x => new SourcePlanChoice(x)).ToList();
        var generationRows = generations.Select(x => new SourceGenerationChoice(x)).ToList();
        _sourcePlanHistory.ItemsSource = planRows;
        _sourcePlanHistory.SelectedItem =
            planRows.FirstOrDefault(x => x.Value.Id == oldPlan) ?? planRows.FirstOrDefault();
        _sourceGenerationHistory.ItemsSource = generationRows;
        _sourceGenerationHistory.SelectedItem =
            generationRows.FirstOrDefault(x => x.Value.GenerationId == oldGeneration) ?? generationRows.FirstOrDefault();
        _sourceHistorySummary.Text =
            $"区域 {regionId} · {planRows.Count} 个计划 · {generationRows.Count} 个生成操作。核对时间属于历史记录。";
    }
    public void ClearSourceHistory()
    {
        _sourcePlanHistory.ItemsSource = null;
        _sourceGenerationHistory.ItemsSource = null;
        _sourceHistorySummary.Text = "恢复输入区域后，可查看该区域的计划与生成记录。";
    }
    public string SourcePositionMode => _positionMode.SelectedIndex == 0 ? "original" : "offset";
    public string GenerationQueryIdentity => _generationQuery.Text.Trim();
    public void SetGenerationQueryIdentity(string value) => _generationQuery.Text = value;
    private void AddSourcePlanTab(TabControl tabs, Action<string> request)
    {
        var page = new DockPanel();
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        page.Children.Add(header);
        header.Children.Add(new TextBlock
        {
            Text = "先在完整行主表选中一行并确认原文，再到 CAD 选择并确认该行全部字划。CAD 选择可追加/移除；行框本身不会自动赋予归属。",
            Margin = new(4),
            TextWrapping = TextWrapping.Wrap
        });
        var actions = new WrapPanel();
        header.Children.Add(actions);
        actions.Children.Add(_positionMode);
        Button("选择并确认本行字划", "source_members", native: true);
        Button("读取样式 / 指定位置", "source_context", native: true);
        Button("显示完整原文预览", "source_preview_flow", native: false);
        Button("采用当前预览", "source_adopt_preview", native: true);
        Button("清除预览", "source_clear_preview", native: false);
        Button("生成可编辑原文", "source_generate_flow", native: false);
        Button("打开翻译工作区", "source_open_workspace", native: false);
        var advanced = new StackPanel();
        header.Children.Add(new Expander { Header = "计划 / 回执 / 故障恢复（高级）", Content = advanced, Margin = new(4) });
        actions = new();
        advanced.Children.Add(actions);
        Button("保存原文计划", "source_plan", native: true);
        Button("查询上次计划", "source_query", native: false);
        Button("回滚原文试算", "source_probe", native: true);
        Button("查询上次预览 / 采用", "source_query_preview", native: false);
        Button("准备生成授权", "source_prepare_generation", native: true);
        Button("执行已有生成授权", "source_execute_generation", native: false);
        Button("查询生成 / 回执", "source_query_generation", native: false);
        Button("核对当前目标", "source_audit_generation", native: true);
        Button("补登记原回执", "source_recover_receipt", native: true);
        var generationIdentity = new WrapPanel();
        generationIdentity.Children.Add(new TextBlock { Text = "历史生成 ID / 操作编号", Margin = new(4), VerticalAlignment = VerticalAlignment.Center });
        generationIdentity.Children.Add(_generationQuery);
        advanced.Children.Add(generationIdentity);
        _positionMode.SelectionChanged += (_, _) => request("source_position_changed");
        header.Children.Add(_sourcePlanStatus);
        _sourcePlanDetails.MaxHeight = 260;
        page.Children.Add(new Expander { Header = "技术明细（调试）", IsExpanded = false, Content = _sourcePlanDetails, VerticalAlignment = VerticalAlignment.Top, Margin = new(4) });
        tabs.Items.Add(new TabItem { Header = "预览与生成", Content = page });
        _sourcePlanStatus.Text = "字划确认与原文确认分别记录。试算只测量并回滚，不生成、提交或保存 DWG。";
        void Button(string label, string action, bool native)
        {
            var button = new Button { Content = label, Margin = new(4), Padding = new(8, 4, 8, 4) };
            button.Click += (_, _) => request(action);
            actions.Children.Add(button);
            _actions.Add(button);
            RegisterAction(button, action);
            if (native) _native.Add(button);
        }
    }
    public void ShowSourcePlanState(string summary, object? details = null)
    {
        _sourcePlanStatus.Text = summary;
        _sourcePlanDetails.Text = details is null ? string.Empty : JsonSerializer.Serialize(details, new JsonSerializerOptions { WriteIndented = true });
    }
    public CorrectRecognitionTextRequestDto TextCorrectionRequest =>
        new()
        {
            Model = _textAiModel.Text.Trim(),
            DomainHint = _textAiDomain.Text,
            MaxOutputTokens = Integer(_textAiTokens, "输出 token 上限"),
            MaxInputCharacters = Integer(_textAiInputLimit, "输入字符预算"),
            TimeoutSeconds = Integer(_textAiTimeout, "超时秒数")
        };
    private static int Integer(TextBox box, string name) =>
        int.TryParse(box.Text, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value : throw new InvalidOperationException(name + "必须是整数。");
    private UIElement TextCorrectionParameters(Action<string> request)
    {
        var panel = new StackPanel();
        var settings = new WrapPanel();
        panel.Children.Add(settings);
        void Field(string label, TextBox field)
        {
            settings.Children.Add(new TextBlock { Text = label, Margin = new(4), VerticalAlignment = VerticalAlignment.Center });
            settings.Children.Add(field);
        }
        Field("", _textAiModel);
        Field("", _textAiTokens);
        Field("", _textAiInputLimit);
        Field("", _textAiTimeout);
        panel.Children.Add(new TextBlock { Text = "领域上下文（可选）", Margin = new(4) });
        panel.Children.Add(_textAiDomain);
        panel.Children.Add(new TextBlock { Text = "点击“文本 AI 校对”才会发送当前保留行及关联原始候选。凭据沿用 Studio 中保存的 DeepSeek Key；不自动重试、换模型或采用。", Margin = new(4), TextWrapping = TextWrapping.Wrap });
        var actions = new WrapPanel();
        panel.Children.Add(actions);
        foreach (var item in new[] { ("查询上次文本 AI", "text_ai_query"), ("保存本次响应回放包", "text_ai_export_replay"), ("载入响应离线回放", "text_ai_replay") })
        {
            var button = new Button { Content = item.Item1, Margin = new(4), Padding = new(8, 4, 8, 4) }; var action = item.Item2;
            button.Click += (_, _) => request(action); actions.Children.Add(button); _actions.Add(button); RegisterAction(button, action);
        }
        panel.Children.Add(_textAiSummary);
        return panel;
    }
    private void SetTextCorrectionParameters(string? configurationJson, int? timeoutSeconds)
    {
        if (configurationJson is null)
        {
            _textAiModel.Text = "deepseek-flash"; _textAiDomain.Text = string.Empty; _textAiTokens.Text = "4096"; _textAiInputLimit.Text = "48000"; _textAiTimeout.Text = "120";
            return;
        }
        using var document = JsonDocument.Parse(configurationJson);
        var value = document.RootElement;
        _textAiModel.Text = value.GetProperty("model").GetString() ?? string.Empty;
        _textAiDomain.Text = value.GetProperty("domain_hint").GetString() ?? string.Empty;
        _textAiTokens.Text = value.GetProperty("max_output_tokens").GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture);
        _textAiInputLimit.Text = value.GetProperty("max_input_characters").GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture);
        _textAiTimeout.Text = (timeoutSeconds ?? 120).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    public void SetRegionParameters(string? ocrConfiguration, string? textConfiguration, int? textTimeout)
    {
        _configuration.Text = ocrConfiguration ?? "{\"render\":{\"scale_mode\":\"auto\",\"width\":2600,\"pixels_per_unit\":20,\"target_text_height\":48,\"max_width\":8192,\"max_pixels\":20000000,\"padding\":32,\"line_width\":2,\"fill_hatches\":true,\"rotation_degrees\":0,\"curve_samples\":129,\"auto_passes\":2},\"ocr\":{\"intra_op_threads\":4,\"inter_op_threads\":1,\"detection_side\":1280,\"detection_threshold\":0.3,\"box_threshold\":0.5,\"unclip_ratio\":1.6,\"use_classification\":true},\"alignment\":{\"direction_tolerance_degrees\":15,\"center_distance_ratio\":0.6,\"normal_overlap_ratio\":0.3,\"max_height_ratio\":8,\"max_fragment_gap_ratio\":3,\"space_gap_ratio\":0.06,\"max_candidates\":2000}}";
        SetTextCorrectionParameters(textConfiguration, textTimeout);
    }
    public void SetTextCorrection(RecognitionTextCorrectionResultDto value, string? configurationJson, int? timeoutSeconds)
    {
        _textCorrection = value;
        SetTextCorrectionParameters(configurationJson, timeoutSeconds);
        _textAiSummary.Text = $"{(value.ExecutionKind == "replay" ? "离线回放" : "实际模型运行")} · {value.ActualModel ?? "未返回模型名"} · 请求 {value.ModelRequestCount} 次 · {value.ElapsedMs} ms\n" +
            $"实际输入 tokens：{value.PromptTokens?.ToString() ?? "未知"} / 输出：{value.CompletionTokens?.ToString() ?? "未知"}；回放不计新用量。";
        if (_review is not null) SetReview(_review);
    }
    public string? ReadTextCorrectionReplay()
    {
        var dialog = new OpenFileDialog { Title = "选择文本 AI 响应回放包", Filter = "JSON 回放包|*.json" };
        if (dialog.ShowDialog(this) != true) return null;
        if (new System.IO.FileInfo(dialog.FileName).Length > 1_048_576)
        {
            throw new InvalidOperationException("回放包超过 1 MiB。");
        }
        return System.IO.File.ReadAllText(dialog.FileName);
    }
    public void SaveTextCorrectionReplay(string json)
    {
        var dialog = new SaveFileDialog { Title = "保存文本 AI 响应回放包", Filter = "JSON 回放包|*.json", FileName = "TextCorrectionReplay.json" };
        if (dialog.ShowDialog(this) == true) { System.IO.File.WriteAllText(dialog.FileName, json); ShowStatus("已保存脱敏请求摘要与原响应回放包，不包含凭据。"); }
    }
    private bool HasUnsavedLine => _editingLineId is not null && _edit.Text != _editingOriginalText;
    /// <summary>Persistent, authoritative review navigation.</summary>
    private UIElement WorkflowControls(Action<string> request)
    {
        var panel = new DockPanel { Margin = new(4), Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)) };
        DockPanel.SetDock(_workflowNext, Dock.Right);
        panel.Children.Add(_workflowNext);
        var text = new StackPanel(); text.Children.Add(_workflowSummary); text.Children.Add(_workflowHint); panel.Children.Add(text);
        _workflowNext.Click += (_, _) =>
        {
            if (HasUnsavedLine) { request("edit"); }
            else if (_displayedWorkflowAction is "review_pending" or "review_next_pending") { NavigateReview(_displayedWorkflowAction!); }
            else if (_displayedWorkflowAction is not null) { SelectWorkflowTab(_displayedWorkflowAction); request(_displayedWorkflowAction); }
        };
        ToolTipService.SetShowOnDisabled(_workflowNext, true);
        return panel;
    }
    private Button ReviewButton(string label, string action, Action<string> request, bool native = false)
    {
        var button = new Button { Content = label, Margin = new(4), Padding = new(8, 4, 8, 4) };
        button.Click += (_, _) => { if (action.StartsWith("review_", StringComparison.Ordinal)) NavigateReview(action); else request(action); };
        _actions.Add(button);
        if (native) _native.Add(button);
        RegisterAction(button, action);
        return button;
    }
    private void RegisterAction(Button button, string action)
    {
        _namedActions.Add((button, action));
        ToolTipService.SetShowOnDisabled(button, true);
    }
    public void SetWorkflow(
        RecognitionReviewProgress progress,
        string action,
        string label,
        string description,
        IReadOnlyDictionary<string, string> blocks)
    {
        _reviewProgress = progress;
        _workflowAction = action;
        _workflowLabel = label;
        _workflowDescription = description;
        _workflowBlocks.Clear();
        foreach (var item in blocks) _workflowBlocks[item.Key] = item.Value;
        foreach (var row in _lines.Items.Cast<LineChoice>())
        {
            row.SetProgress(progress.Lines.FirstOrDefault(x => x.LineId == row.Value.Id));
        }
        UpdateWorkflowControls();
    }
    private void UpdateWorkflowControls()
    {
        var selected = SelectedLine;
        var progress = _reviewProgress.Lines.FirstOrDefault(x => x.LineId == selected?.Id);
        _displayedWorkflowAction = _workflowAction;
        var label = _workflowLabel;
        var description = _workflowDescription;
        if (_workflowAction == "review_pending" && selected is not null && progress?.Pending == true)
        {
            if (!selected.Confirmed)
            {
            var confirmReason = DisabledReason("confirm");
                _displayedWorkflowAction = confirmReason is null ? "confirm" : null;
                label = "确认本行原文"; description = confirmReason ?? "对照本行局部图、候选和全部疑点，确认当前保存的原文；字划随后单独核对。";
            }
            else
            {
                var membersBlocked = _workflowBlocks.ContainsKey("source_members");
                _displayedWorkflowAction = membersBlocked ? "verify" : "source_members";
                label = membersBlocked ? "核对当前 CAD" : "核对本行字划";
                description = progress.MemberConflict
                    ? "本行字划与其他行重复，请到 CAD 调整本行的明确成员集合。"
                    : membersBlocked
                        ? "先核对当前几何，再在 CAD 选择本行全部字划。"
                        : "在 CAD 选择并确认本行的全部字划；行框不会自动赋予归属。";
            }
        }
        else if (_workflowAction == "review_pending" && selected is not null)
        {
            _displayedWorkflowAction = "review_next_pending";
            label = "下一待处理行";
        }
        _workflowSummary.Text = _review is null
            ? "框选 → 识别 → 校对 → 预览与生成"
            : $"保留 {_reviewProgress.RetainedCount} 行 · 原文已确认 {_reviewProgress.ConfirmedTextCount} 行 · 字划已核对 {_reviewProgress.ConfirmedMembersCount} 行";
        _workflowNext.Content = HasUnsavedLine ? "保存本行修改" : label;
        _workflowHint.Text = !_current
            ? "图纸已切换；历史仅供查看，请在当前图纸重新打开窗口。"
            : HasUnsavedLine
                ? "本行有未保存修改。先保存并查看更新后的疑点，再明确确认原文。"
                : description;
        var reason = HasUnsavedLine || _displayedWorkflowAction is null ? null : DisabledReason(_displayedWorkflowAction);
        _workflowNext.IsEnabled = !_busy && _current && (HasUnsavedLine || (_displayedWorkflowAction is not null && reason is null));
        _workflowNext.ToolTip = _busy ? "正在处理，请等待完成或取消等待。" : reason ?? _workflowHint.Text;
        _lineProgress.Text = selected is null
            ? "选择完整文字行开始校对。"
            : $"第 {((_lines.SelectedItem as LineChoice)?.Number)} 行 · {(selected.Excluded ? "已排除" : (selected.Confirmed ? "原文已确认" : "原文待确认"))} · {(progress?.MemberStatus ?? "字划待核对")}";
        foreach (var named in _namedActions)
        {
            var blocked = DisabledReason(named.Action);
            named.Button.IsEnabled = !_busy && (!_native.Contains(named.Button) || _current) && blocked is null;
            named.Button.ToolTip = _busy ? "正在处理，请等待完成或取消等待。" : (!_current && _native.Contains(named.Button) ? "图纸已切换，请在当前图纸重新打开窗口。" : blocked);
        }
    }
    /// <summary>Authoritative availability reason; null permits the visible action.</summary>
    private string? DisabledReason(string action)
    {
        if (!_current && action is not ("source_preview_flow" or "source_generate_flow" or "source_open_workspace"))
        {
            return "图纸已切换，请在当前图纸重新打开窗口。";
        }
        if (_workflowBlocks.TryGetValue(action, out var backendReason)) return backendReason;
        if (HasUnsavedLine && action is
            "capture" or "load" or "resume" or "load_run" or "recognize" or "text_ai_run" or "source_plan" or "text_ai_replay" or
            "source_context" or "source_preview_flow" or "source_generate_flow" or "source_open_workspace")
        {
            return "先保存本行修改，再切换上下文或继续下一阶段。";
        }
        if (action == "recognize")
        {
            return _savedUsable
                ? EnableOcr || EnableShx ? null : "至少选择 OCR 或 SHX 一条路线。"
                : "先框选并保存可识别的输入区域。";
        }
        var selected = SelectedLine;
        if (action is "review_previous" or "review_next" or "review_next_pending")
        {
            if (HasUnsavedLine) return "先保存本行修改，再切换文字行。";
            if (_review is null || selected is null) return "先识别并选择文字行。";
            if (action == "review_next_pending")
            {
                return _reviewProgress.FindPending(selected.Id, false) is not null
                    ? null
                    : "所有保留行的原文和字划均已核对。";
            }
            var next = _lines.SelectedIndex + (action == "review_previous" ? -1 : 1);
            return next >= 0 && next < _lines.Items.Count ? null : "已到文字行边界。";
        }
        var edits = action is "edit" or "confirm" or "exclude" or "adopt" or "merge" or "source_members"
            or "source_split" or "locate_line" or "text_ai_adopt";
        if (!edits) return null;
        if (selected is null) return "先在主表选择文字行。";
        if (HasUnsavedLine && action is not ("edit" or "source_split")) return "先保存本行修改并查看疑点，再执行此操作。";
        if (action == "edit") return HasUnsavedLine ? null : "本行没有未保存修改。";
        if (action == "exclude") return null;
        if (action == "merge") return SelectedLineIds.Count >= 2 ? null : "按 Ctrl / Shift 选择至少两行。";
        if (selected.Excluded) return "本行已排除；恢复后才能继续校对或生成。";
        if (action == "confirm")
        {
            return !selected.Confirmed && !string.IsNullOrWhiteSpace(selected.SourceText) && !selected.Issues.Any(x => x.Kind == "unknown_character")
                ? null
                : selected.Confirmed ? "当前原文已确认；文字变化后需要重新确认。" : "请先修正空文字或未知字符，再保存并核对。";
        }
        if (action == "source_members" && !selected.Confirmed) return "先核对并确认本行原文，再确认对应字划。";
        if (action == "adopt" && SelectedCandidate is null) return "先选择本行的一个候选。";
        if (action == "text_ai_adopt")
        {
            if (_textCorrection is null || _textCorrection.MappingId != _review?.Original.MappingId) return "先运行或载入本区域的文本 AI 建议。";
            var changed = false;
            foreach (var target in _lines.SelectedItems.Cast<LineChoice>().Select(x => x.Value))
            {
                var suggestion = _textCorrection.Lines.SingleOrDefault(x => x.LineId == target.Id);
                var adoptedSuggestion = target.AdoptedTextCorrectionRunId == _textCorrection.RunId && target.SourceText == suggestion?.ProposedSourceText;
                if (suggestion is null || target.Excluded ||
                    (!adoptedSuggestion && (suggestion.ContentVersion != target.ContentVersion || suggestion.SourceText != target.SourceText)))
                {
                    return "选中范围有建议缺失、过期或排除行；请调整选择或重新校对。";
                }
                changed |= !adoptedSuggestion;
            }
            if (!changed) return "选中行已采用此建议；采用与原文确认分别记录。";
        }
        return null;
    }
    private sealed record SourcePlanChoice(RecognizedSourcePlanSummaryDto Value)
    {
        public override string ToString() =>
            $"{Value.CreatedAt.ToLocalTime():MM-dd HH:mm:ss} · {(Value.PositionMode == "original" ? "原位置" : "另选位置")} · {Value.RowCount} 行 · 校对版本 {Value.ReviewRevision}";
    }
    private sealed record SourceGenerationChoice(RecognizedSourceGenerationSummaryDto Value)
    {
        public override string ToString()
        {
            var outcome = Value.ReceiptOutcome switch
            {
                "committed" => "已登记提交",
                "canceled" => "已登记取消",
                "failed" => "已登记失败",
                null => "提交状态未登记",
                _ => "已登记结果：" + Value.ReceiptOutcome
            };
            var audit = Value.LastAuditedAt is { } audited
                ? $" · 历史核对 {audited.ToLocalTime():MM-dd HH:mm}"
                : " · 尚无目标核对";
            return $"{Value.AuthorizedAt.ToLocalTime():MM-dd HH:mm:ss} · {(Value.PositionMode == "original" ? "原位置" : "另选位置")} · {Value.RowCount} 行 · {outcome}{audit}";
        }
    }
}
