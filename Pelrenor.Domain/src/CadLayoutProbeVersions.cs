/*
 * Lists the two accepted probe version strings; IsSupported matches either one exactly,
 * case-sensitive.
 */
namespace Pelrenor.Domain;

public static class CadLayoutProbeVersions
{
    public const string AutoCad2026V3 = "autocad-2026.v3";
    public const string AutoCad2026V4 = "autocad-2026.v4";

    public static bool IsSupported(string value) =>
        value == AutoCad2026V3 || value == AutoCad2026V4;
}
