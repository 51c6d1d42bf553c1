/*
 * Defines three lowercase snake_case string constants naming kinds of available region.
 */
namespace Pelrenor.Domain;

public static class CadAvailableRegionKinds
{
    public const string OwnerUnbounded = "owner_unbounded";
    public const string EnclosingRectangularCell = "enclosing_rectangular_cell";
    public const string AutoCadTableCell = "autocad_table_cell";
}
