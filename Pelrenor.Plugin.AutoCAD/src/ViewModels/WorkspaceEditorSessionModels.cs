/*
 * Immutable records carry workspace editor session data to the view: glossary link rows, QA
 * findings, writeback counts, translation import results and glossary-add outcomes. Several
 * compute their display text from their own fields, so callers only construct them and bind to the
 * derived properties.
 */
using System.Reflection;
namespace Pelrenor.Plugin.AutoCAD.ViewModels;

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record WorkspaceEditorGlossaryLinkItem(
    string DisplayName,
    string FileName,
    string FilePath,
    int TermCount,
    bool IsAttachedToDrawing,
    bool IsInherited)
{
    /// <summary>
    /// Attachment wins: a glossary that is both attached and inherited shows the attached status.
    /// </summary>
    public string StatusText => IsAttachedToDrawing
        ? "已关联到当前图纸"
        : IsInherited
            ? "由项目或全局设置自动加载"
            : "术语库中可用";

    /// <summary>
    /// Controls that render items through ToString show the display name.
    /// </summary>
    public override string ToString() => DisplayName;
}

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record WorkspaceEditorQaItem(
    string SeverityKey,
    string SeverityLabel,
    string CodeLabel,
    string Message)
{
    public string UnitId { get; init; } = string.Empty;

    public string ObjectHandle { get; init; } = string.Empty;

    /// <summary>
    /// Whitespace-only handles count as missing, so such items cannot be located and EntityLabel
    /// shows the unlocatable text.
    /// </summary>
    public bool CanLocate => !string.IsNullOrWhiteSpace(ObjectHandle);

    public string EntityLabel => CanLocate
        ? $"CAD 实例 {ObjectHandle}"
        : "CAD 实例不可定位";
}

public sealed record WorkspaceEditorWritebackDiagnostics(
    int ScopeCount,
    int EmptyTargetCount,
    int SyntheticMockCount,
    int WritableCount)
{
    public string Summary => $"当前范围 {ScopeCount} 条：可写回 {WritableCount} 条，空译文 {EmptyTargetCount} 条，历史 Mock {SyntheticMockCount} 条";
}

public sealed record WorkspaceEditorTwImportResult(
    int ImportedUnitCount,
    int MatchingSourceCount,
    int SkippedExistingCount,
    int UnmatchedSourceCount,
    int ConflictingSourceCount)
{
    public string Summary
    {
        get
        {
            // Optional clauses are appended only for nonzero counts; e.g. counts (5, 3, 0, 2, 0)
            // give the base sentence plus the unmatched clause only.
            var summary = $"已按原文匹配 {MatchingSourceCount} 组，加载 {ImportedUnitCount} 个 CAD 实例译文";
            if (SkippedExistingCount > 0)
            {
                summary += $"，保留 {SkippedExistingCount} 个已有译文";
            }

            if (UnmatchedSourceCount > 0)
            {
                summary += $"，{UnmatchedSourceCount} 组源文未匹配";
            }

            if (ConflictingSourceCount > 0)
            {
                summary += $"；{ConflictingSourceCount} 组存在多个候选，已采用出现次数最多的译文";
            }

            return summary;
        }
    }
}

public sealed record WorkspaceEditorGlossaryAddResult(
    WorkspaceEditorGlossaryAddStatus Status,
    string Message,
    string SourceText = "",
    string TargetText = "");
