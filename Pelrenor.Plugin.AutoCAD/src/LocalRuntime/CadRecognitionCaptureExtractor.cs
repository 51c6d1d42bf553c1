/*
 * Captures the model-space entities that lie inside a query window into one recognition capture
 * DTO, with per-member geometry, styling and fingerprints. Capture opens a single read transaction
 * and walks every model-space object. Each object goes through bounds resolution, window,
 * visibility and type filters, and then ReadMember, and gets a coded diagnostic wherever it drops
 * out. When native extents fail for a hatch, bounds are rebuilt from its polyline loops through
 * ReadHatchGeometry and HatchBounds, and that geometry is reused for the member. Members and
 * diagnostics are sorted by handle before the source fingerprint and final validation run. Limits
 * of 5000 members, 5000 diagnostics and 100000 vertices abort the whole capture with
 * ArgumentException instead of truncating it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// Holds no fields, so one instance can serve any number of captures; all working state lives in
/// locals and the returned DTO.
/// </summary>
internal sealed class CadRecognitionCaptureExtractor
{
    /// <summary>
    /// Entities whose handle string appears in generatedTargetHandles are skipped silently, with no
    /// diagnostic, so callers must pass handles in the same Handle.ToString() form.
    /// </summary>
    public CadRecognitionCaptureDto Capture(
        Database database,
        string drawingIdentity,
        string drawingInstanceId,
        long activationEpoch,
        string regionId,
        CadBounds3Dto window,
        System.Threading.CancellationToken cancellationToken,
        IReadOnlyCollection<string>? generatedTargetHandles = null)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        CadRecognitionCaptureValidation.Bounds(window, true);
        // TileMode is false while a layout tab is active, and capture refuses to run there.
        if (!database.TileMode) throw new NotSupportedException("散线采集首版请在模型选项卡操作。");
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = database.TransactionManager.StartTransaction();
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)transaction.GetObject(
            table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        // Even on the model tab the current space must be model space itself, for example not a
        // viewport's paper space.
        if (database.CurrentSpaceId != model.ObjectId) throw new NotSupportedException("散线采集只支持当前模型空间。");
        // A fresh GUID in "N" format (32 hex digits, no hyphens) gives each call its own
        // CaptureId, and the window is deep-copied so later changes to the caller's object cannot
        // alter the capture.
        var capture = new CadRecognitionCaptureDto
        {
            ToolSha256 = ToolFingerprint(),
            CaptureId = "capture_" + Guid.NewGuid().ToString("N"),
            RegionId = regionId,
            DrawingIdentity = drawingIdentity,
            DrawingInstanceId = drawingInstanceId,
            ActivationEpoch = activationEpoch,
            OwnerHandle = model.Handle.ToString(),
            CapturedAt = DateTimeOffset.UtcNow,
            Window = CopyBounds(window)
        };
        // Running total across all accepted members, checked after each one against the 100000
        // limit.
        var vertexCount = 0;
        foreach (ObjectId id in model)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!id.IsValid || id.IsErased) continue;
            var entity = (Entity)transaction.GetObject(id, OpenMode.ForRead);
            // Generated targets are excluded before any bounds or diagnostic work.
            if (generatedTargetHandles is not null &&
                generatedTargetHandles.Contains(entity.Handle.ToString())) continue;
            // Stays "native" unless the hatch loop fallback below supplies the bounds.
            string boundsSource = "native";
            // Set only by the fallback path and handed to ReadMember, so those hatch loops are not
            // read a second time.
            CadRecognitionGeometryDto? hatchGeometry = null;
            CadBounds3Dto bounds;
            try
            {
                // Exact type match, so subclasses of Hatch are not treated as hatches. An empty
                // hatch is recorded as empty_geometry with its loop types and skipped before
                // GeometricExtents is tried.
                if (entity.GetType() == typeof(Hatch) &&
                    IsEmptyHatch((Hatch)entity, cancellationToken, out var emptyLoopTypes))
                {
                    AddDiagnostic(
                        capture,
                        entity,
                        "empty_geometry",
                        null,
                        emptyLoopTypes);
                    continue;
                }
                // Any AutoCAD or argument failure from the extents read or the bounds check drops
                // into the catch below.
                var extents = entity.GeometricExtents;
                bounds = new CadBounds3Dto
                {
                    Min = Point(extents.MinPoint),
                    Max = Point(extents.MaxPoint)
                };
                CadRecognitionCaptureValidation.Bounds(bounds, false);
            }
            catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception ||
                ex is ArgumentException)
            {
                try
                {
                    // Only hatches get a second attempt; every other type throws at once and ends
                    // up as bounds_unavailable.
                    if (entity.GetType() != typeof(Hatch)) throw new NotSupportedException();
                    hatchGeometry = ReadHatchGeometry(
                        (Hatch)entity, cancellationToken);
                    bounds = HatchBounds(hatchGeometry);
                    CadRecognitionCaptureValidation.Bounds(bounds, false);
                    // Records that the bounds came from the rebuilt loops rather than the entity's
                    // own extents.
                    boundsSource = "hatch_loops_native_polyline";
                }
                catch (Exception ex2) when (ex2 is Autodesk.AutoCAD.Runtime.Exception ||
                    ex2 is ArgumentException || ex2 is NotSupportedException)
                {
                    // No bounds could be established, so the diagnostic carries none.
                    AddDiagnostic(
                        capture,
                        entity,
                        "bounds_unavailable",
                        null);
                    continue;
                }
            }
            // Entities entirely outside the window are dropped with no diagnostic. The checks
            // below run in a fixed order and the first one that fails wins, so a hidden entity
            // that also crosses the boundary is reported only as hidden.
            if (!CadRecognitionCaptureValidation.Intersects(window, bounds)) continue;
            var layer = (LayerTableRecord)transaction.GetObject(entity.LayerId, OpenMode.ForRead);
            // Hidden means the entity itself is invisible or its layer is off or frozen.
            if (!entity.Visible || layer.IsOff || layer.IsFrozen)
            {
                AddDiagnostic(capture, entity, "hidden", bounds);
                continue;
            }
            // The entity must lie wholly inside the window; partial overlap is reported, not
            // captured.
            if (!CadRecognitionCaptureValidation.Contains(window, bounds))
            {
                AddDiagnostic(capture, entity, "crosses_boundary", bounds);
                continue;
            }
            if (!IsSupported(entity))
            {
                AddDiagnostic(capture, entity, "unsupported_type", bounds);
                continue;
            }
            // Checked before reading the next qualifying entity, so a capture holds at most 5000
            // members and the 5001st aborts it.
            if (capture.Members.Count == 5000)
                throw new ArgumentException("采集对象超过上限，请缩小选区。");
            CadRecognitionCaptureMemberDto member;
            try
            {
                member = ReadMember(
                    entity, layer, bounds, boundsSource, hatchGeometry,
                    transaction, drawingIdentity, cancellationToken);
                // A read or validation failure becomes a geometry_invalid diagnostic instead of
                // aborting the capture.
                CadRecognitionCaptureValidation.ValidateMember(member);
            }
            catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception ||
                ex is ArgumentException || ex is NotSupportedException)
            {
                AddDiagnostic(capture, entity, "geometry_invalid", bounds);
                continue;
            }
            vertexCount += CadRecognitionCaptureValidation.VertexCount(member.Geometry);
            // For example, a running total of 99990 plus a 20-vertex polyline gives 100010, which
            // aborts the capture.
            if (vertexCount > 100000) throw new ArgumentException("采集顶点超过上限，请缩小选区。");
            // The member fingerprint is computed only after validation has passed and before the
            // member is added.
            member.GeometryFingerprint =
                CadRecognitionCaptureValidation.MemberFingerprint(member);
            capture.Members.Add(member);
        }
        // Ordinal comparison of hex handle strings compares characters, not numbers, so "10" (16)
        // sorts before "A" (10).
        capture.Members.Sort((left, right) => StringComparer.Ordinal.Compare(
            left.ObjectHandle, right.ObjectHandle));
        capture.Diagnostics.Sort((left, right) => StringComparer.Ordinal.Compare(
            left.ObjectHandle, right.ObjectHandle));
        // The source fingerprint is taken only after both lists are sorted.
        capture.SourceFingerprint = CadRecognitionCaptureValidation.SourceFingerprint(capture);
        CadRecognitionCaptureValidation.Validate(capture);
        return capture;
    }

    /// <summary>
    /// Hashes the whole plugin assembly file on disk on every call and returns 64 lower-case hex
    /// characters, so any rebuilt assembly yields a different value.
    /// </summary>
    private static string ToolFingerprint()
    {
        var assemblyPath = typeof(CadRecognitionCaptureExtractor).Assembly.Location;
        using var stream = File.OpenRead(assemblyPath);
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Exact runtime type comparison, so classes derived from these types fall through to
    /// unsupported_type.
    /// </summary>
    private static bool IsSupported(Entity value) =>
        value.GetType() == typeof(Line) || value.GetType() == typeof(Polyline) ||
        value.GetType() == typeof(Polyline2d) || value.GetType() == typeof(Arc) ||
        value.GetType() == typeof(Circle) || value.GetType() == typeof(Ellipse) ||
        value.GetType() == typeof(Hatch);

    /// <summary>
    /// Builds one member from the entity, its layer and the layer's linetype record, keeping entity
    /// and layer values side by side so ByLayer resolution is left to the consumer. Colors are
    /// packed as 0xRRGGBB; for example, red 255, green 128 and blue 0 give 16711680 + 32768 + 0 =
    /// 16744448. Geometry already read by the hatch fallback is reused; otherwise ReadGeometry
    /// reads it.
    /// </summary>
    private static CadRecognitionCaptureMemberDto ReadMember(
        Entity entity,
        LayerTableRecord layer,
        CadBounds3Dto bounds,
        string boundsSource,
        CadRecognitionGeometryDto? geometry,
        Transaction transaction,
        string drawingIdentity,
        System.Threading.CancellationToken token)
    {
        // Both color objects are disposed once the DTO has been built.
        using var entityColor = entity.Color;
        using var layerColor = layer.Color;
        var linetype = (LinetypeTableRecord)transaction.GetObject(
            layer.LinetypeObjectId, OpenMode.ForRead);
        return new CadRecognitionCaptureMemberDto
        {
            MemberId = CadRecognitionCaptureValidation.MemberId(
                drawingIdentity, entity.Handle.ToString()),
            ObjectHandle = entity.Handle.ToString(),
            ObjectType = entity.GetType().Name,
            OwnerHandle = entity.OwnerId.Handle.ToString(),
            LayerName = layer.Name,
            LayerLocked = layer.IsLocked,
            LayerVisible = !layer.IsOff && !layer.IsFrozen,
            Visible = entity.Visible,
            ColorMethod = (int)entityColor.ColorMethod,
            ColorIndex = (int)entityColor.ColorIndex,
            ColorRgb = entityColor.Red << 16 | entityColor.Green << 8 | entityColor.Blue,
            LayerColorMethod = (int)layerColor.ColorMethod,
            LayerColorIndex = (int)layerColor.ColorIndex,
            LayerColorRgb = layerColor.Red << 16 | layerColor.Green << 8 | layerColor.Blue,
            LinetypeName = entity.Linetype,
            LayerLinetypeName = linetype.Name,
            LinetypeScale = entity.LinetypeScale,
            LineWeight = (int)entity.LineWeight,
            LayerLineWeight = (int)layer.LineWeight,
            Bounds = bounds,
            BoundsSource = boundsSource,
            Geometry = geometry ?? ReadGeometry(entity, transaction, token),
        };
    }

    /// <summary>
    /// Maps each supported entity type to a geometry DTO. It shares the 100000 per-object vertex
    /// limit and passes unsupported shapes out as exceptions, which Capture turns into
    /// geometry_invalid.
    /// </summary>
    private static CadRecognitionGeometryDto ReadGeometry(
        Entity entity, Transaction transaction, System.Threading.CancellationToken token)
    {
        switch (entity)
        {
            case Line line: return new CadRecognitionGeometryDto
            {
                Kind = "line", Normal = Point(line.Normal), Thickness = line.Thickness,
                Vertices = new() { new() { Point = Point(line.StartPoint) },
                    new() { Point = Point(line.EndPoint) } },
            };
            case Polyline polyline:
            {
                // Rejects oversized lightweight polylines before reading any vertex.
                if (polyline.NumberOfVertices > 100000) throw new ArgumentException("Too many vertices.");
                var dto = new CadRecognitionGeometryDto
                {
                    Kind = "polyline", Normal = Point(polyline.Normal),
                    Closed = polyline.Closed, Elevation = polyline.Elevation,
                    Thickness = polyline.Thickness,
                    ConstantWidth = ReadConstantWidth(polyline),
                    LinetypeGenerationOn = polyline.Plinegen
                };
                // Each vertex keeps its bulge and start and end widths, so arc segments and tapers
                // survive the capture.
                for (var index = 0; index < polyline.NumberOfVertices; index++)
                {
                    token.ThrowIfCancellationRequested();
                    dto.Vertices.Add(new CadRecognitionVertexDto
                    {
                        Point = Point(polyline.GetPoint3dAt(index)),
                        Bulge = polyline.GetBulgeAt(index),
                        StartWidth = polyline.GetStartWidthAt(index),
                        EndWidth = polyline.GetEndWidthAt(index)
                    });
                }
                return dto;
            }
            case Polyline2d polyline:
            {
                // Only simple 2D polylines are read; fitted and spline-fit types are rejected.
                if (polyline.PolyType != Poly2dType.SimplePoly) throw new NotSupportedException("Fitted polyline is unsupported.");
                // Only polylines with a Z-axis normal and zero elevation are accepted, so vertex
                // positions can be stored without an OCS transform.
                if (polyline.Normal != Vector3d.ZAxis || polyline.Elevation != 0.0)
                    throw new NotSupportedException("Polyline2d OCS is unsupported.");
                var result = new CadRecognitionGeometryDto
                {
                    Kind = "polyline", Normal = Point(polyline.Normal),
                    Closed = polyline.Closed, Elevation = polyline.Elevation,
                    Thickness = polyline.Thickness,
                    PolylineType = polyline.PolyType.ToString(),
                    LinetypeGenerationOn = polyline.LinetypeGenerationOn,
                    DefaultStartWidth = polyline.DefaultStartWidth,
                    DefaultEndWidth = polyline.DefaultEndWidth
                };
                // Vertex2d records are separate database objects and must be opened through the
                // same transaction.
                foreach (ObjectId id in polyline)
                {
                    token.ThrowIfCancellationRequested();
                    // The 100001st vertex throws, so at most 100000 are read.
                    if (result.Vertices.Count == 100000)
                        throw new ArgumentException("Too many vertices.");
                    var vertex = (Vertex2d)transaction.GetObject(id, OpenMode.ForRead);
                    result.Vertices.Add(new CadRecognitionVertexDto
                    {
                        Point = Point(vertex.Position), Bulge = vertex.Bulge,
                        StartWidth = vertex.StartWidth, EndWidth = vertex.EndWidth,
                    });
                }
                return result;
            }
            case Arc arc: return new CadRecognitionGeometryDto
            {
                Kind = "arc", Center = Point(arc.Center), Radius = arc.Radius,
                StartAngle = arc.StartAngle, EndAngle = arc.EndAngle,
                Normal = Point(arc.Normal), Thickness = arc.Thickness,
            };
            case Circle circle: return new CadRecognitionGeometryDto
            {
                Kind = "circle", Center = Point(circle.Center), Radius = circle.Radius,
                Normal = Point(circle.Normal), Thickness = circle.Thickness,
            };
            // Ellipse arcs are stored by start and end parameter, not angle, and no thickness is
            // recorded.
            case Ellipse ellipse: return new CadRecognitionGeometryDto
            {
                Kind = "ellipse", Center = Point(ellipse.Center),
                MajorAxis = Point(ellipse.MajorAxis), RadiusRatio = ellipse.RadiusRatio,
                StartParameter = ellipse.StartParam, EndParameter = ellipse.EndParam,
                Normal = Point(ellipse.Normal),
            };
            case Hatch hatch: return ReadHatchGeometry(hatch, token);
            default: throw new NotSupportedException("Capture geometry is unsupported.");
        }
    }

    /// <summary>
    /// Reports true only for a non-associative hatch with no associated objects in which every loop
    /// is empty, and collects the loop types along the way. A hatch with zero loops also counts as
    /// empty. On false the list is partial and is not used. Over 1024 loops throws
    /// ArgumentException, which in Capture leads to the loop fallback and then to
    /// bounds_unavailable.
    /// </summary>
    private static bool IsEmptyHatch(
        Hatch hatch,
        System.Threading.CancellationToken token,
        out List<int> loopTypes)
    {
        loopTypes = new List<int>();
        if (hatch.NumberOfLoops > 1024)
            throw new ArgumentException("Too many hatch loops.");
        if (hatch.Associative) return false;
        // The returned id collection is disposed at the end of the method.
        using var associated = hatch.GetAssociatedObjectIds();
        if (associated.Count != 0) return false;
        for (var loopIndex = 0; loopIndex < hatch.NumberOfLoops; loopIndex++)
        {
            token.ThrowIfCancellationRequested();
            var loop = hatch.GetLoopAt(loopIndex);
            // Polyline loops are judged by vertex count and other loops by curve count.
            if (loop.IsPolyline
                ? loop.Polyline.Count != 0
                : loop.Curves.Count != 0)
            {
                return false;
            }
            loopTypes.Add((int)loop.LoopType);
        }
        return true;
    }

    /// <summary>
    /// Accepts only solid-fill hatches with a Z-axis normal, zero elevation, at most 1024 loops and
    /// polyline loops only. Vertices are kept as X, Y and bulge, with Z left unset.
    /// </summary>
    private static CadRecognitionGeometryDto ReadHatchGeometry(
        Hatch hatch,
        System.Threading.CancellationToken token)
    {
        if (!hatch.IsSolidFill || hatch.Normal != Vector3d.ZAxis ||
            hatch.Elevation != 0.0 || hatch.NumberOfLoops > 1024)
            throw new NotSupportedException("Only flat solid polyline hatch loops are supported.");
        var result = new CadRecognitionGeometryDto
        {
            Kind = "hatch",
            Normal = Point(hatch.Normal),
            Elevation = hatch.Elevation,
            PatternName = hatch.PatternName,
            SolidFill = hatch.IsSolidFill,
            Associative = hatch.Associative,
            HatchStyle = (int)hatch.HatchStyle
        };
        var count = 0;
        for (var loopIndex = 0; loopIndex < hatch.NumberOfLoops; loopIndex++)
        {
            token.ThrowIfCancellationRequested();
            var loop = hatch.GetLoopAt(loopIndex);
            if (!loop.IsPolyline) throw new NotSupportedException("Curve hatch loops are unsupported.");
            var dto = new CadRecognitionHatchLoopDto { LoopType = (int)loop.LoopType };
            foreach (BulgeVertex vertex in loop.Polyline)
            {
                token.ThrowIfCancellationRequested();
                // The counter runs across all loops, so the 100000 limit applies to the whole
                // hatch.
                if (++count > 100000)
                    throw new ArgumentException("Too many hatch vertices.");
                dto.Vertices.Add(new CadRecognitionVertexDto
                {
                    Point = new CadVector3Dto { X = vertex.Vertex.X, Y = vertex.Vertex.Y },
                    Bulge = vertex.Bulge
                });
            }
            result.HatchLoops.Add(dto);
        }
        // Loops that exist but contain no vertices at all still make the hatch unreadable.
        if (count == 0) throw new NotSupportedException("Hatch has no readable boundary vertices.");
        return result;
    }

    /// <summary>
    /// Rebuilds each loop as a temporary closed lightweight polyline so AutoCAD computes extents
    /// that include bulged arc segments, then unions the per-loop results. Empty loops are skipped,
    /// single-vertex loops are rejected, and it throws if no loop contributes.
    /// </summary>
    internal static CadBounds3Dto HatchBounds(CadRecognitionGeometryDto geometry)
    {
        Extents3d? extents = null;
        foreach (var loop in geometry.HatchLoops)
        {
            if (loop.Vertices.Count == 0) continue;
            if (loop.Vertices.Count < 2) throw new NotSupportedException("Hatch loop is incomplete.");
            // The polyline never enters the database and is disposed after each loop.
            using var polyline = new Polyline();
            for (var i = 0; i < loop.Vertices.Count; i++)
            {
                var vertex = loop.Vertices[i];
                polyline.AddVertexAt(
                    i,
                    new Point2d(vertex.Point.X, vertex.Point.Y),
                    vertex.Bulge,
                    0.0,
                    0.0);
            }
            // Closing it makes the last segment, including the last vertex's bulge, count toward
            // the extents.
            polyline.Closed = true;
            var value = polyline.GeometricExtents;
            // Extents3d is a struct, so the union is made on a copy and has to be written back, or
            // it would be lost.
            if (extents is { } current)
            {
                current.AddExtents(value);
                extents = current;
            }
            else extents = value;
        }
        if (extents is not { } valid)
            throw new NotSupportedException("Hatch bounds cannot be established.");
        return new CadBounds3Dto { Min = Point(valid.MinPoint), Max = Point(valid.MaxPoint) };
    }

    /// <summary>
    /// If reading ConstantWidth fails with InvalidInput, the width is reported as null instead of
    /// failing the member; other errors still propagate.
    /// </summary>
    private static double? ReadConstantWidth(Polyline polyline)
    {
        try { return polyline.ConstantWidth; }
        catch (Autodesk.AutoCAD.Runtime.Exception ex) when (
            ex.ErrorStatus == Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput) { return null; }
    }

    /// <summary>
    /// Appends one diagnostic with its blocking flag taken from the validation helper. For
    /// empty_geometry it records the associative flag as false and the associated object count as
    /// zero, the conditions IsEmptyHatch required; for other codes those fields are null.
    /// </summary>
    private static void AddDiagnostic(
        CadRecognitionCaptureDto capture,
        Entity entity,
        string code,
        CadBounds3Dto? bounds,
        List<int>? emptyLoopTypes = null)
    {
        // Capped at 5000 diagnostics; one more throws ArgumentException instead of being dropped.
        if (capture.Diagnostics.Count == 5000)
            throw new ArgumentException("区域诊断超过上限，请缩小选区。");
        var blocking = CadRecognitionCaptureValidation.IsBlocking(code);
        capture.Diagnostics.Add(new CadRecognitionCaptureDiagnosticDto
        {
            Code = code,
            ObjectHandle = entity.Handle.ToString(),
            ObjectType = entity.GetType().Name,
            Blocking = blocking,
            Bounds = bounds,
            EmptyHatchLoopTypes = emptyLoopTypes ?? new List<int>(),
            EmptyHatchAssociative = code == "empty_geometry"
                ? false : null,
            EmptyHatchAssociatedObjectCount = code == "empty_geometry"
                ? 0 : null,
        });
    }

    private static CadVector3Dto Point(Point3d point) => new()
    { X = point.X, Y = point.Y, Z = point.Z };

    private static CadVector3Dto Point(Vector3d point) => new()
    { X = point.X, Y = point.Y, Z = point.Z };

    /// <summary>
    /// Deep copy, so the capture shares no vector objects with the caller's window.
    /// </summary>
    private static CadBounds3Dto CopyBounds(CadBounds3Dto bounds) => new()
    {
        Min = new() { X = bounds.Min.X, Y = bounds.Min.Y, Z = bounds.Min.Z },
        Max = new() { X = bounds.Max.X, Y = bounds.Max.Y, Z = bounds.Max.Z },
    };
}
