/*
 * Holds the three fingerprints that together identify one layout source entity.
 */
namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal sealed record CadLayoutIdentity(
    string SourceFingerprint,
    string StyleFingerprint,
    string GeometryFingerprint);
