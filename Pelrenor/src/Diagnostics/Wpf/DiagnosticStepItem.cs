/*
 * Wraps one diagnostic step record as a bindable list row. The constructor copies every field of
 * the step. Stage and Name stay fixed, while the other values change only through Update. Update
 * raises change notification for each changed value and for the two values derived from status, so
 * bound views refresh both raw and computed columns.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Pelrenor.Core.Diagnostics;

namespace Pelrenor.Diagnostics.Wpf;

public sealed class DiagnosticStepItem : INotifyPropertyChanged
{
    /// <summary>
    /// Only the constructor and Update write these backing fields, and the read-only properties
    /// below expose them without raising notifications themselves.
    /// </summary>
    private DiagnosticStatus _status;
    private string _code;
    private string _summary;
    private string _detail;
    private long _durationMilliseconds;

    public DiagnosticStepItem(TranslationDiagnosticStep step)
    {
        Stage = step.Stage;
        Name = step.Name;
        _status = step.Status;
        _code = step.Code;
        _summary = step.Summary;
        _detail = step.Detail;
        _durationMilliseconds = step.DurationMilliseconds;
    }

    public string Stage { get; }

    public string Name { get; }

    public DiagnosticStatus Status => _status;

    public string Code => _code;

    public string Summary => _summary;

    public string Detail => _detail;

    public long DurationMilliseconds => _durationMilliseconds;

    /// <summary>
    /// Passed, Warning and Failed each get their own label, and any other status value falls to the
    /// default arm.
    /// </summary>
    public string StatusText => _status switch
    {
        DiagnosticStatus.Passed => "通过",
        DiagnosticStatus.Warning => "警告",
        DiagnosticStatus.Failed => "失败",
        _ => "跳过"
    };

    /// <summary>
    /// A new brush is built on every read, using the same status arms as StatusText, with a fourth
    /// colour for any other value.
    /// </summary>
    public Brush StatusBrush => _status switch
    {
        DiagnosticStatus.Passed => new SolidColorBrush(Color.FromRgb(21, 128, 61)),
        DiagnosticStatus.Warning => new SolidColorBrush(Color.FromRgb(161, 98, 7)),
        DiagnosticStatus.Failed => new SolidColorBrush(Color.FromRgb(194, 65, 59)),
        _ => new SolidColorBrush(Color.FromRgb(100, 116, 139))
    };

    /// <summary>
    /// Stage and Name are not copied, so the caller must pass a step for the same stage; the window
    /// matches rows by stage key before calling this.
    /// </summary>
    public void Update(TranslationDiagnosticStep step)
    {
        _status = step.Status;
        _code = step.Code;
        _summary = step.Summary;
        _detail = step.Detail;
        _durationMilliseconds = step.DurationMilliseconds;
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Code));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(DurationMilliseconds));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusBrush));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
