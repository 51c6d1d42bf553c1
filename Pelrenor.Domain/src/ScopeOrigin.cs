/*
 * Enumerates six scope origins; Manual is the zero default value.
 */
namespace Pelrenor.Domain;

public enum ScopeOrigin
{
    Manual,
    WholeDrawing,
    Selection,
    Batch,
    Query,
    Group
}
