using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;

namespace Pelrenor.Core.Translation;

/// <summary>
/// 工作流 agent 入口输入契约。
/// </summary>
/// <param name="Session">当前翻译 Session。</param>
/// <param name="KnowledgeBase">当前工作流使用的知识库。</param>
/// <param name="SourceLanguage">源语言。</param>
/// <param name="TargetLanguage">目标语言。</param>
/// <param name="Domain">业务域。</param>
/// <param name="MaxRepairRounds">最大修复轮次。</param>
public sealed record TranslationWorkflowProcessInput(
    TranslationSession Session,
    TranslationWorkflowKnowledgePayload KnowledgeBase,
    string SourceLanguage,
    string TargetLanguage,
    string Domain,
    int MaxRepairRounds = 2)
{
    /// <summary>
    /// 当前工作流输入协议版本。
    /// </summary>
    public int ProtocolVersion { get; init; } = TranslationWorkflowLocalProtocol.CurrentVersion;

    /// <summary>
    /// 请求 ID。
    /// </summary>
    public string RequestId { get; init; } = string.Empty;
}
