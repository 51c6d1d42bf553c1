/*
 * Turns the text output of four Windows policy checks into diagnostic steps by case-insensitive
 * substring matching. BuildSteps makes one step per check (firewall profiles, outbound block
 * rules, Defender and services, recent block events). Each of these steps becomes Warning when its
 * output contains a known marker or a read-limitation phrase. A closing summary step then takes
 * its status and detail from BuildRecommendations, which scans the same outputs for most of the
 * same markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenor.Core.Diagnostics;

namespace Pelrenor.Diagnostics.Wpf;

/// <summary>
/// 解释 Windows 策略采集结果，输出面向被限制客户端的复核建议。
/// </summary>
public static class WindowsPolicyDiagnosticInterpreter
{
    /// <summary>
    /// 将 Windows 策略快照转换为统一诊断步骤。
    /// </summary>
    /// <param name="snapshot">Windows 策略采集快照。</param>
    /// <returns>Windows 诊断步骤集合。</returns>
    public static IReadOnlyList<TranslationDiagnosticStep> BuildSteps(WindowsPolicyDiagnosticSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The list order fixes the display order, and the summary step is always appended last,
        // giving five steps.
        List<TranslationDiagnosticStep> steps =
        [
            BuildFirewallStep(snapshot.FirewallProfiles),
            BuildOutboundRulesStep(snapshot.OutboundBlockRules),
            BuildDefenderStep(snapshot.DefenderAndServices),
            BuildEventsStep(snapshot.RelevantBlockEvents)
        ];

        // The summary passes only when no recommendation is produced; otherwise its detail lists
        // one recommendation per line, e.g. two matches give a two-line detail and Warning.
        IReadOnlyList<string> recommendations = BuildRecommendations(snapshot);
        steps.Add(new TranslationDiagnosticStep(
            "windows_policy_summary",
            "Windows 策略建议",
            recommendations.Count == 0 ? DiagnosticStatus.Passed : DiagnosticStatus.Warning,
            recommendations.Count == 0 ? "windows.policy.no_blocker" : "windows.policy.review_required",
            recommendations.Count == 0 ? "未发现明确的 Windows 策略阻断证据。" : "发现需要管理员或企业 IT 复核的 Windows 策略证据。",
            recommendations.Count == 0 ? string.Empty : string.Join(Environment.NewLine, recommendations)));

        return steps;
    }

    /// <summary>
    /// 根据策略采集结果生成中文建议。
    /// </summary>
    /// <param name="snapshot">Windows 策略采集快照。</param>
    /// <returns>中文建议集合。</returns>
    public static IReadOnlyList<string> BuildRecommendations(WindowsPolicyDiagnosticSnapshot snapshot)
    {
        // Each check below is independent and adds at most one sentence in this fixed order, so
        // the result holds between zero and six entries.
        List<string> recommendations = [];

        if (Contains(snapshot.FirewallProfiles.Output, "AllowLocalFirewallRules：False"))
        {
            recommendations.Add("有效域防火墙配置禁止合并本地规则；本机放行规则可能无效，需要 IT 在 GPO 中下发规则。");
        }

        if (Contains(snapshot.OutboundBlockRules.Output, "重点检查"))
        {
            recommendations.Add("发现可能覆盖同文、AutoCAD 或 TCP 443 的有效出站阻止规则，请由 IT 核对规则来源和适用范围。");
        }

        if (Contains(snapshot.DefenderAndServices.Output, "EnableNetworkProtection：1（阻止模式）"))
        {
            recommendations.Add("Defender Network Protection 处于阻止模式，请结合事件 1126 检查目标域名分类策略。");
        }

        // Events 5152 and 5157 share one recommendation while 1126 gets its own, so an events
        // output containing 5157 and 1126 yields two entries.
        if (ContainsAny(snapshot.RelevantBlockEvents.Output, "EventId=5152", "EventId=5157"))
        {
            recommendations.Add("最近 24 小时发现相关 WFP 阻断事件，请把应用路径、目标地址和时间交给 IT。");
        }

        if (Contains(snapshot.RelevantBlockEvents.Output, "EventId=1126"))
        {
            recommendations.Add("最近 24 小时发现 Defender 网络保护阻断事件 1126，请由 IT 核对域名放行策略。");
        }

        // Only the events output is tested for read limitations here, whereas each per-step
        // builder tests its own output.
        if (HasReadLimitation(snapshot.RelevantBlockEvents.Output))
        {
            recommendations.Add("部分安全日志无法读取，可使用工具内“管理员复测”对照；不要把管理员权限作为长期运行要求。");
        }

        return recommendations;
    }

    private static TranslationDiagnosticStep BuildFirewallStep(WindowsPolicyCommandResult result)
    {
        // Any one of the three conditions is enough; the markers must appear exactly as written,
        // including the full-width colon.
        bool warning = HasReadLimitation(result.Output) || Contains(result.Output, "AllowLocalFirewallRules：False") || Contains(result.Output, "DefaultOutboundAction：Block");
        return Step("windows_firewall", "Windows 防火墙配置", result, warning, warning ? "windows.firewall.review_required" : "windows.firewall.ok", warning ? "防火墙配置需要进一步复核。" : "已读取有效防火墙配置，未发现明确阻断配置。");
    }

    private static TranslationDiagnosticStep BuildOutboundRulesStep(WindowsPolicyCommandResult result)
    {
        bool warning = HasReadLimitation(result.Output) || Contains(result.Output, "重点检查");
        return Step("windows_outbound_rules", "有效出站阻止规则", result, warning, warning ? "windows.outbound_rule.review_required" : "windows.outbound_rule.ok", warning ? "发现相关规则或读取受限，需要复核。" : "未发现明确覆盖翻译服务的有效出站阻止规则。");
    }

    private static TranslationDiagnosticStep BuildDefenderStep(WindowsPolicyCommandResult result)
    {
        bool warning = HasReadLimitation(result.Output) || Contains(result.Output, "EnableNetworkProtection：1（阻止模式）");
        return Step("windows_defender", "Defender 与安全服务", result, warning, warning ? "windows.defender.review_required" : "windows.defender.ok", warning ? "Defender 网络保护状态或读取权限需要复核。" : "已读取 Defender 与相关服务状态。");
    }

    private static TranslationDiagnosticStep BuildEventsStep(WindowsPolicyCommandResult result)
    {
        bool warning = HasReadLimitation(result.Output) || ContainsAny(result.Output, "EventId=5152", "EventId=5157", "EventId=1126");
        return Step("windows_block_events", "最近的网络阻断事件", result, warning, warning ? "windows.events.review_required" : "windows.events.none_found", warning ? "发现相关阻断事件或日志读取受限。" : "最近 24 小时未发现匹配的 Windows 阻断事件。");
    }

    /// <summary>
    /// Maps the warning flag to Warning or Passed and passes the command's raw output and duration
    /// through unchanged as the step's detail.
    /// </summary>
    private static TranslationDiagnosticStep Step(
        string stage,
        string name,
        WindowsPolicyCommandResult result,
        bool warning,
        string code,
        string summary)
    {
        return new TranslationDiagnosticStep(
            stage,
            name,
            warning ? DiagnosticStatus.Warning : DiagnosticStatus.Passed,
            code,
            summary,
            result.Output,
            result.DurationMilliseconds);
    }

    /// <summary>
    /// A match on any of these phrases forces Warning in every per-step builder, even when no
    /// blocking marker is present.
    /// </summary>
    private static bool HasReadLimitation(string value)
    {
        return ContainsAny(
            value,
            "读取失败",
            "读取有效",
            "无法启动",
            "策略检查失败",
            "策略检查异常",
            "已停止",
            "管理员权限");
    }

    private static bool Contains(string value, string expected)
    {
        // The ordinal case-insensitive comparison ignores letter case only, so the Chinese markers
        // must match character for character.
        return value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool ContainsAny(string value, params string[] expected)
    {
        // Returns false when no candidates are passed.
        return expected.Any(item => Contains(value, item));
    }
}
