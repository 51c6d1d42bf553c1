/*
 * Records review decisions for the scope's units by passing the workspace's SetReviewDecision
 * change to the shared review mutation path. That path loads at the scope's revision, applies the
 * change and commits it only if the revision is still unchanged.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// Selections follow Scope.ExplicitUnitIds exactly, in the same order.
/// </summary>
public sealed record SetReviewDecisionCommand(
    OperationId OperationId,
    OperationScope Scope,
    IReadOnlyList<ReviewDecisionSelection> Selections);

public sealed class SetReviewDecisionHandler
{
    private readonly IWorkspaceStore _store;

    public SetReviewDecisionHandler(IWorkspaceStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public Task<ApplicationResult<ReviewMutationResult>> HandleAsync(
        SetReviewDecisionCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Read once, before any store work, so the whole operation passes a single decision time
        // to SetReviewDecision.
        var decidedAt = DateTimeOffset.UtcNow;
        return ReviewMutation.RunAsync(
            _store,
            command.OperationId,
            command.Scope,
            workspace => workspace.SetReviewDecision(
                command.OperationId, command.Scope, command.Selections, decidedAt),
            cancellationToken);
    }
}
