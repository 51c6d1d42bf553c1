/*
 * Wraps a TranslationUnit as a bindable grid row. It exposes display strings built from the unit's
 * source entity, status, QA findings and extraction batches, and raises PropertyChanged so bound
 * views update. The editable Target is kept apart from the unit's stored TargetText, so HasChanged
 * can report an unsaved edit. For grouped rows, SetGroupUnits supplies the group members, and
 * choosing a SelectedDuplicateId swaps the wrapped unit through RefreshFromUnit, which
 * re-announces every derived property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Pelrenor.Core.Sessions;

namespace Pelrenor.Plugin.AutoCAD.ViewModels;

public sealed class TranslationUnitRow : INotifyPropertyChanged
{
    /// <summary>
    /// RefreshFromUnit raises each of these names after the wrapped unit is replaced, so a derived
    /// property left out of this list keeps showing stale data after a swap.
    /// </summary>
    private static readonly string[] RefreshedPropertyNames =
    {
        "Unit", "SourceText", "Target", "StatusLabel", "Status", "ObjectType", "Handle", "LayerName", "Layer",
        "Confidence", "ConfidencePercent", "SourceLabel", "TranslationSourceLabel", "BatchLabel", "HasChanged",
        "Risk", "LayerLockedText", "LayerLockedColor", "LayerLockedTextColor", "LayerVisibleText",
        "LayerVisibleColor", "LayerVisibleTextColor", "Space", "CoordX", "CoordY", "CoordZ", "Font", "TextHeight",
        "Alignment", "GroupKey"
    };

    private TranslationUnit _unit;
    private bool _isSelected;
    /// <summary>
    /// Working copy of the target text, which can differ from _unit.TargetText until the unit is
    /// replaced.
    /// </summary>
    private string? _targetText;
    private string? _selectedDuplicateId;
    /// <summary>
    /// Empty until SetGroupUnits runs, so HasDuplicates is false and ObjectHandles and DuplicateIds
    /// are empty lists.
    /// </summary>
    private List<TranslationUnit> _groupUnits = new();

    public TranslationUnitRow(TranslationUnit unit)
    {
        _unit = unit;
        _targetText = unit.TargetText;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public TranslationUnit Unit => _unit;

    /// <summary>
    /// Picks one of two group labels from IsNonTranslatable applied to the displayed source text.
    /// </summary>
    public string GroupKey => IsNonTranslatable(SourceText) ? "非翻译" : "翻译";

    /// <summary>
    /// Falls back to the raw source text when the normalized text is null, empty or whitespace.
    /// </summary>
    public string SourceText => string.IsNullOrWhiteSpace(_unit.NormalizedText) ? _unit.SourceText : _unit.NormalizedText;

    public string? Target
    {
        get => _targetText;
        set
        {
            if (_targetText == value)
            {
                return;
            }

            _targetText = value;
            OnPropertyChanged();
            // HasChanged is computed from _targetText, so it must be announced as well.
            OnPropertyChanged(nameof(HasChanged));
        }
    }

    /// <summary>
    /// Ordinal comparison, so a null stored target against an empty edit still counts as changed.
    /// </summary>
    public bool HasChanged => _targetText != _unit.TargetText;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public bool HasDuplicates => _groupUnits.Count > 1;

    public string StatusLabel => _unit.Status switch
    {
        TranslationUnitStatus.Pending => "待翻译",
        TranslationUnitStatus.Translated => "已翻译",
        TranslationUnitStatus.Approved => "已审批",
        TranslationUnitStatus.WrittenBack => "已回写",
        TranslationUnitStatus.Failed => "失败",
        _ => "—"
    };

    public string ObjectType => _unit.SourceEntity.ObjectType;

    public string Handle => _unit.SourceEntity.ObjectHandle;

    public string LayerName => _unit.SourceEntity.Layer.Name;

    public string Space => _unit.SourceEntity.Space;

    public string CoordX => _unit.SourceEntity.Anchor.X.ToString("F2");

    public string CoordY => _unit.SourceEntity.Anchor.Y.ToString("F2");

    public string CoordZ => _unit.SourceEntity.Anchor.Z.ToString("F2");

    public string Font => _unit.SourceEntity.Style.Font;

    public string TextHeight => $"{_unit.SourceEntity.Style.Height:F1}";

    public string Alignment => _unit.SourceEntity.Style.Alignment;

    public double? Confidence => _unit.Confidence;

    /// <summary>
    /// A null, zero or negative confidence shows a dash. Otherwise it is a whole-number percent in
    /// the current culture, e.g. 0.874 shows as about 87%.
    /// </summary>
    public string ConfidencePercent => _unit.Confidence is > 0d ? $"{_unit.Confidence:P0}" : "—";

    /// <summary>
    /// Unknown source keys pass through unchanged, and a null source stays null.
    /// </summary>
    public string? SourceLabel => _unit.TranslationSource switch
    {
        "glossary" => "术语表",
        "correction_memory" => "校正记忆",
        "translation_memory" => "翻译记忆",
        "llm" => "AI 翻译",
        "mock" => "模拟翻译",
        "manual" => "手动修改",
        _ => _unit.TranslationSource
    };

    public string? TranslationSourceLabel => SourceLabel;

    public string Status => StatusLabel;

    public string Layer => LayerName;

    /// <summary>
    /// A null or empty findings list is normal. Otherwise the first finding with an overflow code
    /// decides the result: the blocker label if its severity is blocker, the overflow label if not.
    /// Without such a finding, the highest of blocker, high and medium wins, and any other severity
    /// gives the lowest label. For example, a medium finding followed by a low-severity
    /// LENGTH_OVERFLOW finding gives the overflow label.
    /// </summary>
    public string Risk
    {
        get
        {
            var findings = _unit.QaFindings;
            if (findings is not { Count: > 0 })
            {
                return "正常";
            }

            string[] overflowCodes = { "layout.overflow_risk", "LENGTH_OVERFLOW", "BOUNDS_OVERFLOW" };
            foreach (var finding in findings)
            {
                if (overflowCodes.Any(code => string.Equals(finding.Code, code, StringComparison.OrdinalIgnoreCase)))
                {
                    return string.Equals(finding.Severity, "blocker", StringComparison.OrdinalIgnoreCase) ? "阻断" : "溢出";
                }
            }

            if (findings.Any(finding => string.Equals(finding.Severity, "blocker", StringComparison.OrdinalIgnoreCase)))
            {
                return "阻断";
            }

            if (findings.Any(finding => string.Equals(finding.Severity, "high", StringComparison.OrdinalIgnoreCase)))
            {
                return "高";
            }

            if (findings.Any(finding => string.Equals(finding.Severity, "medium", StringComparison.OrdinalIgnoreCase)))
            {
                return "中";
            }

            return "低";
        }
    }

    public string LayerLockedText => _unit.SourceEntity.Layer.Locked ? "已锁定" : "未锁定";

    public string LayerLockedColor => _unit.SourceEntity.Layer.Locked ? "#FEF2F2" : "#DCFCE7";

    public string LayerLockedTextColor => _unit.SourceEntity.Layer.Locked ? "#B91C1C" : "#15803D";

    public string LayerVisibleText => _unit.SourceEntity.Layer.Visible ? "可见" : "不可见";

    public string LayerVisibleColor => _unit.SourceEntity.Layer.Visible ? "#DBEAFE" : "#F1F5F9";

    public string LayerVisibleTextColor => _unit.SourceEntity.Layer.Visible ? "#1D4ED8" : "#94A3B8";

    public string BatchLabel
    {
        get
        {
            var batches = _unit.ExtractionBatches;
            if (batches is not { Length: > 0 })
            {
                return string.Empty;
            }

            // Each batch gets a B prefix. For example, [2] gives "B2" and [3, 5] gives "B3,B5".
            return batches.Length == 1
                ? $"B{batches[0]}"
                : string.Join(",", batches.Select(batch => $"B{batch}"));
        }
    }

    /// <summary>
    /// Distinct drops repeated handles when units in the group share one entity.
    /// </summary>
    public IReadOnlyList<string> ObjectHandles =>
        _groupUnits.Select(unit => unit.SourceEntity.ObjectHandle).Distinct().ToList();

    public IReadOnlyList<string> DuplicateIds =>
        _groupUnits.Select(unit => unit.UnitId).ToList();

    public string? SelectedDuplicateId
    {
        get => _selectedDuplicateId;
        set
        {
            if (_selectedDuplicateId == value)
            {
                return;
            }

            _selectedDuplicateId = value;
            OnPropertyChanged();
            // If the id matches no group unit, or is null, only the id changes and the row keeps
            // showing its current unit.
            var match = _groupUnits.FirstOrDefault(candidate => candidate.UnitId == value);
            if (match is not null)
            {
                RefreshFromUnit(match);
            }
        }
    }

    /// <summary>
    /// Checks run in this order: blank text is non-translatable; so is a single ASCII character; so
    /// is text made only of digits, punctuation, separators or symbols. Then any non-ASCII
    /// character makes the text translatable. Otherwise only uppercase letters, digits and - _ . /
    /// qualify. For example, "A-12" returns true and "Door" returns false.
    /// </summary>
    public static bool IsNonTranslatable(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        if (text.Length == 1 && text[0] <= 127)
        {
            return true;
        }

        if (text.All(character => char.IsDigit(character) || char.IsPunctuation(character)
                                  || char.IsSeparator(character) || char.IsSymbol(character)))
        {
            return true;
        }

        if (text.Any(character => character > 127))
        {
            return false;
        }

        return text.All(character => char.IsUpper(character) || char.IsDigit(character)
                                     || character == '-' || character == '_' || character == '.' || character == '/');
    }

    /// <summary>
    /// Requires a non-empty list, because units[0] throws on an empty one. The selected id is set
    /// directly, with no notification and no refresh, so the row keeps showing its current unit.
    /// The list is kept by reference.
    /// </summary>
    public void SetGroupUnits(List<TranslationUnit> units)
    {
        _groupUnits = units;
        _selectedDuplicateId = units[0].UnitId;
        OnPropertyChanged(nameof(HasDuplicates));
        OnPropertyChanged(nameof(DuplicateIds));
        OnPropertyChanged(nameof(ObjectHandles));
    }

    public void RefreshFromUnit(TranslationUnit unit)
    {
        _unit = unit;
        // Overwrites any unsaved edit held in Target.
        _targetText = unit.TargetText;
        foreach (var propertyName in RefreshedPropertyNames)
        {
            OnPropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// With no argument, CallerMemberName supplies the name of the calling property.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
