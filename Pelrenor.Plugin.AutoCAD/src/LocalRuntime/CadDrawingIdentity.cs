using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// Stable identities for a saved drawing and its text objects. Every value is lowercase SHA-256
/// hex (or a fixed prefix plus a slice of it), so it survives restarts and compares ordinally with
/// the values stored in the drawing's binding, the LocalHost and the persisted manifests.
/// </summary>
internal static class CadDrawingIdentity
{
    /// <summary>
    /// Hashes the full path, case-folded, because AutoCAD drawing paths are case-insensitive;
    /// the same file opened as "C:\A.dwg" and "c:\a.dwg" is the same drawing.
    /// </summary>
    public static string ComputePathHash(string path) =>
        Sha256(Path.GetFullPath(path.Trim()).ToLowerInvariant());

    public static string ComputeTextFingerprint(string text) => Sha256(text);

    /// <summary>
    /// Each value is length-prefixed before hashing, so ("ab", "c") and ("a", "bc") differ.
    /// </summary>
    public static string ComputeCompositeFingerprint(IEnumerable<string> values)
    {
        var payload = new StringBuilder();
        foreach (var value in values)
        {
            var text = value ?? string.Empty;
            payload.Append(text.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(text);
        }

        return Sha256(payload.ToString());
    }

    public static string CreateSourceId(string drawingIdentity, string handle) =>
        "cad_source_" + ComputeCompositeFingerprint([drawingIdentity, NormalizeHandle(handle)])[..32];

    public static string CreateUnitId(string drawingIdentity, string handle) =>
        "cad_unit_" + ComputeCompositeFingerprint([drawingIdentity, NormalizeHandle(handle)])[..32];

    /// <summary>
    /// Handles are hex; "1a" and "1A" name the same object.
    /// </summary>
    private static string NormalizeHandle(string handle) => handle.Trim().ToUpperInvariant();

    private static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
