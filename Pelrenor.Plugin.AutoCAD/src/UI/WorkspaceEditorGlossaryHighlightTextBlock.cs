/*
 * A TextBlock that rebuilds its inline content from the SourceRuns collection each time that
 * property is set. Each source run becomes one Run, and glossary-term runs get shared highlight
 * brushes, semibold weight and their own tooltip. Other runs keep the block's inherited styling.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using Pelrenor.Plugin.AutoCAD.ViewModels;

namespace Pelrenor.Plugin.AutoCAD.UI;

public sealed class WorkspaceEditorGlossaryHighlightTextBlock : TextBlock
{
    /// <summary>
    /// These static brushes are reused by every instance, which is why CreateFrozenBrush freezes
    /// them.
    /// </summary>
    private static readonly Brush GlossaryForeground =
        CreateFrozenBrush(109, 40, 217);

    private static readonly Brush GlossaryBackground =
        CreateFrozenBrush(243, 232, 255);

    public static readonly DependencyProperty SourceRunsProperty =
        DependencyProperty.Register(
            nameof(SourceRuns),
            typeof(IEnumerable<WorkspaceEditorSourceRun>),
            typeof(WorkspaceEditorGlossaryHighlightTextBlock),
            new FrameworkPropertyMetadata(
                default,
                OnSourceRunsChanged));

    public IEnumerable<WorkspaceEditorSourceRun>? SourceRuns
    {
        get => (IEnumerable<WorkspaceEditorSourceRun>?)GetValue(SourceRunsProperty);
        set => SetValue(SourceRunsProperty, value);
    }

    private static void OnSourceRunsChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs eventArgs)
    {
        if (dependencyObject is not WorkspaceEditorGlossaryHighlightTextBlock textBlock)
        {
            return;
        }

        // Clearing first makes each new value replace the displayed text rather than append to it.
        textBlock.Inlines.Clear();

        // A null collection leaves the block empty instead of throwing.
        foreach (var sourceRun in textBlock.SourceRuns ?? [])
        {
            // A null text becomes an empty Run, so that item still produces an inline.
            var run = new Run(sourceRun.Text ?? string.Empty);

            if (sourceRun.IsGlossaryTerm)
            {
                run.Foreground = GlossaryForeground;
                run.Background = GlossaryBackground;
                run.FontWeight = FontWeights.SemiBold;
                run.ToolTip = sourceRun.ToolTip;
            }

            textBlock.Inlines.Add(run);
        }
    }

    /// <summary>
    /// Freezing makes the brush immutable, so one instance can be shared across all text blocks and
    /// across threads.
    /// </summary>
    private static Brush CreateFrozenBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(
            Color.FromRgb(red, green, blue));

        brush.Freeze();

        return brush;
    }
}
