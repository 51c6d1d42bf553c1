using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// The drawing's extracted document and the units seeded from it; every unit must point at a
/// source of the document.
/// </summary>
public sealed record CreateWorkspaceCommand(
    WorkspaceId WorkspaceId,
    CadLayoutDocument CadDocument,
    IReadOnlyList<TranslationUnit> Units);

/// <summary>
/// Also the result of attaching a CAD scope; UnitCount is the workspace's unit count afterwards.
/// </summary>
public sealed record CreateWorkspaceResult(
    WorkspaceRevision Revision,
    int UnitCount);

/// <summary>
/// Creates a workspace at revision 1. An existing workspace under the same ID is never
/// overwritten.
/// </summary>
public sealed class CreateWorkspaceHandler
{
    private readonly IWorkspaceStore _store;

    public CreateWorkspaceHandler(IWorkspaceStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async Task<ApplicationResult<CreateWorkspaceResult>> HandleAsync(
        CreateWorkspaceCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        Workspace workspace;
        try
        {
            workspace = Workspace.Create(command.WorkspaceId, command.CadDocument, command.Units);
        }
        catch (ArgumentException exception)
        {
            return ApplicationResult<CreateWorkspaceResult>.Failure(
                new ApplicationError("workspace.invalid", exception.Message));
        }

        try
        {
            var write = await _store.SaveAsync(workspace, cancellationToken).ConfigureAwait(false);
            if (write.Status == WorkspaceStoreWriteStatus.WorkspaceAlreadyExists)
            {
                return ApplicationResult<CreateWorkspaceResult>.Failure(new ApplicationError(
                    "workspace.already_exists",
                    "A workspace with this ID already exists.",
                    currentRevision: write.CurrentRevision?.Value));
            }

            return WorkspaceErrors.FromWrite(write) is { } error
                ? ApplicationResult<CreateWorkspaceResult>.Failure(error)
                : ApplicationResult<CreateWorkspaceResult>.Success(
                    new CreateWorkspaceResult(workspace.Revision, workspace.Units.Count));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ApplicationResult<CreateWorkspaceResult>.Canceled();
        }
        catch
        {
            return ApplicationResult<CreateWorkspaceResult>.Failure(WorkspaceErrors.StoreFailed());
        }
    }
}
