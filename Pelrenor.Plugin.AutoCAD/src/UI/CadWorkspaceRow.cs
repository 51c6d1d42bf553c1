/*
 * Flattens a WorkspaceUnitProjection into a display-ready row. It finds the current candidate by
 * ordinal id match and takes the target text, language and QA summary from that candidate. Every
 * candidate becomes an id-and-label option. SelectedCandidateId is the only writable property and
 * starts at the current candidate id.
 */
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD.UI;

internal sealed class CadWorkspaceRow
{
    public CadWorkspaceRow(WorkspaceUnitProjection unit)
    {
        UnitId = unit.UnitId;
        // A blank handle shows only the type. For example, type "Text" with handle "1A" gives
        // "Text / 1A".
        ObjectInfo = string.IsNullOrWhiteSpace(unit.ObjectHandle)
            ? unit.ObjectType
            : $"{unit.ObjectType} / {unit.ObjectHandle}";
        SourceText = unit.SourceText;
        SourceFingerprint = unit.SourceFingerprint;
        CurrentCandidateId = unit.CurrentCandidateId;
        // If no candidate id matches the current id, or the current id is null, current is null.
        // The target text and language are then empty, and so is the QA summary.
        WorkspaceCandidateProjection? current = unit.Candidates.FirstOrDefault(
            candidate => string.Equals(candidate.CandidateId, unit.CurrentCandidateId, StringComparison.Ordinal));
        CurrentTargetText = current?.TargetText ?? string.Empty;
        TargetLanguage = current?.TargetLanguage ?? string.Empty;
        ReviewDecision = unit.ReviewDecision;
        ProtectionPolicy = unit.ProtectionPolicy;
        CandidateOptions = unit.Candidates.Select(candidate => new WorkspaceCandidateOption(
            candidate.CandidateId,
            BuildCandidateText(candidate)))
            .ToArray();
        SelectedCandidateId = unit.CurrentCandidateId;
        // Duplicate finding codes are shown once, in first-seen order: codes A, B, A give "A, B".
        QaSummary = string.Join(", ", (current?.QaFindings ?? [])
            .Select(finding => finding.Code).Distinct(StringComparer.Ordinal));
    }

    public string UnitId { get; }
    public string ObjectInfo { get; }
    public string SourceText { get; }
    public string SourceFingerprint { get; }
    public string CurrentTargetText { get; }
    public string TargetLanguage { get; }
    public string? CurrentCandidateId { get; }
    public string ReviewDecision { get; }
    public string ProtectionPolicy { get; }
    public IReadOnlyList<WorkspaceCandidateOption> CandidateOptions { get; }
    public string QaSummary { get; }
    public string? SelectedCandidateId { get; set; }

    private static string BuildCandidateText(WorkspaceCandidateProjection candidate)
    {
        // Known source codes map to fixed labels. A blank source gets a generic label, and any
        // other code is shown as it is.
        string source = candidate.Source switch
        {
            "baidu" => "百度",
            "deepseek" => "DeepSeek",
            "manual" => "人工",
            "glossary_exact" => "术语整项命中",
            _ => string.IsNullOrWhiteSpace(candidate.Source) ? "候选" : candidate.Source,
        };
        if (candidate.QaFindings.Any(finding => finding.Code == "translation.request_reused"))
            source += " · 同次重复复用";
        // The confidence is shown with at most two decimals: 0.8765 gives "0.88" and 1 gives "1".
        // A null confidence adds nothing.
        string confidence = candidate.Confidence is { } value ? $" · {value:0.##}" : string.Empty;
        // For example, language "en", source "deepseek", confidence 0.9 and text "Door" give "en ·
        // DeepSeek · 0.9: Door".
        return $"{candidate.TargetLanguage} · {source}{confidence}: {candidate.TargetText}";
    }
}

internal sealed record WorkspaceCandidateOption(string CandidateId, string DisplayText);
