/*
 * Pairs a term hit with one candidate translation and exposes its source, target and detail text,
 * plus one combined string for filtering.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;
using Pelrenor.Contracts.Local;
using Pelrenor.Contracts.Pipe;
namespace Pelrenor.Plugin.AutoCAD.ViewModels;
public sealed record WorkspaceEditorGlossaryInsertChoice(
    WorkspaceEditorTermHit Hit,
    WorkspaceEditorTermCandidate Candidate)
{
    public string SourceText => Hit.SourceText;

    public string TargetText => Candidate.DisplayText;

    public string DetailText => Candidate.DetailText;

    /// <summary>
    /// Space-joined, so a search can match any of the three parts.
    /// </summary>
    public string SearchText => $"{SourceText} {TargetText} {DetailText}";
}
