/*
 * Declares a three-value writeback item outcome enum and one writeback mode string.
 */
namespace Pelrenor.Domain;

public enum CadWritebackItemOutcome
{
    Applied,
    Skipped,
    Failed
}

public static class CadWritebackModes
{
    public const string CloneToLayer = "clone_to_layer";
}
