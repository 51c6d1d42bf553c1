using System.Reflection;

namespace Pelrenor.Core.Documents;

/// <summary>
/// One CAD text object as extracted: identity, placement, style and text. Placeholders list the
/// format tokens that NormalizedText carries in place of the raw codes.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record CadTextEntity(
    string EntityId,
    string ObjectHandle,
    string ObjectType,
    string Space,
    string LayoutName,
    LayerSnapshot Layer,
    AnchorSnapshot Anchor,
    BoundingBoxSnapshot BoundingBox,
    TextStyleSnapshot Style,
    string SourceText,
    string NormalizedText,
    IReadOnlyList<PlaceholderToken> Placeholders);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record LayerSnapshot(string Name, string Color, bool Locked, bool Visible);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record AnchorSnapshot(double X, double Y, double Z, double Rotation, double[] Normal);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record BoundingBoxSnapshot(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record TextStyleSnapshot(string Font, double Height, double WidthFactor, string Color, string Alignment);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record DrawingSnapshot(string FileName, string FilePathHash, string Host, string Layout);

/// <summary>
/// A protected piece of CAD formatting: OriginalText is the raw code, NormalizedText the token that
/// stands for it in the text sent to translation.
/// </summary>
[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record PlaceholderToken(string Kind, string OriginalText, string NormalizedText);
