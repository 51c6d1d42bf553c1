/*
 * Declares two enums, for grouping decision sources and for grouping override actions.
 */
namespace Pelrenor.Domain;

public enum CadGroupingDecisionSource
{
    Automatic,
    Manual,
    FallbackSingle
}

public enum CadGroupingOverrideAction
{
    Merge,
    KeepSeparate
}
