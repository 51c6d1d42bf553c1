using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// Names an existing candidate by CandidateId, or a manual one by ManualCandidateId with its
/// TargetText and TargetLanguage.
/// </summary>
public sealed record ApplyCandidateSelection(
    UnitId UnitId,
    CandidateId? CandidateId,
    CandidateId? ManualCandidateId = null,
    string? TargetText = null,
    string? TargetLanguage = null);

/// <summary>
/// Selections follow Scope.ExplicitUnitIds exactly, in the same order.
/// </summary>
public sealed record ApplyCandidateCommand(
    OperationId OperationId,
    OperationScope Scope,
    IReadOnlyList<ApplyCandidateSelection> Selections);

/// <summary>
/// Makes one candidate per unit the current one. A manual candidate is built against the unit's
/// current source fingerprint with source "manual".
/// </summary>
public sealed class ApplyCandidateHandler
{
    private readonly IWorkspaceStore _store;

    public ApplyCandidateHandler(IWorkspaceStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public Task<ApplicationResult<ReviewMutationResult>> HandleAsync(
        ApplyCandidateCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        var appliedAt = DateTimeOffset.UtcNow;
        return ReviewMutation.RunAsync(
            _store,
            command.OperationId,
            command.Scope,
            workspace => workspace.ApplyCandidate(
                command.OperationId,
                command.Scope,
                command.Selections.Select(selection => ToSelection(workspace, selection, appliedAt)).ToArray(),
                appliedAt),
            cancellationToken);
    }

    private static CandidateSelection ToSelection(
        Workspace workspace,
        ApplyCandidateSelection selection,
        DateTimeOffset createdAt)
    {
        if (selection.ManualCandidateId is not { } manualId)
        {
            return new CandidateSelection(selection.UnitId, selection.CandidateId, null);
        }

        if (!workspace.TryGetUnit(selection.UnitId, out var unit))
        {
            throw new InvalidOperationException("Review unit does not exist in the workspace.");
        }

        return new CandidateSelection(
            selection.UnitId,
            selection.CandidateId,
            TranslationCandidate.Create(
                manualId,
                unit.Id,
                unit.SourceFingerprint,
                selection.TargetText ?? string.Empty,
                "manual",
                selection.TargetLanguage ?? string.Empty,
                createdAt));
    }
}
