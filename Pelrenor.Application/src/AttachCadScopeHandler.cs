/*
 * Attaches a newly extracted CAD scope to a loaded workspace in three steps. The stored revision
 * must equal the command's expected one, the domain builds the updated workspace, and the store
 * commits it together with the CAD document and the command's units. Domain rejections map to
 * "cad.source_changed" or "workspace.invalid". The write's status goes through
 * WorkspaceErrors.FromWrite, and only a write with no mapped error reports the new revision and
 * unit count.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// A newly extracted explicit scope of the same drawing: one unit per source.
/// </summary>
public sealed record AttachCadScopeCommand(
    WorkspaceId WorkspaceId,
    WorkspaceRevision ExpectedRevision,
    CadLayoutDocument CadDocument,
    IReadOnlyList<TranslationUnit> Units);

/// <summary>
/// Attaches a CAD scope to an existing workspace: known units must be unchanged, new ones are
/// appended, and the workspace advances one revision.
/// </summary>
public sealed class AttachCadScopeHandler
{
    private readonly IWorkspaceStore _store;

    public AttachCadScopeHandler(IWorkspaceStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async Task<ApplicationResult<CreateWorkspaceResult>> HandleAsync(
        AttachCadScopeCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            var workspace = await _store.LoadAsync(command.WorkspaceId, cancellationToken).ConfigureAwait(false);
            if (workspace is null)
            {
                return ApplicationResult<CreateWorkspaceResult>.Failure(WorkspaceErrors.NotFound());
            }

            // Checked before any domain work, so a stale request does no attach work and gets back
            // a conflict error that carries the workspace's actual revision.
            if (workspace.Revision != command.ExpectedRevision)
            {
                return ApplicationResult<CreateWorkspaceResult>.Failure(
                    WorkspaceErrors.RevisionConflict(workspace.Revision));
            }

            Workspace updated;
            try
            {
                // CadSourceChangedException is handled apart from ArgumentException so a changed
                // drawing source gets its own error code.
                updated = workspace.AttachCadScope(command.CadDocument, command.Units);
            }
            catch (CadSourceChangedException exception)
            {
                return ApplicationResult<CreateWorkspaceResult>.Failure(
                    new ApplicationError("cad.source_changed", exception.Message));
            }
            catch (ArgumentException exception)
            {
                return ApplicationResult<CreateWorkspaceResult>.Failure(
                    new ApplicationError("workspace.invalid", exception.Message));
            }

            // The commit receives the revision as loaded, not the updated workspace's revision. It
            // also receives the raw document and units alongside the updated workspace.
            var write = await _store.CommitCadScopeAsync(
                updated,
                workspace.Revision,
                command.CadDocument,
                command.Units,
                cancellationToken).ConfigureAwait(false);
            // A status that FromWrite maps to null counts as success. The unit count is then taken
            // from the updated workspace, so it includes units that were already there.
            return WorkspaceErrors.FromWrite(write) is { } error
                ? ApplicationResult<CreateWorkspaceResult>.Failure(error)
                : ApplicationResult<CreateWorkspaceResult>.Success(
                    new CreateWorkspaceResult(updated.Revision, updated.Units.Count));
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
