/*
 * Turns a QA finding into a display item with Chinese labels. The severity is lowercased for the
 * item's key and mapped to a label, and the code picks a fixed title and message. Unit id and
 * object handle default to empty strings. Codes and severities are compared case-insensitively,
 * and a null code or severity is treated as empty.
 */
using Pelrenor.Core.Sessions;

namespace Pelrenor.Plugin.AutoCAD.ViewModels;

internal static class WorkspaceEditorQaLocalizer
{
    public static WorkspaceEditorQaItem Localize(QaFinding finding, string? unitId = null, string? objectHandle = null)
    {
        // A null code becomes empty, so it reaches the generic label and the message fallback in
        // the switches below.
        var code = finding.Code ?? string.Empty;
        var severity = finding.Severity ?? string.Empty;
        return new WorkspaceEditorQaItem(
            severity.ToLowerInvariant(),
            GetSeverityLabel(severity),
            GetCodeLabel(code),
            GetMessage(code, finding.Message))
        {
            UnitId = unitId ?? string.Empty,
            ObjectHandle = objectHandle ?? string.Empty,
        };
    }

    private static string GetSeverityLabel(string severity)
    {
        if (string.Equals(severity, "blocker", StringComparison.OrdinalIgnoreCase))
        {
            return "阻断";
        }

        if (string.Equals(severity, "high", StringComparison.OrdinalIgnoreCase))
        {
            return "高";
        }

        if (string.Equals(severity, "medium", StringComparison.OrdinalIgnoreCase))
        {
            return "中";
        }

        if (string.Equals(severity, "low", StringComparison.OrdinalIgnoreCase))
        {
            return "低";
        }

        // Any other severity, including empty or unrecognized values, gets the hint label.
        return "提示";
    }

    private static string GetCodeLabel(string code)
    {
        // Known codes map to fixed labels. Any code starting with "translator." (e.g.
        // "translator.timeout") shares one service-error label, and everything else gets the
        // generic label.
        return code.ToLowerInvariant() switch
        {
            "translation.empty" => "译文为空",
            "placeholder.empty_token" => "占位符内容为空",
            "placeholder.missing" => "占位符缺失",
            "placeholder.duplicate" => "占位符重复",
            "placeholder.order" => "占位符顺序错误",
            "layout.overflow_risk" => "文字可能溢出",
            "glossary.conflict" => "术语存在多个候选",
            "terminology.do_not_translate_missing" => "禁译词缺失",
            "terminology.target_missing" => "术语译文不一致",
            _ when code.StartsWith("translator.", StringComparison.OrdinalIgnoreCase) => "翻译服务异常",
            _ => "质量提示",
        };
    }

    private static string GetMessage(string code, string originalMessage)
    {
        // Unknown codes keep the original message only if it contains Chinese characters. An
        // English text such as "Length exceeds box", or a null or blank message, is replaced by a
        // generic Chinese message.
        return code.ToLowerInvariant() switch
        {
            "translation.empty" => "当前译文为空。填写译文后即可尝试写回。",
            "placeholder.empty_token" => "源文中的 CAD 占位符缺少可识别内容，请检查原始文字格式。",
            "placeholder.missing" => "译文缺少源文中的 CAD 占位符，写回时可能丢失字段或格式。",
            "placeholder.duplicate" => "同一个 CAD 占位符在译文中出现了多次。",
            "placeholder.order" => "译文中的 CAD 占位符顺序与源文不一致。",
            "layout.overflow_risk" => "译文相对原文较长，写回后可能超出原有 CAD 文字范围。",
            "glossary.conflict" => "当前原文命中的术语存在多个译文候选，请在术语助手中选择。",
            "terminology.do_not_translate_missing" => "译文中缺少术语表要求保留不翻译的原词。",
            "terminology.target_missing" => "译文没有采用术语表中要求的目标术语。",
            _ when code.StartsWith("translator.", StringComparison.OrdinalIgnoreCase) => "翻译服务未能生成有效结果，请检查网络、引擎配置或稍后重试。",
            _ when !ContainsChinese(originalMessage) => "检测到一项质量问题，请检查当前原文、译文和 CAD 格式。",
            _ => originalMessage,
        };
    }

    private static bool ContainsChinese(string value)
    {
        // Scans the CJK Unified Ideographs block U+4E00–U+9FFF. Null or blank values return false
        // before any character is checked.
        return !string.IsNullOrWhiteSpace(value) && value.Any(character => character is >= '\u4e00' and <= '\u9fff');
    }
}
