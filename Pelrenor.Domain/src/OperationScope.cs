/*
 * Describes the set of units an operation works on: a workspace, the revision it started from, an
 * explicit list of unit IDs and its origin. Create copies the list, rejects duplicates, and wraps
 * the copy read-only in the caller's order; an empty list is allowed.
 */
namespace Pelrenor.Domain;

public sealed class OperationScope
{
    private OperationScope(
        ScopeId id,
        WorkspaceId workspaceId,
        WorkspaceRevision baseRevision,
        IReadOnlyList<UnitId> explicitUnitIds,
        ScopeOrigin createdFrom,
        DateTimeOffset createdAt)
    {
        Id = id;
        WorkspaceId = workspaceId;
        BaseRevision = baseRevision;
        ExplicitUnitIds = explicitUnitIds;
        CreatedFrom = createdFrom;
        CreatedAt = createdAt;
    }

    public ScopeId Id { get; }

    public WorkspaceId WorkspaceId { get; }

    public WorkspaceRevision BaseRevision { get; }

    public IReadOnlyList<UnitId> ExplicitUnitIds { get; }

    public ScopeOrigin CreatedFrom { get; }

    public DateTimeOffset CreatedAt { get; }

    public static OperationScope Create(
        ScopeId id,
        WorkspaceId workspaceId,
        WorkspaceRevision baseRevision,
        IEnumerable<UnitId> explicitUnitIds,
        ScopeOrigin createdFrom,
        DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(explicitUnitIds);
        var ids = explicitUnitIds.ToArray();
        // Distinct uses UnitId value equality on the trimmed Value, so [u1, u2, u1] gives 2
        // against 3 and throws.
        if (ids.Distinct().Count() != ids.Length)
            throw new ArgumentException(
                "Operation scope cannot contain duplicate unit IDs.",
                nameof(explicitUnitIds));
        // The copied array is exposed only through the wrapper, so later edits to the caller's
        // collection do not reach ExplicitUnitIds.
        return new OperationScope(
            id,
            workspaceId,
            baseRevision,
            new System.Collections.ObjectModel.ReadOnlyCollection<UnitId>(ids),
            createdFrom,
            createdAt);
    }
}
