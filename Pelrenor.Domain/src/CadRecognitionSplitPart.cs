/*
 * Represents one validated piece of split text with its own bounds and angle. Instances can only
 * be made through Create, which checks the id and geometry before building one.
 */
namespace Pelrenor.Domain;

public sealed class CadRecognitionSplitPart
{
    private CadRecognitionSplitPart(
        string id,
        string text,
        CadBounds3 bounds,
        double angleDegrees)
    {
        Id = id;
        Text = text;
        Bounds = bounds;
        AngleDegrees = angleDegrees;
    }

    public string Id { get; }
    public string Text { get; }
    public CadBounds3 Bounds { get; }
    public double AngleDegrees { get; }

    public static CadRecognitionSplitPart Create(
        string id,
        string text,
        CadBounds3 bounds,
        double angleDegrees)
    {
        CadRecognitionGuard.Id(id, nameof(id));
        CadRecognitionGuard.Geometry(bounds, angleDegrees);
        // The stored text is whatever the guard's SourceText returns.
        return new CadRecognitionSplitPart(
            id,
            CadRecognitionGuard.SourceText(text),
            bounds,
            angleDegrees);
    }
}
