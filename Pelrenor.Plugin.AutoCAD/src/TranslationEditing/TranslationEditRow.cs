/*
 * Editable grid row built from a read snapshot. It compares the edited target text against a
 * baseline to report IsDirty, and CreateChange packs its state into a change for saving.
 * ApplySaveResult takes the per-unit outcome back and moves the baseline when a save succeeds.
 * Property change events keep a bound view in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Pelrenor.Core.Documents;
using Pelrenor.Plugin.AutoCAD.Writeback;

namespace Pelrenor.Plugin.AutoCAD.TranslationEditing;

/// <summary>DataGrid 的可变行状态，所有属性更新均在 UI 事件线程执行。</summary>
internal sealed class TranslationEditRow : INotifyPropertyChanged
{
    private string _targetText;
    /// <summary>
    /// Baseline for IsDirty; it moves only when a save succeeds.
    /// </summary>
    private string _originalEditableTargetText;
    /// <summary>
    /// Raw text the row last read or stored; CreateChange sends it as the expected current value in
    /// CAD.
    /// </summary>
    private string _expectedRawTargetText;
    private IReadOnlyList<PlaceholderToken> _targetPlaceholders;
    /// <summary>
    /// Set once from the snapshot; a successful save does not refresh it.
    /// </summary>
    private readonly string _currentSourceFingerprint;
    private string _saveStatus = string.Empty;

    public TranslationEditRow(TranslationEditSnapshot snapshot)
    {
        TargetHandle = snapshot.TargetHandle;
        TargetObjectType = snapshot.TargetObjectType;
        TargetLayer = snapshot.TargetLayer;
        LayoutName = snapshot.LayoutName;
        TargetLanguage = snapshot.TargetLanguage;
        SourceHandles = snapshot.SourceHandles;
        SourceText = snapshot.SourceText;
        Metadata = snapshot.Metadata;
        _targetText = snapshot.EditableTargetText;
        _originalEditableTargetText = snapshot.EditableTargetText;
        _expectedRawTargetText = snapshot.RawTargetText;
        _targetPlaceholders = snapshot.TargetPlaceholders;
        _currentSourceFingerprint = snapshot.CurrentSourceFingerprint;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string TargetHandle { get; }
    public string TargetObjectType { get; }
    public string TargetLayer { get; }
    public string LayoutName { get; }
    public string TargetLanguage { get; }
    public IReadOnlyList<string> SourceHandles { get; }
    public string SourceHandlesText => string.Join(", ", SourceHandles);
    public string SourceText { get; }
    public TranslationMeta? Metadata { get; private set; }

    public string TargetText
    {
        get => _targetText;
        set
        {
            // An equal value returns early, so no change events fire. The comparison is ordinal,
            // so changing only the case still counts as an edit.
            if (string.Equals(_targetText, value, StringComparison.Ordinal))
            {
                return;
            }
            // Null is stored as empty.
            _targetText = value ?? string.Empty;
            OnPropertyChanged();
            // IsDirty is computed rather than stored, so its event has to be raised here together
            // with TargetText.
            OnPropertyChanged(nameof(IsDirty));
        }
    }

    public bool IsDirty => !string.Equals(_targetText, _originalEditableTargetText, StringComparison.Ordinal);

    public string SaveStatus
    {
        get => _saveStatus;
        set
        {
            if (string.Equals(_saveStatus, value, StringComparison.Ordinal))
            {
                return;
            }
            _saveStatus = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    public TranslationEditChange CreateChange()
    {
        return new TranslationEditChange(
            TargetHandle,
            _expectedRawTargetText,
            _targetText,
            _targetPlaceholders,
            _currentSourceFingerprint,
            Metadata);
    }

    public void ApplySaveResult(TranslationEditUnitResult result)
    {
        // On failure only the status changes. The edit and the baseline stay, so the row remains
        // dirty and can be saved again.
        if (!result.Success)
        {
            SaveStatus = result.Message;
            return;
        }

        // Fields are written directly rather than through the setter, so the events are raised
        // explicitly at the end. Text and baseline are now equal, so IsDirty becomes false.
        _targetText = result.StoredEditableTargetText;
        _originalEditableTargetText = result.StoredEditableTargetText;
        _expectedRawTargetText = result.StoredRawTargetText;
        _targetPlaceholders = result.StoredPlaceholders;
        // The row keeps its own metadata when the result carries none.
        if (result.Metadata is not null)
        {
            Metadata = result.Metadata;
        }
        // The status text differs when the stored text could not keep its format markers.
        SaveStatus = result.FormatPreserved ? "已保存" : "格式标记不完整，已按安全普通文字保存";
        OnPropertyChanged(nameof(TargetText));
        OnPropertyChanged(nameof(IsDirty));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
