/*
 * Holds one process-wide translation workflow mode in a static field that defaults to
 * AgentFramework; callers can set it directly, or call ApplyEnvironmentOverride so an environment
 * variable replaces it.
 */
using System;

namespace Pelrenor.Core.Translation;

/// <summary>
/// 翻译工作流功能开关
/// </summary>
public static class TranslationWorkflowFeatureSwitch
{
    private static TranslationWorkflowExecutionMode _mode =
        TranslationWorkflowExecutionMode.AgentFramework;

    /// <summary>
    /// 当前执行模式
    /// </summary>
    public static TranslationWorkflowExecutionMode Mode
    {
        get => _mode;
        set => _mode = value;
    }

    /// <summary>
    /// 从环境变量覆盖执行模式（支持 "legacy" 或 "agent"）
    /// </summary>
    public static void ApplyEnvironmentOverride()
    {
        string? env = Environment.GetEnvironmentVariable("TW_TRANSLATION_WORKFLOW");

        // Matching ignores case, and an unset or unrecognized value changes nothing, so any mode
        // assigned earlier stays in effect.
        if (string.Equals(env, "legacy", StringComparison.OrdinalIgnoreCase))
        {
            Mode = TranslationWorkflowExecutionMode.Legacy;
        }
        else if (string.Equals(env, "agent", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(env, "agent_framework", StringComparison.OrdinalIgnoreCase))
        {
            Mode = TranslationWorkflowExecutionMode.AgentFramework;
        }
    }
}
