namespace Pelrenor.Core.Translation;

/// <summary>
/// 翻译工作流执行模式
/// </summary>
public enum TranslationWorkflowExecutionMode
{
    /// <summary>
    /// 运行传统分阶段工作流
    /// </summary>
    Legacy,

    /// <summary>
    /// 运行基于 AgentFramework 的工作流
    /// </summary>
    AgentFramework
}
