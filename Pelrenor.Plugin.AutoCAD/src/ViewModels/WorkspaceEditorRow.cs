/*
 * Holds one grouped translation row for a WPF editor: the constructor takes a non-empty list of
 * translation units, and the first unit supplies every single-instance display property while the
 * group-wide properties aggregate over all units. Edits go through Target, with BeginEdit,
 * CancelEdit and CompleteEdit managing a snapshot that decides both HasUncommittedEdit and which
 * target text the QA filter judges. SetGlossaryTerms splits the source into highlighted and plain
 * runs for display. To persist, CreateEditedUnits builds updated unit copies without changing the
 * row, and ApplyCommittedUnits then swaps in the saved units and re-raises change notifications
 * for the unit-derived properties.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;

namespace Pelrenor.Plugin.AutoCAD.ViewModels;

/// <summary>
/// One editable workspace row. A group preserves every concrete CAD instance sharing the
/// exact same source text and target language; saving one edit writes the same result to all
/// instances. Target values are bound only to this in-memory row and are re-derived from
/// validated session units immediately before persistence.
/// </summary>
public sealed class WorkspaceEditorRow : INotifyPropertyChanged
{
    /// <summary>
    /// Raised one by one by ApplyCommittedUnits after the whole unit list is replaced; a new
    /// property derived from _groupUnits that is missing here would keep showing its old value in
    /// bindings after a save.
    /// </summary>
    private static readonly string[] RefreshedPropertyNames =
    [
        nameof(RepresentativeUnit),
        nameof(GroupUnits),
        nameof(SourceText),
        nameof(SourceVariantCount),
        nameof(HasSourceVariants),
        nameof(SourceVariantSummary),
        nameof(SourceRuns),
        nameof(TermHits),
        nameof(HasTermHits),
        nameof(TermHitSummary),
        nameof(Target),
        nameof(TargetVariantCount),
        nameof(HasMixedTargets),
        nameof(TargetDisplay),
        nameof(TargetEditHint),
        nameof(IsTargetEmpty),
        nameof(HasUncommittedEdit),
        nameof(TotalInstanceCount),
        nameof(ScopeInstanceCount),
        nameof(HasDuplicates),
        nameof(InstanceSummary),
        nameof(UnitIds),
        nameof(ObjectHandles),
        nameof(HasMixedStatuses),
        nameof(StatusKey),
        nameof(StatusLabel),
        nameof(QaCount),
        nameof(HasQaFindings),
        nameof(HighestQaSeverity),
        nameof(QaFindings),
        nameof(ObjectType),
        nameof(Handle),
        nameof(LayerName),
        nameof(Space),
        nameof(Coordinates),
        nameof(Font),
        nameof(TextHeight),
        nameof(TranslationSourceLabel)
    ];

    /// <summary>
    /// Never empty: both the constructor and ApplyCommittedUnits reject an empty list, so
    /// RepresentativeUnit's index 0 always exists.
    /// </summary>
    private List<TranslationUnit> _groupUnits;
    /// <summary>
    /// In-memory target bound to the editor; it is not written into any unit until
    /// CreateEditedUnits is called.
    /// </summary>
    private string _targetText;
    /// <summary>
    /// Target value at the last BeginEdit, CompleteEdit or unit load; CancelEdit restores it and
    /// the QA filter compares against it.
    /// </summary>
    private string _editSnapshot;
    private bool _isEditing;
    private bool _isActive;
    private bool _isSelected;
    /// <summary>
    /// Cursor for TryGetNextObjectHandle; it is reset to 0 whenever the unit list is replaced.
    /// </summary>
    private int _nextLocateIndex;
    /// <summary>
    /// Starts with every group unit ID, so ScopeInstanceCount equals TotalInstanceCount until
    /// SetScope narrows it.
    /// </summary>
    private HashSet<string> _scopeUnitIds = new(StringComparer.Ordinal);
    private IReadOnlyList<WorkspaceEditorSourceRun> _sourceRuns = [];
    private IReadOnlyList<WorkspaceEditorTermHit> _termHits = [];

    public WorkspaceEditorRow(string groupKey, IReadOnlyList<TranslationUnit> units)
    {
        // Rejecting null or empty here keeps the non-empty invariant that RepresentativeUnit
        // relies on.
        if (units is null || units.Count == 0)
            throw new ArgumentException("A workspace editor row requires at least one unit.", nameof(units));
        GroupKey = groupKey ?? string.Empty;
        _groupUnits = units.ToList();
        // Takes the first non-blank target in unit order; for targets "", "  " and "Door" the row
        // shows "Door".
        _targetText = ResolveDisplayTarget(_groupUnits);
        // Snapshot equals the target, so a fresh row reports no uncommitted edit.
        _editSnapshot = _targetText;
        _scopeUnitIds = new(_groupUnits.Select(unit => unit.UnitId), StringComparer.Ordinal);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string GroupKey { get; }
    public int DisplayIndex { get; set; }
    public TranslationUnit RepresentativeUnit => _groupUnits[0];
    public IReadOnlyList<TranslationUnit> GroupUnits => _groupUnits;
    public string SourceText => RepresentativeUnit.SourceText;
    /// <summary>
    /// Null sources count as the empty string, and the comparison is ordinal, so casing differences
    /// count as separate variants.
    /// </summary>
    public int SourceVariantCount => _groupUnits.Select(unit => unit.SourceText ?? string.Empty).Distinct(StringComparer.Ordinal).Count();
    public bool HasSourceVariants => SourceVariantCount > 1;
    public string SourceVariantSummary => HasSourceVariants ? $"原文存在 {SourceVariantCount} 种形式" : string.Empty;
    public IReadOnlyList<WorkspaceEditorSourceRun> SourceRuns => _sourceRuns;
    public IReadOnlyList<WorkspaceEditorTermHit> TermHits => _termHits;
    public bool HasTermHits => _termHits.Count > 0;
    public string TermHitSummary => _termHits.Count > 0
        ? $"命中 {_termHits.Count} 个术语；紫色文本可在术语助手中选择并插入"
        : "当前原文未命中已加载术语表";

    /// <summary>
    /// Null is stored as the empty string, and an ordinally equal value returns without raising
    /// notifications. The QA properties are re-raised because IsQaApplicable reads _targetText
    /// while an edit is under way.
    /// </summary>
    public string Target
    {
        get => _targetText;
        set
        {
            var newValue = value ?? string.Empty;
            if (string.Equals(_targetText, newValue, StringComparison.Ordinal)) return;
            _targetText = newValue;
            OnPropertyChanged(nameof(Target));
            OnPropertyChanged(nameof(TargetDisplay));
            OnPropertyChanged(nameof(IsTargetEmpty));
            OnPropertyChanged(nameof(HasUncommittedEdit));
            NotifyTargetDependentQaChanged();
        }
    }

    /// <summary>
    /// Counts the stored unit targets, not the in-memory Target, so typing does not change this
    /// value.
    /// </summary>
    public int TargetVariantCount =>
        _groupUnits.Select(unit => unit.TargetText ?? string.Empty).Distinct(StringComparer.Ordinal).Count();
    public bool HasMixedTargets => TargetVariantCount > 1;
    public string TargetDisplay => string.IsNullOrWhiteSpace(Target) ? "等待翻译" : Target;
    public string TargetEditHint => TotalInstanceCount <= 1
        ? string.Empty
        : $"分组编辑：修改后覆盖组内全部 {TotalInstanceCount} 个 CAD 实例。";
    public bool IsTargetEmpty => string.IsNullOrWhiteSpace(Target);

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            _isActive = value;
            OnPropertyChanged(nameof(IsActive));
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// True only between BeginEdit and CompleteEdit or CancelEdit, and only when the text differs
    /// ordinally from the snapshot; setting Target outside an edit leaves it false.
    /// </summary>
    public bool HasUncommittedEdit =>
        _isEditing && !string.Equals(_targetText, _editSnapshot, StringComparison.Ordinal);
    public int TotalInstanceCount => _groupUnits.Count;
    /// <summary>
    /// Unit IDs in the scope set that belong to no group unit are ignored, so this never exceeds
    /// TotalInstanceCount.
    /// </summary>
    public int ScopeInstanceCount => _groupUnits.Count(unit => _scopeUnitIds.Contains(unit.UnitId));
    public bool HasDuplicates => TotalInstanceCount > 1;
    public string InstanceSummary => ScopeInstanceCount == TotalInstanceCount
        ? $"{TotalInstanceCount} 个 CAD 实例"
        : $"当前 {ScopeInstanceCount} / 全组 {TotalInstanceCount} 个 CAD 实例";
    /// <summary>
    /// Builds a new array on every read.
    /// </summary>
    public IReadOnlyList<string> UnitIds => _groupUnits.Select(unit => unit.UnitId).ToArray();
    /// <summary>
    /// Blank handles are dropped and duplicates are removed case-insensitively, keeping the first
    /// occurrence in unit order.
    /// </summary>
    public IReadOnlyList<string> ObjectHandles => _groupUnits
        .Select(unit => unit.SourceEntity.ObjectHandle)
        .Where(handle => !string.IsNullOrWhiteSpace(handle))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Returns the next CAD handle in round-robin order for duplicate locate actions. A group can
    /// span many layouts and selecting all of them simultaneously can hit AutoCAD's selection-set
    /// limit, so the command centers on one instance at a time while SelectedRowChanged can still
    /// select the full group set explicitly.
    /// </summary>
    public bool TryGetNextObjectHandle(out string objectHandle, out int position, out int total)
    {
        // Handles are recomputed on each call. With three handles, calls return positions 1, 2, 3,
        // then 1 again as the cursor wraps through modulo.
        var handles = ObjectHandles;
        total = handles.Count;
        if (total == 0)
        {
            objectHandle = string.Empty;
            position = 0;
            // Resetting here means the next non-empty list starts from its first handle.
            _nextLocateIndex = 0;
            return false;
        }
        // The handle list can shrink after ApplyCommittedUnits or a change in the units' handles,
        // so a stale cursor is clamped back to the first handle.
        if (_nextLocateIndex < 0 || _nextLocateIndex >= total) _nextLocateIndex = 0;
        position = _nextLocateIndex + 1;
        objectHandle = handles[_nextLocateIndex];
        _nextLocateIndex = (_nextLocateIndex + 1) % total;
        return true;
    }

    /// <summary>
    /// Skip(1).Any() is true once at least two distinct statuses exist, without counting them all.
    /// </summary>
    public bool HasMixedStatuses =>
        _groupUnits.Select(unit => unit.Status).Distinct().Skip(1).Any();
    /// <summary>
    /// Status shown is the first unit's even when HasMixedStatuses is true.
    /// </summary>
    public string StatusKey => RepresentativeUnit.Status.ToString();
    public string StatusLabel => GetStatusLabel(RepresentativeUnit.Status);

    public int QaCount => GetApplicableQaFindings().Count;
    public bool HasQaFindings => QaCount > 0;
    /// <summary>
    /// A finding replaces the current result only on a strictly higher rank, so ties keep the
    /// earlier finding. Blank severities rank 0 and are never picked: for "medium", "High" and
    /// "high" the result is "high", taken from the second finding.
    /// </summary>
    public string HighestQaSeverity
    {
        get
        {
            var result = string.Empty;
            var rank = 0;
            foreach (var pair in GetApplicableQaFindings())
            {
                var finding = pair.Value;
                var currentRank = GetSeverityRank(finding.Severity);
                if (currentRank <= rank) continue;
                rank = currentRank;
                result = (finding.Severity ?? string.Empty).ToLowerInvariant();
            }
            return result;
        }
    }

    /// <summary>
    /// Each entry is localized with the owning unit's ID and handle, and the array is rebuilt on
    /// every read.
    /// </summary>
    public IReadOnlyList<WorkspaceEditorQaItem> QaFindings =>
        GetApplicableQaFindings().Select(pair => WorkspaceEditorQaLocalizer.Localize(
            pair.Value,
            pair.Key.UnitId,
            pair.Key.SourceEntity.ObjectHandle)).ToArray();

    public string ObjectType => RepresentativeUnit.SourceEntity.ObjectType;
    public string Handle => RepresentativeUnit.SourceEntity.ObjectHandle;
    public string LayerName => RepresentativeUnit.SourceEntity.Layer.Name;
    public string Space => RepresentativeUnit.SourceEntity.Space;
    /// <summary>
    /// Invariant culture with two decimals, so the anchor (1.5, -2, 0) displays as "1.50, -2.00,
    /// 0.00" whatever the UI culture.
    /// </summary>
    public string Coordinates => string.Format(
        CultureInfo.InvariantCulture,
        "{0:F2}, {1:F2}, {2:F2}",
        RepresentativeUnit.SourceEntity.Anchor.X,
        RepresentativeUnit.SourceEntity.Anchor.Y,
        RepresentativeUnit.SourceEntity.Anchor.Z);
    public string Font => RepresentativeUnit.SourceEntity.Style.Font;
    public string TextHeight => RepresentativeUnit.SourceEntity.Style.Height.ToString("F2", CultureInfo.InvariantCulture);
    public string TranslationSourceLabel => GetSourceLabel(RepresentativeUnit.TranslationSource);

    /// <summary>
    /// Marks the unit IDs in the current scoped snapshot. Duplicate groups remain visible even
    /// when only a subset of instances fit the display budget, so this metadata is explicit.
    /// </summary>
    public void SetScope(IEnumerable<string> unitIds)
    {
        // A null argument clears the scope, which makes ScopeInstanceCount zero.
        _scopeUnitIds = new(unitIds ?? [], StringComparer.Ordinal);
        OnPropertyChanged(nameof(ScopeInstanceCount));
        OnPropertyChanged(nameof(InstanceSummary));
    }

    /// <summary>
    /// Pairs each finding with the unit that owns it; a null findings list counts as empty.
    /// </summary>
    private IReadOnlyList<KeyValuePair<TranslationUnit, QaFinding>> GetApplicableQaFindings() =>
        _groupUnits.SelectMany(unit => (unit.QaFindings ?? [])
            .Where(finding => IsQaApplicable(unit, finding))
            .Select(finding => new KeyValuePair<TranslationUnit, QaFinding>(unit, finding))).ToArray();

    /// <summary>
    /// Keeps in-memory validation aligned with actions that the saver will accept for the
    /// current row. The completeness finding whose exact absence can be repaired by saving is
    /// intentionally hidden until then, while every other QA finding stays in its source space.
    /// </summary>
    private bool IsQaApplicable(TranslationUnit unit, QaFinding finding)
    {
        // The edited text is judged only during an edit that differs from the snapshot; otherwise
        // each unit is judged by its own stored target, so units in a group can disagree.
        var targetEmpty = _isEditing && !string.Equals(_targetText, _editSnapshot, StringComparison.Ordinal)
            ? string.IsNullOrWhiteSpace(_targetText)
            : string.IsNullOrWhiteSpace(unit.TargetText);
        // Codes are compared lowercased, so matching ignores case.
        var code = (finding.Code ?? string.Empty).ToLowerInvariant();
        // The empty-translation finding shows only while the judged target is empty, so typing any
        // text hides it before saving.
        if (code == "translation.empty") return targetEmpty;
        // Once a target exists, every remaining finding applies.
        if (!targetEmpty) return true;

        // These checks compare against target text and do not apply while the target is empty.
        return code != "layout.overflow_risk" &&
               code != "placeholder.missing" &&
               code != "placeholder.duplicate" &&
               code != "placeholder.order" &&
               code != "terminology.do_not_translate_missing" &&
               code != "terminology.target_missing";
    }
    /// <summary>
    /// True when at least one unit in the group has the status, even if the representative unit
    /// does not.
    /// </summary>
    public bool ContainsStatus(TranslationUnitStatus status) =>
        _groupUnits.Any(unit => unit.Status == status);

    /// <summary>
    /// Populates source highlights and term recommendations for the current session language
    /// pair/domain. The match mode stays inside WorkspaceEditorSourceRun; the XAML renders
    /// device-independent WPF Runs instead of making the core model knowledge about UI types.
    /// </summary>
    public void SetGlossaryTerms(
        Glossary glossary,
        string sourceLanguage,
        string targetLanguage,
        string domain)
    {
        // Glossary matches are grouped by their exact source text, and a hit is kept only when it
        // has at least one candidate.
        ArgumentNullException.ThrowIfNull(glossary);
        var source = SourceText ?? string.Empty;
        var hits = glossary.FindTerms(source, sourceLanguage, targetLanguage, domain)
            .Where(entry => !string.IsNullOrEmpty(entry.SourceText))
            .GroupBy(entry => entry.SourceText, StringComparer.Ordinal)
            .Select(group => WorkspaceEditorTermHit.Create(group.Key, group))
            .Where(hit => hit.Candidates.Count > 0)
            .ToArray();
        var occurrences = new List<TermOccurrence>();
        foreach (var hit in hits)
        {
            // Finds non-overlapping occurrences of each term on its own: "aa" in "aaaa" is
            // recorded at 0 and 2. Math.Max keeps the loop advancing if a hit's text is empty.
            var searchFrom = 0;
            while (searchFrom < source.Length)
            {
                var found = source.IndexOf(hit.SourceText, searchFrom, StringComparison.Ordinal);
                if (found < 0) break;
                occurrences.Add(new TermOccurrence(found, hit));
                searchFrom = found + Math.Max(1, hit.SourceText.Length);
            }
        }

        // Greedy choice over all terms: earlier start wins, then the longer term, then higher
        // priority, then ordinal text. For "steel beam" with terms "steel", "steel beam" and
        // "beam", only "steel beam" at 0 is kept, and "beam" at 6 falls before nextFreeIndex 10.
        var selected = new List<TermOccurrence>();
        var nextFreeIndex = 0;
        foreach (var item in occurrences
                     .OrderBy(item => item.Start)
                     .ThenByDescending(item => item.Hit.SourceText.Length)
                     .ThenByDescending(item => item.Hit.HighestPriority)
                     .ThenBy(item => item.Hit.SourceText, StringComparer.Ordinal))
        {
            if (item.Start < nextFreeIndex) continue;
            selected.Add(item);
            nextFreeIndex = item.Start + item.Hit.SourceText.Length;
        }

        // Plain runs fill the gaps before, between and after highlights; with no highlights the
        // whole source becomes one plain run, and an empty source still yields one empty run.
        var runs = new List<WorkspaceEditorSourceRun>();
        var cursor = 0;
        foreach (var item in selected)
        {
            if (item.Start > cursor)
                runs.Add(new(source[cursor..item.Start], false));
            runs.Add(new(item.Hit.SourceText, true, item.Hit.ToolTip));
            cursor = item.Start + item.Hit.SourceText.Length;
        }
        if (cursor < source.Length) runs.Add(new(source[cursor..], false));
        if (runs.Count == 0) runs.Add(new(source, false));

        _sourceRuns = runs;
        // Orders the term panel by first occurrence in the source; a hit whose text is not found
        // ordinally gets -1 and sorts first.
        _termHits = hits
            .OrderBy(hit => source.IndexOf(hit.SourceText, StringComparison.Ordinal))
            .ThenByDescending(hit => hit.SourceText.Length)
            .ThenByDescending(hit => hit.HighestPriority)
            .ThenBy(hit => hit.SourceText, StringComparer.Ordinal)
            .ToArray();
        OnPropertyChanged(nameof(SourceRuns));
        OnPropertyChanged(nameof(TermHits));
        OnPropertyChanged(nameof(HasTermHits));
        OnPropertyChanged(nameof(TermHitSummary));
    }

    /// <summary>
    /// Calling this again mid-edit moves the snapshot, so a later CancelEdit only returns to the
    /// newer value.
    /// </summary>
    public void BeginEdit()
    {
        _editSnapshot = _targetText;
        _isEditing = true;
        OnPropertyChanged(nameof(HasUncommittedEdit));
    }

    /// <summary>
    /// Does nothing outside an edit; otherwise restores the snapshot and re-raises the same
    /// properties as the Target setter.
    /// </summary>
    public void CancelEdit()
    {
        if (!_isEditing) return;
        _targetText = _editSnapshot;
        _isEditing = false;
        OnPropertyChanged(nameof(Target));
        OnPropertyChanged(nameof(TargetDisplay));
        OnPropertyChanged(nameof(IsTargetEmpty));
        OnPropertyChanged(nameof(HasUncommittedEdit));
        NotifyTargetDependentQaChanged();
    }

    /// <summary>
    /// Accepts the current text as the new baseline; the units stay untouched until
    /// CreateEditedUnits and ApplyCommittedUnits run.
    /// </summary>
    public void CompleteEdit()
    {
        _editSnapshot = _targetText;
        _isEditing = false;
        OnPropertyChanged(nameof(HasUncommittedEdit));
    }

    /// <summary>
    /// Returns `with` copies and leaves the row unchanged. A blank or whitespace-only target resets
    /// every unit to Pending with cleared source metadata; any other target makes each unit a
    /// manual Draft, passed through TranslationResultSafety.MarkTargetCurrent.
    /// </summary>
    public IReadOnlyList<TranslationUnit> CreateEditedUnits()
    {
        var targetText = Target ?? string.Empty;
        return _groupUnits.Select(unit =>
        {
            // Only source-invariant checks are kept: empty placeholder and glossary checks
            // remain meaningful even when the target is cleared.
            var retainedQaFindings = (unit.QaFindings ?? [])
                .Where(IsSourceInvariantQa)
                .ToArray();
            if (string.IsNullOrWhiteSpace(targetText))
            {
                return unit with
                {
                    TargetText = string.Empty,
                    Status = TranslationUnitStatus.Pending,
                    TranslationSource = string.Empty,
                    Confidence = null,
                    TargetSourceFingerprint = string.Empty,
                    QaFindings = retainedQaFindings
                };
            }

            return TranslationResultSafety.MarkTargetCurrent(unit with
            {
                TargetText = targetText,
                Status = TranslationUnitStatus.Draft,
                TranslationSource = "manual",
                Confidence = null,
                QaFindings = retainedQaFindings
            });
        }).ToArray();
    }

    /// <summary>
    /// Matches the two retained codes case-insensitively; every other finding is dropped from the
    /// copies.
    /// </summary>
    private static bool IsSourceInvariantQa(QaFinding finding)
    {
        var code = finding.Code ?? string.Empty;
        return string.Equals(code, "placeholder.empty_token", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(code, "glossary.conflict", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replaces this row's representative units with the exact session objects that were just
    /// written in validated order. Pure finding copies must use a new row instead.
    /// </summary>
    public void ApplyCommittedUnits(IReadOnlyList<TranslationUnit> units)
    {
        // Same non-empty rule as the constructor, so RepresentativeUnit stays valid after a save.
        if (units is null || units.Count == 0)
            throw new ArgumentException("Committed row units cannot be empty.", nameof(units));
        // The scope set is kept as is, so ScopeInstanceCount can drop if the committed units carry
        // different IDs.
        _groupUnits = units.ToList();
        _nextLocateIndex = 0;
        // Leaves edit mode with the snapshot equal to the new target, so HasUncommittedEdit reads
        // false when the notifications below fire.
        _targetText = ResolveDisplayTarget(_groupUnits);
        _editSnapshot = _targetText;
        _isEditing = false;
        foreach (var propertyName in RefreshedPropertyNames)
            OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// Raised together because each of these reads GetApplicableQaFindings, whose result depends on
    /// the edited target.
    /// </summary>
    private void NotifyTargetDependentQaChanged()
    {
        OnPropertyChanged(nameof(QaCount));
        OnPropertyChanged(nameof(HasQaFindings));
        OnPropertyChanged(nameof(HighestQaSeverity));
        OnPropertyChanged(nameof(QaFindings));
    }

    /// <summary>
    /// Any status without a case maps to the dash placeholder.
    /// </summary>
    private static string GetStatusLabel(TranslationUnitStatus status) => status switch
    {
        TranslationUnitStatus.Pending => "待翻译",
        TranslationUnitStatus.Draft => "草稿",
        TranslationUnitStatus.Approved => "已确认（历史）",
        TranslationUnitStatus.WrittenBack => "已写回",
        TranslationUnitStatus.Failed => "失败",
        _ => "—"
    };

    /// <summary>
    /// Returns the empty string when every unit's target is blank.
    /// </summary>
    private static string ResolveDisplayTarget(IEnumerable<TranslationUnit> units) =>
        units.Select(unit => unit.TargetText ?? string.Empty)
            .FirstOrDefault(target => !string.IsNullOrWhiteSpace(target))
        ?? string.Empty;

    /// <summary>
    /// "blocker" 4, "high" 3, "medium" 2, any other non-blank value 1, blank or null 0, all
    /// compared case-insensitively.
    /// </summary>
    private static int GetSeverityRank(string? severity)
    {
        if (string.Equals(severity, "blocker", StringComparison.OrdinalIgnoreCase)) return 4;
        if (string.Equals(severity, "high", StringComparison.OrdinalIgnoreCase)) return 3;
        if (string.Equals(severity, "medium", StringComparison.OrdinalIgnoreCase)) return 2;
        return string.IsNullOrWhiteSpace(severity) ? 0 : 1;
    }

    /// <summary>
    /// Unknown source keys are shown as the raw key, and a null source as the empty string.
    /// </summary>
    private static string GetSourceLabel(string? source) => source switch
    {
        "glossary" => "术语表",
        "correction_memory" => "校正记忆",
        "translation_memory" => "翻译记忆",
        "llm" => "AI 翻译",
        "manual" => "手动修改",
        "xrecord" => "CAD 已写回译文",
        "tw_history" => "TW 历史代入",
        "mock" => "模拟翻译",
        _ => source ?? string.Empty
    };

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Intermediate match data used while merging recommendations. Start is UTF-16 based,
    /// matching SourceText.IndexOf and WorkspaceEditorSourceRun segmentation.
    /// </summary>
    private sealed record TermOccurrence(int Start, WorkspaceEditorTermHit Hit);
}
