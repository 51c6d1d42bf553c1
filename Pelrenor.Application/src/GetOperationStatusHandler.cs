/*
 * Looks up one translation operation by ID and hands it back only when its scope names the
 * workspace given in the command. A missing ID and a workspace mismatch share one error code, so
 * the response never reveals that the ID exists elsewhere. Cancellation requested by the caller
 * maps to Canceled, and every other exception maps to the retryable store failure.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record GetOperationStatusCommand(
    OperationId OperationId,
    WorkspaceId WorkspaceId);

/// <summary>
/// Reads one translation operation from the ledger; an operation of another workspace counts as
/// not found.
/// </summary>
public sealed class GetOperationStatusHandler
{
    private readonly IOperationLedger _ledger;

    public GetOperationStatusHandler(IOperationLedger ledger)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
    }

    public async Task<ApplicationResult<OperationLedgerEntry>> HandleAsync(
        GetOperationStatusCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            var operation = await _ledger.GetOperationAsync(command.OperationId, cancellationToken).ConfigureAwait(false);
            return operation is not null && operation.Scope.WorkspaceId == command.WorkspaceId
                ? ApplicationResult<OperationLedgerEntry>.Success(operation)
                : ApplicationResult<OperationLedgerEntry>.Failure(
                    new ApplicationError("operation.not_found", "Operation was not found."));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ApplicationResult<OperationLedgerEntry>.Canceled();
        }
        catch
        {
            // Also reached by an OperationCanceledException that this token did not cause, since
            // the filter above matches only a requested cancellation.
            return ApplicationResult<OperationLedgerEntry>.Failure(WorkspaceErrors.StoreFailed());
        }
    }
}
