/*
 * Measures whether a target entity fits near a source text in the source text's rotated local
 * frame, where text-aligned boxes become axis-aligned. Analyze builds the world-to-local matrix,
 * transforms the target's extents, and collects visible sibling entities of the source's owner
 * block as obstacles, with straight geometry pre-split into local segments. It looks for an
 * enclosing cell, trying table cells first and then line and polyline segments, and then sorts
 * each obstacle into non-blocking recognized source geometry, an ignored cell boundary, or a
 * blocking overlap. All entity reads go through the caller's transaction, which must stay open for
 * the call.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// 在当前本地 CAD 文档内，将目标边界投影到源文字的局部坐标。
/// 源文字的插入点和旋转构成局部坐标系。
/// </summary>
internal static class CadNativeLayoutGeometry
{
    /// <summary>
    /// When origin is given, its member handles are never used as cell boundaries and are reported
    /// as non-blocking evidence rather than tested; without it every obstacle is tested.
    /// </summary>
    public static CadNativeLayoutGeometryResult Analyze(
        Entity source,
        Entity target,
        Transaction transaction,
        Extents3d targetWorldBounds,
        double textHeight,
        CadRecognizedSourceOriginProof? origin = null)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (target == null) throw new ArgumentNullException(nameof(target));
        if (transaction == null) throw new ArgumentNullException(nameof(transaction));
        if (!IsFinite(textHeight) || textHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(textHeight));

        var worldToLocal = BuildWorldToSourceText(source);
        var candidateBounds = ReadTransformedBounds(target, worldToLocal);
        var candidateLocal = ToLocalRect(candidateBounds);
        var obstacles = ReadVisibleObstacles(source, target, transaction, worldToLocal);
        // Handles are matched ordinally here, while cell boundary and table ids below are matched
        // ignoring case.
        var recognizedOwnership = new HashSet<string>(
            origin?.MemberHandles ?? Array.Empty<string>(),
            StringComparer.Ordinal);
        var boundarySegments = obstacles
            .Where(item => item.UsesLinearSegments)
            .Where(item => !recognizedOwnership.Contains(item.Handle))
            .SelectMany(item => item.Segments)
            .ToArray();
        // Both searches run, but a table cell match takes precedence over the segment-built cell.
        var cellMatch = FindAutoCadTableCell(
            obstacles, candidateLocal, targetWorldBounds, worldToLocal, textHeight);
        var genericCell = CadLocalGeometry.FindEnclosingRectangularCell(
            boundarySegments, candidateLocal, textHeight);
        var cellRegion = cellMatch?.Region ?? genericCell;
        // Ids of the segments or table cell forming the region; these bound the space rather than
        // obstruct it, so the collision loop skips them.
        var cellIds = cellRegion?.BoundaryIds.ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // When a table cell matched, the whole table entity is skipped, because its lines form the
        // region itself.
        var ownedTableIds = cellMatch == null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(new[] { cellMatch.TableHandle }, StringComparer.OrdinalIgnoreCase);
        // Example: textHeight 2.5 gives a clearance of 0.05 around the candidate for segment
        // tests.
        var clearance = Math.Max(textHeight * 0.02, 0.000001);
        var collisions = new List<CadCollisionEvidenceDto>();
        foreach (var obstacle in obstacles)
        {
            if (recognizedOwnership.Contains(obstacle.Handle))
            {
                collisions.Add(new CadCollisionEvidenceDto
                {
                    ObstacleId = obstacle.Handle,
                    ObstacleKind = obstacle.Kind,
                    Blocking = false,
                    Reason = "verified_recognized_source_geometry",
                });
                continue;
            }

            if (ownedTableIds.Contains(obstacle.Handle)) continue;
            // Linear obstacles are tested per segment, so a polyline whose edge bounds the cell
            // can still block through its other edges.
            if (obstacle.UsesLinearSegments)
            {
                foreach (var segment in obstacle.Segments)
                {
                    if (cellIds.Contains(segment.Id)) continue;
                    if (!CadLocalGeometry.Intersects(candidateLocal, segment, clearance)) continue;
                    collisions.Add(new CadCollisionEvidenceDto
                    {
                        ObstacleId = segment.Id,
                        ObstacleKind = obstacle.Kind + ".segment",
                        Blocking = true,
                        Reason = "native_source_local_segment_overlap",
                    });
                }
                continue;
            }

            // World bounds serve only as a cheap prefilter; the local-bounds test below decides,
            // since for rotated text overlapping world boxes need not overlap locally.
            if (!Intersects2d(targetWorldBounds, obstacle.WorldBounds)) continue;
            try
            {
                var localBounds = ReadTransformedBounds(obstacle.Entity, worldToLocal);
                var obstacleLocal = ToLocalRect(localBounds);
                if (!CadLocalGeometry.Intersects(candidateLocal, obstacleLocal)) continue;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // 转换失败不能被解释为“看起来没命中”。已相交的世界边界
                // 足以保守阻断。
                collisions.Add(new CadCollisionEvidenceDto
                {
                    ObstacleId = obstacle.Handle,
                    ObstacleKind = obstacle.Kind,
                    Blocking = true,
                    Reason = "native_source_local_unavailable",
                });
                continue;
            }
            // Reached only when the local boxes overlap.
            collisions.Add(new CadCollisionEvidenceDto
            {
                ObstacleId = obstacle.Handle,
                ObstacleKind = obstacle.Kind,
                Blocking = true,
                Reason = "native_source_local_bounds_overlap",
            });
        }

        // RegionKind has three outcomes: a table cell, a cell built from segments, or no bounded
        // region; AvailableBounds reuses the candidate's Z range because the region is only 2D,
        // and Clearance is 0 without a region.
        var geometry = new CadLayoutFitEvidenceDto
        {
            CoordinateSystem = "source_text_local.v1",
            RegionKind = cellMatch != null
                ? "autocad_table_cell"
                : cellRegion != null ? "enclosing_rectangular_cell" : "owner_unbounded",
            CandidateBounds = ToDto(candidateBounds),
            AvailableBounds = cellRegion == null ? null : ToDto(
                cellRegion.Bounds, candidateBounds.MinPoint.Z, candidateBounds.MaxPoint.Z),
            Clearance = cellRegion?.Clearance ?? 0,
            BoundaryIds = cellRegion == null ? new List<string>() : cellRegion.BoundaryIds.ToList(),
        };
        return new CadNativeLayoutGeometryResult(geometry, collisions);
    }

    /// <summary>
    /// Scans every cell of every table whose world extents overlap the target, transforms each
    /// cell's extent points into the local frame and keeps the cells that form an axis-aligned box
    /// around the candidate. The smallest-area match wins, and equal areas keep the first one found
    /// because OrderBy is stable. Returns null when no cell matches.
    /// </summary>
    private static CadTableCellRegion? FindAutoCadTableCell(
        IReadOnlyList<CadNativeObstacle> obstacles,
        CadLocalRect candidateBounds,
        Extents3d targetWorldBounds,
        Matrix3d worldToLocal,
        double textHeight)
    {
        var matches = new List<CadTableCellRegion>();
        foreach (var obstacle in obstacles)
        {
            if (!(obstacle.Entity is Table table) || !Intersects2d(targetWorldBounds, obstacle.WorldBounds))
                continue;
            try
            {
                int rows = table.NumRows;
                int columns = table.NumColumns;
                for (int row = 0; row < rows; row++)
                {
                    for (int column = 0; column < columns; column++)
                    {
                        var worldPoints = new Point3dCollection();
                        table.GetCellExtents(row, column, true, worldPoints);
                        var localPoints = new List<CadLocalPoint>(worldPoints.Count);
                        foreach (Point3d point in worldPoints)
                        {
                            var local = point.TransformBy(worldToLocal);
                            localPoints.Add(new CadLocalPoint(local.X, local.Y));
                        }
                        var bounds = CadLocalGeometry.FindAxisAlignedCellBounds(
                            localPoints, candidateBounds, textHeight);
                        if (bounds == null) continue;
                        // Example: row 0, column 1 yields an id ending ":r0:c1", unique per table
                        // handle and cell.
                        string id = "table:" + obstacle.Handle + ":r" + row + ":c" + column;
                        matches.Add(new CadTableCellRegion(
                            obstacle.Handle,
                            new CadRectangularRegion(
                                bounds,
                                new[] { id },
                                Math.Max(textHeight * 0.1, 0.000001))));
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // 单个表格读取失败时跳过该表格，继续检查其余候选。
            }
        }
        return matches
            .OrderBy(match => match.Region.Bounds.Width * match.Region.Bounds.Height)
            .FirstOrDefault();
    }

    /// <summary>
    /// Matrix products apply right to left: world to the entity's ECS first, then a rotation by the
    /// negative text rotation about the anchor in ECS. The anchor stays fixed, and text-aligned
    /// directions become the local X and Y axes.
    /// </summary>
    private static Matrix3d BuildWorldToSourceText(Entity source)
    {
        var ecsToWorld = source.Ecs;
        var worldToEcs = ecsToWorld.Inverse();
        var originEcs = CadLayoutEvidenceReader.ReadAnchor(source).TransformBy(worldToEcs);
        var ecsToSourceText = Matrix3d.Rotation(
            -CadLayoutEvidenceReader.ReadRotation(source),
            Vector3d.ZAxis,
            originEcs);
        return ecsToSourceText * worldToEcs;
    }

    /// <summary>
    /// Transforms a copy rather than the entity, so the database object is left unchanged; the copy
    /// is disposed once its extents are read.
    /// </summary>
    private static Extents3d ReadTransformedBounds(Entity entity, Matrix3d transform)
    {
        using (var copy = entity.GetTransformedCopy(transform))
        {
            // 复制体的存储坐标已经进入源文字局部坐标。
            return copy.GeometricExtents;
        }
    }

    /// <summary>
    /// Walks the block record that owns the source, skipping the source, the target, hidden
    /// entities, entities on layers that are off or frozen, and entities whose extents throw.
    /// Throws InvalidOperationException when the owner is not a block table record.
    /// </summary>
    private static IReadOnlyList<CadNativeObstacle> ReadVisibleObstacles(
        Entity source, Entity target, Transaction transaction, Matrix3d worldToLocal)
    {
        var owner = transaction.GetObject(source.OwnerId, OpenMode.ForRead)
            as BlockTableRecord;
        if (owner == null) throw new InvalidOperationException("Layout probe source owner is unsupported.");
        var obstacles = new List<CadNativeObstacle>();
        foreach (ObjectId id in owner)
        {
            if (id == source.ObjectId || id == target.ObjectId) continue;
            if (!(transaction.GetObject(id, OpenMode.ForRead, false) is Entity entity) ||
                !entity.Visible) continue;
            var layer = transaction.GetObject(entity.LayerId, OpenMode.ForRead)
                as LayerTableRecord;
            if (layer == null || layer.IsOff || layer.IsFrozen) continue;
            Extents3d extents;
            try
            {
                extents = entity.GeometricExtents;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                continue;
            }
            // Segments are computed once in the local frame so that the cell search and the
            // collision loop share them.
            bool usesSegments = TryReadStraightSegments(
                entity, worldToLocal, out var segments);
            obstacles.Add(new CadNativeObstacle(
                entity,
                ((DBObject)entity).Handle.ToString(),
                entity.GetType().Name,
                extents,
                usesSegments,
                segments));
        }
        return obstacles;
    }

    /// <summary>
    /// A Line yields one segment under its handle. A Polyline yields one segment per edge, with ids
    /// "handle:index", plus the closing edge when Closed: four vertices give four segments when
    /// closed and three when open. Any arc edge drops the whole polyline back to the bounds test.
    /// </summary>
    private static bool TryReadStraightSegments(
        Entity entity, Matrix3d worldToLocal, out IReadOnlyList<CadLocalSegment> segments)
    {
        if (entity is Line line)
        {
            segments = new[]
            {
                CreateSegment(
                    ((DBObject)line).Handle.ToString(),
                    line.StartPoint,
                    line.EndPoint,
                    worldToLocal)
            };
            return true;
        }
        if (!(entity is Polyline polyline) || polyline.NumberOfVertices < 2)
        {
            segments = Array.Empty<CadLocalSegment>();
            return false;
        }
        int count = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
        var result = new List<CadLocalSegment>(count);
        for (int index = 0; index < count; index++)
        {
            // A nonzero bulge marks an arc edge, which straight segments cannot represent.
            if (Math.Abs(polyline.GetBulgeAt(index)) > 0.0000000001)
            {
                segments = Array.Empty<CadLocalSegment>();
                return false;
            }
            // The modulo wraps the closing edge of a closed polyline from the last vertex back to
            // vertex 0.
            int nextIndex = (index + 1) % polyline.NumberOfVertices;
            result.Add(CreateSegment(
                ((DBObject)polyline).Handle.ToString() + ":" + index,
                polyline.GetPoint3dAt(index),
                polyline.GetPoint3dAt(nextIndex),
                worldToLocal));
        }
        segments = result;
        return true;
    }

    /// <summary>
    /// Transforms the endpoints into the local frame and drops Z, as every later test is planar.
    /// </summary>
    private static CadLocalSegment CreateSegment(
        string id, Point3d start, Point3d end, Matrix3d worldToLocal)
    {
        var localStart = start.TransformBy(worldToLocal);
        var localEnd = end.TransformBy(worldToLocal);
        return new CadLocalSegment(
            id,
            new CadLocalPoint(localStart.X, localStart.Y),
            new CadLocalPoint(localEnd.X, localEnd.Y));
    }

    private static CadLocalRect ToLocalRect(Extents3d bounds) =>
        new CadLocalRect(bounds.MinPoint.X, bounds.MinPoint.Y, bounds.MaxPoint.X, bounds.MaxPoint.Y);

    private static CadBounds3Dto ToDto(Extents3d bounds) => new CadBounds3Dto
    {
        Min = new CadVector3Dto
        {
            X = bounds.MinPoint.X, Y = bounds.MinPoint.Y, Z = bounds.MinPoint.Z,
        },
        Max = new CadVector3Dto
        {
            X = bounds.MaxPoint.X, Y = bounds.MaxPoint.Y, Z = bounds.MaxPoint.Z,
        },
    };

    private static CadBounds3Dto ToDto(CadLocalRect bounds, double minZ, double maxZ) => new CadBounds3Dto
    {
        Min = new CadVector3Dto { X = bounds.MinX, Y = bounds.MinY, Z = minZ },
        Max = new CadVector3Dto { X = bounds.MaxX, Y = bounds.MaxY, Z = maxZ },
    };

    /// <summary>
    /// Same strict 1e-8 overlap rule as CadLocalGeometry.Intersects, applied to world X and Y only
    /// and ignoring Z.
    /// </summary>
    private static bool Intersects2d(Extents3d left, Extents3d right) =>
        left.MinPoint.X < right.MaxPoint.X - 0.00000001 &&
        left.MaxPoint.X > right.MinPoint.X + 0.00000001 &&
        left.MinPoint.Y < right.MaxPoint.Y - 0.00000001 &&
        left.MaxPoint.Y > right.MinPoint.Y + 0.00000001;

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
