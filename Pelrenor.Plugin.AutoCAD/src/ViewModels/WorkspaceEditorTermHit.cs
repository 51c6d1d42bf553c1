/*
 * Builds the workspace editor's glossary-match model. Create turns the glossary entries found for
 * one source term into a deduplicated, priority-ordered candidate list. The hit tracks the
 * selected candidate and raises PropertyChanged so a bound view can follow it, while
 * ResolveInsertText yields the text to insert.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Pelrenor.Plugin.AutoCAD.ViewModels;

public sealed record WorkspaceEditorSourceRun(
    string Text,
    bool IsGlossaryTerm = false,
    string ToolTip = "");

public sealed record WorkspaceEditorTermCandidate(
    string TargetText,
    int Priority,
    bool DoNotTranslate,
    string Notes)
{
    /// <summary>
    /// Empty for a do-not-translate entry, whereas ResolveInsertText on the hit returns the source
    /// text in that case.
    /// </summary>
    public string InsertText { get; } = DoNotTranslate ? string.Empty : TargetText;

    public string DisplayText => DoNotTranslate ? "保留原文" : TargetText;

    public string DetailText => string.IsNullOrWhiteSpace(Notes)
        ? "优先级 " + Priority
        : "优先级 " + Priority + " · " + Notes;

    public override string ToString() => DisplayText;
}

public sealed class WorkspaceEditorTermHit : INotifyPropertyChanged
{
    private WorkspaceEditorTermCandidate _selectedCandidate;

    private WorkspaceEditorTermHit(string sourceText, IReadOnlyList<WorkspaceEditorTermCandidate> candidates, int highestPriority)
    {
        SourceText = sourceText;
        Candidates = candidates;
        HighestPriority = highestPriority;
        // Starts on the highest-ranked candidate, or null when Create kept none.
        _selectedCandidate = candidates.FirstOrDefault();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string SourceText { get; }

    public IReadOnlyList<WorkspaceEditorTermCandidate> Candidates { get; }

    public int HighestPriority { get; }

    public bool HasMultipleCandidates => Candidates.Count > 1;

    public WorkspaceEditorTermCandidate SelectedCandidate
    {
        get => _selectedCandidate;
        set
        {
            // Compares references, not record values, so assigning an equal but distinct candidate
            // still raises PropertyChanged.
            if (ReferenceEquals(_selectedCandidate, value))
            {
                return;
            }

            _selectedCandidate = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedCandidate)));
        }
    }

    /// <summary>
    /// With zero candidates this takes the count branch and reports 0 candidates.
    /// </summary>
    public string ToolTip => Candidates.Count == 1
        ? "术语：" + SourceText + " → " + GetInsertText(Candidates[0])
        : "术语：" + SourceText + " · " + Candidates.Count + " 个译文候选";

    public static WorkspaceEditorTermHit Create(
        string sourceText,
        IEnumerable<Pelrenor.Core.Knowledge.GlossaryEntry> entries)
    {
        var normalizedEntries = entries.ToArray();
        // Blank targets are dropped unless do-not-translate. All do-not-translate entries share
        // one group key and equal targets share another, and each group keeps its highest
        // priority. For example, A(1), A(3) and a do-not-translate entry at 3 give
        // do-not-translate(3) then A(3), because ties put do-not-translate first, then ordinal
        // target order.
        var candidates = normalizedEntries
            .Select(entry => new WorkspaceEditorTermCandidate(
                entry.TargetText ?? string.Empty,
                entry.Priority,
                entry.DoNotTranslate,
                entry.Notes ?? string.Empty))
            .Where(candidate => candidate.DoNotTranslate || !string.IsNullOrWhiteSpace(candidate.TargetText))
            .GroupBy(
                candidate => candidate.DoNotTranslate ? "do-not-translate" : "target:" + candidate.TargetText,
                StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(candidate => candidate.Priority)
                .ThenBy(candidate => candidate.TargetText, StringComparer.Ordinal)
                .First())
            .OrderByDescending(candidate => candidate.Priority)
            .ThenByDescending(candidate => candidate.DoNotTranslate)
            .ThenBy(candidate => candidate.TargetText, StringComparer.Ordinal)
            .ToArray();

        return new WorkspaceEditorTermHit(
            sourceText,
            candidates,
            normalizedEntries.Length == 0
                ? 0
                : normalizedEntries.Max(entry => entry.Priority));
    }

    public string ResolveInsertText(WorkspaceEditorTermCandidate candidate)
    {
        return candidate.DoNotTranslate
            ? SourceText
            : candidate.TargetText;
    }

    private string GetInsertText(WorkspaceEditorTermCandidate candidate)
    {
        // Display form used only by ToolTip, which appends a keep-original marker to the source
        // text.
        return candidate.DoNotTranslate
            ? SourceText + "（保留原文）"
            : candidate.TargetText;
    }
}
