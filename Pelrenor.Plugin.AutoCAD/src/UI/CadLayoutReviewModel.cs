using System.ComponentModel;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD.UI;

/// <summary>
/// The review grid's model: one row per unit the host marked preview_ready with a recommended
/// layout candidate backed by its native probe. Every other decision only counts as blocked. The
/// user includes or excludes rows; included rows become user adoptions of the recommended
/// candidate under the formal delivery policy.
/// </summary>
internal sealed class CadLayoutReviewModel
{
    private readonly EvaluateCadLayoutRequestDto _evaluation;
    private bool _notifying = true;

    public CadLayoutReviewModel(
        BuildCadLayoutCandidatesResultDto candidates,
        EvaluateCadLayoutRequestDto evaluation,
        EvaluateCadLayoutResultDto decision,
        WorkspaceProjection projection)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(projection);
        _evaluation = evaluation ?? throw new ArgumentNullException(nameof(evaluation));
        var sets = candidates.Items.ToDictionary(item => item.UnitId, StringComparer.Ordinal);
        var decisions = decision.Items.ToDictionary(item => item.UnitId, StringComparer.Ordinal);
        var units = projection.Units.ToDictionary(unit => unit.UnitId, StringComparer.Ordinal);
        var items = new List<CadLayoutReviewItem>();
        // Rows follow the evaluation request order, which is the order of the workspace selection;
        // adoptions later keep the same order.
        foreach (var probeSet in evaluation.Items)
        {
            if (!decisions.TryGetValue(probeSet.UnitId, out var unitDecision)
                || !string.Equals(unitDecision.Status, "preview_ready", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(unitDecision.RecommendedCandidateId)
                || !sets.TryGetValue(probeSet.UnitId, out var set))
                continue;
            var candidate = set.Candidates.SingleOrDefault(item =>
                string.Equals(item.CandidateId, unitDecision.RecommendedCandidateId, StringComparison.Ordinal));
            var probe = candidate is null ? null : probeSet.Probes.SingleOrDefault(item =>
                string.Equals(item.CandidateHash, candidate.CandidateHash, StringComparison.Ordinal));
            // A recommendation without its measured probe is not offered; the host would refuse it.
            if (candidate is null || probe is null || !probe.MeasurementSucceeded)
                continue;
            units.TryGetValue(probeSet.UnitId, out var unit);
            items.Add(new CadLayoutReviewItem(this, set, candidate, probe, unitDecision.TranslationCandidateId, unit?.SourceText ?? string.Empty));
        }

        Items = items;
        BlockedCount = decision.Items.Count - items.Count;
    }

    public IReadOnlyList<CadLayoutReviewItem> Items { get; }

    /// <summary>Decisions that cannot be adopted here: not ready, no recommendation or no probe.</summary>
    public int BlockedCount { get; }

    public int IncludedCount => Items.Count(item => item.IsIncluded);

    public event EventHandler? SelectionChanged;

    /// <summary>Includes every recommended row again, raising SelectionChanged once if any changed.</summary>
    public void IncludeAllRecommendations()
    {
        var changed = false;
        _notifying = false;
        try
        {
            foreach (var item in Items)
            {
                changed |= !item.IsIncluded;
                item.IsIncluded = true;
            }
        }
        finally
        {
            _notifying = true;
        }

        if (changed) SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<CadLayoutPreviewChoice> GetPreviewChoices() =>
        Items.Where(item => item.IsIncluded)
            .Select(item => new CadLayoutPreviewChoice(item.CandidateSet, item.Candidate))
            .ToArray();

    /// <summary>
    /// Included rows become user adoptions with their probe sets as layout evidence, in row order.
    /// </summary>
    public BuildCadWritebackPlanRequestDto CreatePlanRequest(string scopeId, string targetLanguage, string targetLayer)
    {
        var included = Items.Where(item => item.IsIncluded).ToArray();
        if (included.Length == 0) throw new InvalidOperationException("请至少保留一个版面候选。");
        var unitIds = included.Select(item => item.UnitId).ToHashSet(StringComparer.Ordinal);
        return new BuildCadWritebackPlanRequestDto
        {
            ScopeId = scopeId,
            CreatedFrom = "selection",
            LayoutEvidence = _evaluation.Items.Where(item => unitIds.Contains(item.UnitId)).ToList(),
            Adoptions = included.Select(item => new CadLayoutAdoptionDto
            {
                UnitId = item.UnitId,
                TranslationCandidateId = item.TranslationCandidateId,
                LayoutCandidateId = item.Candidate.CandidateId,
                Source = "user"
            }).ToList(),
            Mode = "clone_to_layer",
            TargetLanguage = targetLanguage,
            TargetLayer = targetLayer,
            DeliveryPolicy = "formal"
        };
    }

    internal void OnItemChanged()
    {
        if (_notifying) SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>One row of the review grid; only IsIncluded changes.</summary>
internal sealed class CadLayoutReviewItem : INotifyPropertyChanged
{
    private readonly CadLayoutReviewModel _owner;
    private bool _isIncluded = true;

    internal CadLayoutReviewItem(
        CadLayoutReviewModel owner,
        CadLayoutCandidateSetDto candidateSet,
        CadLayoutCandidateDto candidate,
        CadLayoutProbeResultDto probe,
        string translationCandidateId,
        string sourceText)
    {
        _owner = owner;
        CandidateSet = candidateSet;
        Candidate = candidate;
        TranslationCandidateId = translationCandidateId;
        SourceText = sourceText;
        RegionKind = probe.FitEvidence?.RegionKind ?? string.Empty;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsIncluded
    {
        get => _isIncluded;
        set
        {
            if (_isIncluded == value) return;
            _isIncluded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsIncluded)));
            _owner.OnItemChanged();
        }
    }

    public string UnitId => CandidateSet.UnitId;
    public string ObjectInfo => $"{CandidateSet.SourceObjectType} / {CandidateSet.SourceHandle}";
    public string SourceText { get; }
    public string TargetText => Candidate.TargetText;
    public string Strategy => Candidate.Strategy switch
    {
        "natural" => "原样",
        "adjust_width_factor" => "调整宽度因子",
        "reduce_text_height" => "减小字高",
        "expand_mtext_width" => "加宽多行文字",
        _ => Candidate.Strategy
    };
    public string TextSize => $"{Candidate.TextHeight:0.###} × {Candidate.WidthFactor:0.###}";
    public string RegionKind { get; }
    internal string TranslationCandidateId { get; }
    internal CadLayoutCandidateSetDto CandidateSet { get; }
    internal CadLayoutCandidateDto Candidate { get; }
}

/// <summary>An included layout candidate together with the source facts needed to draw it.</summary>
internal sealed record CadLayoutPreviewChoice(CadLayoutCandidateSetDto CandidateSet, CadLayoutCandidateDto Candidate);
