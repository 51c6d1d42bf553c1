/*
 * Sets protection for the scope's units by passing the workspace's SetProtection change to the
 * shared review mutation path. That path loads at the scope's revision, applies the change and
 * commits it only if the revision is still unchanged.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// Selections follow Scope.ExplicitUnitIds exactly, in the same order.
/// </summary>
public sealed record SetProtectionCommand(
    OperationId OperationId,
    OperationScope Scope,
    IReadOnlyList<ProtectionSelection> Selections);

public sealed class SetProtectionHandler
{
    private readonly IWorkspaceStore _store;

    public SetProtectionHandler(IWorkspaceStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public Task<ApplicationResult<ReviewMutationResult>> HandleAsync(
        SetProtectionCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Read once, before any store work, so the whole operation passes a single change time to
        // SetProtection.
        var changedAt = DateTimeOffset.UtcNow;
        return ReviewMutation.RunAsync(
            _store,
            command.OperationId,
            command.Scope,
            workspace => workspace.SetProtection(
                command.OperationId, command.Scope, command.Selections, changedAt),
            cancellationToken);
    }
}
