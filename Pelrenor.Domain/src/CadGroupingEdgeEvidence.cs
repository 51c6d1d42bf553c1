/*
 * Holds one scored link between two units, with its accept flag and reasons.
 */
namespace Pelrenor.Domain;

public sealed record CadGroupingEdgeEvidence(
    UnitId FromUnitId,
    UnitId ToUnitId,
    double Score,
    bool Accepted,
    IReadOnlyList<string> Reasons);
