/*
 * Immutable snapshot of a run, passed to StatusChanged subscribers; IsRunning is true only for the
 * Translating, Cancelling and Writing phases.
 */
namespace Pelrenor.Plugin.AutoCAD.QuickTranslation;
public sealed record QuickTranslationRunStatus(string DocumentKey,string RunId,QuickTranslationRunPhase Phase,int TotalGroups,int CompletedGroups,string Message)
{ public bool IsRunning => Phase is QuickTranslationRunPhase.Translating or QuickTranslationRunPhase.Cancelling or QuickTranslationRunPhase.Writing; }
public sealed class QuickTranslationStatusChangedEventArgs:EventArgs
{ public QuickTranslationStatusChangedEventArgs(QuickTranslationRunStatus status)=>Status=status; public QuickTranslationRunStatus Status { get; } }
