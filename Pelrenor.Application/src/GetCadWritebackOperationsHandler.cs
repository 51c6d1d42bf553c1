/*
 * Returns the CAD writeback operations stored on one workspace whose plan has at least one item
 * for a requested unit. It keeps them in their stored order and pairs them with the workspace's
 * current revision. The workspace is loaded once and filtered in memory, and unlike the
 * scope-based reads, no expected revision is checked against the caller. Store faults and caller
 * cancellation come back as result values instead of exceptions.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record GetCadWritebackOperationsCommand(
    WorkspaceId WorkspaceId,
    IReadOnlyList<UnitId> ExplicitUnitIds);

/// <summary>
/// Revision is the workspace's current revision, the one a receipt is recorded against.
/// </summary>
public sealed record GetCadWritebackOperationsResult(
    WorkspaceRevision Revision,
    IReadOnlyList<CompletedCadWritebackOperation> Operations);

/// <summary>
/// Lists the writeback plans, with their receipts, that touch any of the explicit units, in the
/// order they were planned.
/// </summary>
public sealed class GetCadWritebackOperationsHandler
{
    private readonly IWorkspaceStore _store;

    public GetCadWritebackOperationsHandler(IWorkspaceStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async Task<ApplicationResult<GetCadWritebackOperationsResult>> HandleAsync(
        GetCadWritebackOperationsCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            var workspace = await _store.LoadAsync(command.WorkspaceId, cancellationToken).ConfigureAwait(false);
            if (workspace is null)
            {
                return ApplicationResult<GetCadWritebackOperationsResult>.Failure(WorkspaceErrors.NotFound());
            }

            // Duplicate IDs in the request collapse here, and an empty list matches nothing. With
            // units A and B requested, a plan with items C and B is kept, and a plan with only C
            // is dropped.
            var unitIds = command.ExplicitUnitIds.ToHashSet();
            return ApplicationResult<GetCadWritebackOperationsResult>.Success(new GetCadWritebackOperationsResult(
                workspace.Revision,
                workspace.CadWritebackOperations
                    .Where(operation => operation.Plan.Items.Any(item => unitIds.Contains(item.UnitId)))
                    .ToArray()));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ApplicationResult<GetCadWritebackOperationsResult>.Canceled();
        }
        catch
        {
            return ApplicationResult<GetCadWritebackOperationsResult>.Failure(WorkspaceErrors.StoreFailed());
        }
    }
}
