/*
 * Defines a validated, immutable override on a set of units. The private constructor forces every
 * instance through Create, which checks the ID, unit list and reason, then stores them.
 */
namespace Pelrenor.Domain;

public sealed record CadGroupingOverride
{
    private CadGroupingOverride(
        string overrideId,
        CadGroupingOverrideAction action,
        IReadOnlyList<UnitId> unitIds,
        string reason)
    {
        OverrideId = overrideId;
        Action = action;
        UnitIds = unitIds;
        Reason = reason;
    }

    public string OverrideId { get; }

    public CadGroupingOverrideAction Action { get; }

    public IReadOnlyList<UnitId> UnitIds { get; }

    public string Reason { get; }

    public static CadGroupingOverride Create(
        string overrideId,
        CadGroupingOverrideAction action,
        IEnumerable<UnitId> unitIds,
        string reason)
    {
        // Length limits are checked on the untrimmed strings, so a stored value can be shorter
        // than the raw input.
        if (string.IsNullOrWhiteSpace(overrideId) || overrideId.Length > 128)
        {
            throw new ArgumentException("Grouping override ID is invalid.", nameof(overrideId));
        }

        ArgumentNullException.ThrowIfNull(unitIds);

        // Materializes once so a lazy sequence is enumerated a single time for all checks and
        // storage.
        var materialized = unitIds.ToArray();
        // Duplicates are detected by UnitId equality; for example [A, B, A] gives a distinct count
        // of 2 against a length of 3 and is rejected.
        if (materialized.Length == 0 || materialized.Distinct().Count() != materialized.Length)
        {
            throw new ArgumentException("Grouping override unit IDs must be non-empty and unique.", nameof(unitIds));
        }

        // Only Merge needs two units; any other action accepts a single unit.
        if (action == CadGroupingOverrideAction.Merge && materialized.Length < 2)
        {
            throw new ArgumentException("Manual merge requires at least two units.", nameof(unitIds));
        }

        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 512)
        {
            throw new ArgumentException("Grouping override reason is invalid.", nameof(reason));
        }

        // The local array is wrapped read-only, so holders of the list cannot modify it.
        return new CadGroupingOverride(
            overrideId.Trim(),
            action,
            Array.AsReadOnly(materialized),
            reason.Trim());
    }
}
