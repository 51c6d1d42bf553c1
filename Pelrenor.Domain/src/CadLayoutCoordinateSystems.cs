/*
 * Defines one versioned string identifier for a layout coordinate system.
 */
namespace Pelrenor.Domain;

public static class CadLayoutCoordinateSystems
{
    public const string SourceTextLocalV1 = "source_text_local.v1";
}
