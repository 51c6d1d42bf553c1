using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// Result of apply_candidate, set_review_decision and set_protection: the new revision, the review
/// states of the scope's units and the history entries this operation added.
/// </summary>
public sealed record ReviewMutationResult(
    WorkspaceRevision Revision,
    IReadOnlyList<WorkspaceReviewState> States,
    IReadOnlyList<ReviewHistoryEntry> History);

/// <summary>
/// The shared path of the three review handlers: load, check the scope, apply the domain change and
/// commit it only if the workspace is still at the scope's revision.
/// </summary>
internal static class ReviewMutation
{
    public static async Task<ApplicationResult<ReviewMutationResult>> RunAsync(
        IWorkspaceStore store,
        OperationId operationId,
        OperationScope scope,
        Func<Workspace, Workspace> apply,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        try
        {
            var loaded = await WorkspaceErrors.LoadScopeAsync(store, scope, cancellationToken).ConfigureAwait(false);
            if (loaded.Value is not { } workspace)
            {
                return ApplicationResult<ReviewMutationResult>.Failure(loaded.Error!);
            }

            Workspace updated;
            try
            {
                updated = apply(workspace);
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                return ApplicationResult<ReviewMutationResult>.Failure(
                    new ApplicationError("review.invalid", exception.Message));
            }

            var write = await store.CommitReviewIfRevisionAsync(
                operationId,
                updated,
                workspace.Revision,
                cancellationToken).ConfigureAwait(false);
            if (WorkspaceErrors.FromWrite(write) is { } error)
            {
                return ApplicationResult<ReviewMutationResult>.Failure(error);
            }

            var scopeUnits = scope.ExplicitUnitIds.ToHashSet();
            return ApplicationResult<ReviewMutationResult>.Success(new ReviewMutationResult(
                updated.Revision,
                updated.ReviewStates.Where(state => scopeUnits.Contains(state.UnitId)).ToArray(),
                updated.ReviewHistory.Where(entry => entry.OperationId == operationId).ToArray()));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ApplicationResult<ReviewMutationResult>.Canceled();
        }
        catch
        {
            return ApplicationResult<ReviewMutationResult>.Failure(WorkspaceErrors.StoreFailed());
        }
    }
}
