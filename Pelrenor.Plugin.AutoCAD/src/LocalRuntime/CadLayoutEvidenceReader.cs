/*
 * Opens a DBText or MText entity by its hex handle inside the caller's transaction and reduces it
 * to three fingerprints: source text, style and geometry. Each fingerprint is built from a list of
 * strings passed to CadDrawingIdentity. The geometry fingerprint also folds in a summary of every
 * other entity in the same owner block, so moving or restyling a neighbour changes it.
 */
using System.Globalization;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class CadLayoutEvidenceReader
{
    public static void EnsureSupportedProbeHost() => AutoCadHostSupport.EnsureBusinessWorkspaceSupported();

    public static Entity OpenSource(Database database, Transaction transaction, string sourceHandle)
    {
        // The handle string is parsed as hex, so "2A" becomes handle 42. A parse failure and an
        // unknown handle give the same error.
        if (!long.TryParse(sourceHandle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rawHandle)
            || !database.TryGetObjectId(new Handle(rawHandle), out var id))
        {
            throw new InvalidOperationException("CAD layout source is missing.");
        }
        // Erased objects are not opened. An object that is not an Entity gets the same "missing"
        // error.
        return transaction.GetObject(id, OpenMode.ForRead, false) as Entity
            ?? throw new InvalidOperationException("CAD layout source is missing.");
    }

    public static CadLayoutIdentity ReadIdentity(Entity source, Transaction transaction)
        => new(
            ReadSourceFingerprint(source),
            ComputeStyleFingerprint(source, transaction),
            ComputeGeometryFingerprint(source, transaction));

    public static string ReadSourceFingerprint(Entity source)
    {
        // Any entity type other than DBText or MText is rejected here, before any fingerprinting.
        var raw = source switch
        {
            DBText text => text.TextString,
            MText mText => mText.Contents,
            _ => throw new InvalidOperationException("CAD layout source type is unsupported.")
        };
        // The fingerprint is taken over the NormalizedText that Extract returns, not over the raw
        // string.
        return CadDrawingIdentity.ComputeTextFingerprint(
            CadProtectedContentCodec.Extract(source.GetType().Name, raw).NormalizedText);
    }

    public static string ComputeStyleFingerprint(Entity source, Transaction transaction)
    {
        // Layer off, frozen, locked and plottable states are part of the style. Toggling any of
        // them changes this fingerprint even when the entity itself is unchanged.
        var layer = transaction.GetObject(source.LayerId, OpenMode.ForRead) as LayerTableRecord
            ?? throw new InvalidOperationException("CAD source layer is unavailable.");
        var values = new List<string>
        {
            source.GetType().Name,
            source.Layer,
            source.Color.ToString(),
            source.Visible ? "visible" : "hidden",
            layer.IsOff ? "layer_off" : "layer_on",
            layer.IsFrozen ? "layer_frozen" : "layer_thawed",
            layer.IsLocked ? "layer_locked" : "layer_unlocked",
            layer.IsPlottable ? "layer_plottable" : "layer_nonplottable"
        };
        switch (source)
        {
            case DBText text:
                // An entity with no text style contributes an empty string here, so the list keeps
                // the same length and position.
                values.Add(text.TextStyleId.IsNull ? string.Empty : text.TextStyleId.Handle.ToString());
                values.Add(text.TextStyleName);
                values.Add(Number(text.Height));
                values.Add(Number(text.WidthFactor));
                values.Add(Number(text.Oblique));
                values.Add(text.HorizontalMode.ToString());
                values.Add(text.VerticalMode.ToString());
                break;
            // MText contributes box width, attachment and line spacing instead of DBText's width
            // factor, oblique angle and alignment modes.
            case MText mText:
                values.Add(mText.TextStyleId.IsNull ? string.Empty : mText.TextStyleId.Handle.ToString());
                values.Add(mText.TextStyleName);
                values.Add(Number(mText.TextHeight));
                values.Add(Number(mText.Width));
                values.Add(mText.Attachment.ToString());
                values.Add(Number(mText.LineSpacingFactor));
                break;
            default:
                throw new InvalidOperationException("CAD layout source type is unsupported.");
        }
        return CadDrawingIdentity.ComputeCompositeFingerprint(values);
    }

    public static string ComputeGeometryFingerprint(Entity source, Transaction transaction)
    {
        // Extents are read directly for the source, so an AutoCAD exception from them propagates.
        // For obstacles, the same failure becomes a marker string.
        var values = new List<string>
        {
            source.Handle.ToString(),
            source.OwnerId.IsNull ? string.Empty : source.OwnerId.Handle.ToString(),
            Number(ReadRotation(source)),
            FormatVector(ReadNormal(source)),
            FormatPoint(ReadAnchor(source)),
            FormatBounds(source.GeometricExtents)
        };
        // Sorting with ordinal comparison makes the result independent of the order in which the
        // owner block enumerates its entities.
        values.AddRange(ReadObstacleSummaries(source, transaction).OrderBy(value => value, StringComparer.Ordinal));
        var recognizedSourceOrigin = CadRecognizedSourceOriginProof.Read(source, transaction);
        // The origin proof is added only when one is present, so an entity without one hashes over
        // one fewer entry.
        if (recognizedSourceOrigin is not null)
        {
            values.Add("recognized_source_origin:" + recognizedSourceOrigin.Sha256);
        }
        return CadDrawingIdentity.ComputeCompositeFingerprint(values);
    }

    /// <summary>
    /// Visits every Entity in the source's owner block except the source itself and skips
    /// non-entity objects. Each one becomes a pipe-joined line of handle, type, layer name,
    /// visibility, layer state and bounds.
    /// </summary>
    private static IReadOnlyList<string> ReadObstacleSummaries(Entity source, Transaction transaction)
    {
        var owner = transaction.GetObject(source.OwnerId, OpenMode.ForRead) as BlockTableRecord
                    ?? throw new InvalidOperationException("Layout probe source owner is unsupported.");
        var summaries = new List<string>();
        foreach (var id in owner)
        {
            if (id == source.ObjectId) continue;
            if (transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity) continue;
            var layer = transaction.GetObject(entity.LayerId, OpenMode.ForRead) as LayerTableRecord
                        ?? throw new InvalidOperationException("CAD obstacle layer is unavailable.");
            summaries.Add(string.Join("|",
                entity.Handle.ToString(),
                entity.GetType().Name,
                entity.Layer,
                entity.Visible ? "visible" : "hidden",
                layer.IsOff ? "layer_off" : "layer_on",
                layer.IsFrozen ? "layer_frozen" : "layer_thawed",
                layer.IsLocked ? "layer_locked" : "layer_unlocked",
                layer.IsPlottable ? "layer_plottable" : "layer_nonplottable",
                FormatBoundsOrMissing(entity)));
        }
        return summaries;
    }

    /// <summary>
    /// Types other than DBText and MText fall back to the origin, the Z axis and zero rotation, so
    /// these helpers never throw.
    /// </summary>
    public static Point3d ReadAnchor(Entity entity) => entity switch
    {
        DBText text => text.Position,
        MText mText => mText.Location,
        _ => Point3d.Origin
    };

    private static Vector3d ReadNormal(Entity entity) => entity switch
    {
        DBText text => text.Normal,
        MText mText => mText.Normal,
        _ => Vector3d.ZAxis
    };

    public static double ReadRotation(Entity entity) => entity switch
    {
        DBText text => text.Rotation,
        MText mText => mText.Rotation,
        _ => 0.0
    };

    /// <summary>
    /// Some entities have no computable extents. They are recorded as bounds_unavailable so one of
    /// them does not abort the whole summary.
    /// </summary>
    private static string FormatBoundsOrMissing(Entity entity)
    {
        try { return FormatBounds(entity.GeometricExtents); }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return "bounds_unavailable"; }
    }

    private static string FormatBounds(Extents3d value)
        => FormatPoint(value.MinPoint) + ";" + FormatPoint(value.MaxPoint);

    private static string FormatPoint(Point3d value)
        => Number(value.X) + "," + Number(value.Y) + "," + Number(value.Z);

    private static string FormatVector(Vector3d value)
        => Number(value.X) + "," + Number(value.Y) + "," + Number(value.Z);

    /// <summary>
    /// The round-trip format keeps every bit of the double, so tiny moves change the fingerprint.
    /// Invariant culture keeps 2.5 as "2.5" rather than "2,5", which would clash with the comma
    /// separating coordinates.
    /// </summary>
    private static string Number(double value)
        => value.ToString("R", CultureInfo.InvariantCulture);
}
