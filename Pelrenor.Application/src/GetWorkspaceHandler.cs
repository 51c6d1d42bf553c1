using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// Scope.BaseRevision is the revision the caller expects; ExplicitUnitIds may be empty.
/// </summary>
public sealed record GetWorkspaceCommand(OperationScope Scope);

/// <summary>
/// One unit of the projection with its source, review state and every candidate, translated or
/// manual.
/// </summary>
public sealed record WorkspaceUnitSnapshot(
    TranslationUnit Unit,
    CadSourceSnapshot Source,
    WorkspaceReviewState ReviewState,
    IReadOnlyList<TranslationCandidate> Candidates);

/// <summary>
/// Units follow the scope's order; History holds only entries of units in the scope.
/// </summary>
public sealed record GetWorkspaceResult(
    WorkspaceRevision Revision,
    OperationScope Scope,
    string DrawingIdentity,
    string DrawingInstanceId,
    IReadOnlyList<WorkspaceUnitSnapshot> Units,
    IReadOnlyList<ReviewHistoryEntry> History);

/// <summary>
/// Reads a scoped projection of the workspace at exactly the revision the scope was taken from.
/// </summary>
public sealed class GetWorkspaceHandler
{
    private readonly IWorkspaceStore _store;

    public GetWorkspaceHandler(IWorkspaceStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async Task<ApplicationResult<GetWorkspaceResult>> HandleAsync(
        GetWorkspaceCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            var loaded = await WorkspaceErrors.LoadScopeAsync(_store, command.Scope, cancellationToken).ConfigureAwait(false);
            if (loaded.Value is not { } workspace)
            {
                return ApplicationResult<GetWorkspaceResult>.Failure(loaded.Error!);
            }

            var units = new List<WorkspaceUnitSnapshot>(command.Scope.ExplicitUnitIds.Count);
            foreach (var unitId in command.Scope.ExplicitUnitIds)
            {
                if (!workspace.TryGetUnit(unitId, out var unit) ||
                    !workspace.TryGetSource(unit.SourceId, out var source) ||
                    !workspace.TryGetReviewState(unitId, out var state))
                {
                    return ApplicationResult<GetWorkspaceResult>.Failure(
                        new ApplicationError("workspace.unit_not_found", $"Unit '{unitId}' is not in the workspace."));
                }

                units.Add(new WorkspaceUnitSnapshot(unit, source, state, workspace.GetCandidates(unitId)));
            }

            var scopeUnits = command.Scope.ExplicitUnitIds.ToHashSet();
            return ApplicationResult<GetWorkspaceResult>.Success(new GetWorkspaceResult(
                workspace.Revision,
                command.Scope,
                workspace.DrawingIdentity,
                workspace.DrawingInstanceId,
                units,
                workspace.ReviewHistory.Where(entry => scopeUnits.Contains(entry.UnitId)).ToArray()));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ApplicationResult<GetWorkspaceResult>.Canceled();
        }
        catch
        {
            return ApplicationResult<GetWorkspaceResult>.Failure(WorkspaceErrors.StoreFailed());
        }
    }
}
