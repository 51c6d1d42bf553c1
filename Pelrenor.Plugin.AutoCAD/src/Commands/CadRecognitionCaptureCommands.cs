/*
 * Runs a developer check on the active saved AutoCAD drawing. It captures the geometry inside a
 * rectangular window twice, then checks that the source fingerprint repeats and that the
 * model-space entity and layer counts did not change. It can also run a synthetic probe against an
 * in-memory database. Settings come from an optional JSON request file named by one environment
 * variable. A CaptureVerificationResult is filled on every path past the update check, and the
 * finally block writes it as a new JSON file when a second environment variable names an output
 * path. The probe builds known entities, captures them, changes the database step by step and
 * records one flag per expectation; all flags are ANDed into Passed.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Pelrenor.Plugin.AutoCAD.Commands;

[Obfuscation(Exclude = true, Feature = "renaming")]
public sealed class CadRecognitionCaptureCommands
{
    /// <summary>
    /// Development command; the window comes either from the request file or from an interactive
    /// corner pick.
    /// </summary>
    [CommandMethod("TW_DEV_RECOGNITION_CAPTURE")]
    public void CaptureForVerification()
    {
        // Returning here happens before the output path is read, so no result file is written when
        // updates block the plugin.
        if (!Updates.PluginUpdatePolicyManager.Instance.EnsureAvailable(true))
        {
            return;
        }

        var document = AcadApp.DocumentManager.MdiActiveDocument;
        // Mode is set before the try block so that failure output still reports which host ran the
        // command.
        var result = new CaptureVerificationResult
        {
            Mode = PluginHostEnvironment.IsHeadless ? "autocad_core_console" : "autocad"
        };
        // Read outside the try so the finally block can still write a result when configuration
        // loading or any later step throws.
        var destination = Environment.GetEnvironmentVariable(
            "PELRENOR_DEV_RECOGNITION_CAPTURE_OUTPUT");
        try
        {
            var internalConfiguration = CadInternalConfiguration.Load(typeof(CadRecognitionCaptureCommands).Assembly);
            internalConfiguration.EnsureEnabled();
            // The drawing must be a rooted path to an existing file, because the path is hashed
            // below to identify the drawing.
            if (document == null || !Path.IsPathRooted(document.Name) || !File.Exists(document.Name))
            {
                throw new InvalidOperationException("A saved drawing is required.");
            }
            var input = ReadInput();
            // A window in the request wins; otherwise the user is prompted, which the headless
            // console cannot do, so there it is an error. A null from the prompt means the user
            // left the point or corner prompt.
            var window = input.Window ?? (
                PluginHostEnvironment.IsHeadless
                    ? throw new ArgumentException("Console requires an explicit window.")
                    : PromptWindow(document.Editor));
            if (window == null)
            {
                result.Canceled = true;
                // Returning from inside the try still runs the finally block, so a canceled result
                // with Success false is written.
                return;
            }
            var pathHash = CadDrawingIdentity.ComputePathHash(document.Name);
            // The lease supplies the drawing instance id and activation epoch; both captures below
            // receive the same values so their fingerprints can be compared.
            var lease = CadDocumentControllerRegistry.Capture(document, pathHash);
            // Counts are taken before capturing and compared after both captures as a tuple, so a
            // change in either the entity count or the layer count clears SourceCountsUnchanged.
            var beforeCounts = ReadCounts(document.Database);
            var extractor = new CadRecognitionCaptureExtractor();
            result.Capture = extractor.Capture(
                document.Database,
                pathHash,
                lease.DrawingInstanceId,
                lease.ActivationEpoch,
                input.RegionId,
                window, CancellationToken.None);
            // The second capture uses identical arguments; only its fingerprint is used, to show
            // the fingerprint is repeatable.
            var repeated = extractor.Capture(
                document.Database, pathHash, lease.DrawingInstanceId, lease.ActivationEpoch, input.RegionId, window, CancellationToken.None);
            result.Usable = CadRecognitionCaptureValidation.IsUsable(result.Capture);
            result.StableFingerprint = result.Capture.SourceFingerprint == repeated.SourceFingerprint;
            result.SourceCountsUnchanged = beforeCounts == ReadCounts(document.Database);
            result.ModelEntityCount = beforeCounts.EntityCount;
            if (input.RunSyntheticProbe)
            {
                if (!internalConfiguration.AllowFixture)
                {
                    throw new InvalidOperationException("Synthetic probes require allow_fixture.");
                }
                result.Synthetic = RunSyntheticProbe();
            }
            // A null Synthetic (probe not requested) counts as passing, because null != false is
            // true. Usable is reported but does not affect Success.
            result.Success = result.StableFingerprint
                && result.SourceCountsUnchanged
                && result.Synthetic?.Passed != false;
            document.Editor.WriteMessage(
                "\n散线只读采集：{0} 个完整对象，{1} 条诊断，可用={2}。",
                result.Capture.Members.Count,
                result.Capture.Diagnostics.Count,
                result.Usable);
        }
        catch (System.Exception exception)
        {
            result.Success = false;
            // Only OperationCanceledException marks the result canceled; every other exception is
            // a plain failure named by its type.
            result.Canceled = exception is OperationCanceledException;
            result.ErrorType = exception.GetType().Name;
            // AutoCAD runtime exceptions also carry their ErrorStatus, which is kept as text.
            if (exception is AcadException native)
            {
                result.NativeErrorStatus = native.ErrorStatus.ToString();
            }
            document?.Editor.WriteMessage(
                "\n散线采集验证失败：{0}。", result.ErrorType);
        }
        finally
        {
            // Failures while writing are caught and only echoed to the editor, so they cannot
            // replace the command's own outcome.
            if (!string.IsNullOrWhiteSpace(destination))
            {
                try
                {
                    WriteResult(destination, result);
                }
                catch (System.Exception exception)
                {
                    document?.Editor.WriteMessage(
                        "\n散线采集诊断文件写入失败：{0}。", exception.GetType().Name);
                }
            }
        }
    }

    /// <summary>
    /// Points are used as returned, so the command insists on the world UCS, where UCS and world
    /// coordinates coincide. The corners are normalized with Min/Max so either drag direction
    /// works: first (10,20) and second (5,30) give Min (5,20) and Max (10,30). Z stays at its
    /// default. Returns null when either prompt is not OK.
    /// </summary>
    internal static CadBounds3Dto? PromptWindow(Editor editor)
    {
        if (!editor.CurrentUserCoordinateSystem.IsEqualTo(Matrix3d.Identity))
        {
            throw new NotSupportedException("散线框选首版请切换到世界 UCS。");
        }
        var first = editor.GetPoint("\n选择散线文字区域第一角点：");
        if (first.Status != PromptStatus.OK)
        {
            return null;
        }
        var second = editor.GetCorner(new PromptCornerOptions(
            "\n选择对角点：", first.Value));
        if (second.Status != PromptStatus.OK)
        {
            return null;
        }
        var window = new CadBounds3Dto
        {
            Min = new CadVector3Dto
            {
                X = Math.Min(first.Value.X, second.Value.X),
                Y = Math.Min(first.Value.Y, second.Value.Y)
            },
            Max = new CadVector3Dto
            {
                X = Math.Max(first.Value.X, second.Value.X),
                Y = Math.Max(first.Value.Y, second.Value.Y)
            }
        };
        // The return value of this validation call is not used.
        CadRecognitionCaptureValidation.Bounds(window, window: true);
        return window;
    }

    /// <summary>
    /// Returns defaults when no request path is set: the default region id, no window and no probe.
    /// </summary>
    private static CaptureVerificationInput ReadInput()
    {
        var path = Environment.GetEnvironmentVariable(
            "PELRENOR_DEV_RECOGNITION_CAPTURE_REQUEST");
        if (string.IsNullOrWhiteSpace(path))
        {
            return new CaptureVerificationInput();
        }
        // The size is checked on the file metadata before reading and again on the bytes actually
        // read, so a file that grows in between is still rejected at 4096 bytes.
        if (new FileInfo(path).Length > 4096)
        {
            throw new ArgumentException("Capture request exceeds its limit.");
        }
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length > 4096)
        {
            throw new ArgumentException("Capture request exceeds its limit.");
        }
        // A JSON literal null deserializes to null and is turned into an error. Unknown properties
        // are rejected by the attribute on CaptureVerificationInput.
        return (JsonSerializer.Deserialize<CaptureVerificationInput>(
            bytes, LocalJson.Options) ?? throw new ArgumentException(
                "Capture request is required."));
    }

    /// <summary>
    /// The target must end in .json and must not exist yet. Bytes go first to a uniquely named
    /// temporary file beside it, are flushed to disk, and then the file is moved into place, so the
    /// target path only ever holds a complete file.
    /// </summary>
    private static void WriteResult(string path, CaptureVerificationResult result)
    {
        path = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(path), ".json",
                StringComparison.OrdinalIgnoreCase) || File.Exists(path))
        {
            throw new InvalidOperationException(
                "Capture result needs a new JSON path.");
        }
        var bytes = EncodeResult(result);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp." + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(
            temporary, FileMode.CreateNew, FileAccess.Write,
            FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        // File.Move without overwrite throws if the target appeared after the existence check.
        File.Move(temporary, path);
    }

    /// <summary>
    /// Output is capped at 8 MiB. Above that, a replacement result keeps Mode, the source counts
    /// and the id and member count of the rejected capture, sets error_code capture_too_large and
    /// leaves Capture null. Success and Usable take their default of false.
    /// </summary>
    private static byte[] EncodeResult(CaptureVerificationResult result)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            result, LocalJson.Options);
        if (bytes.Length <= 8 * 1024 * 1024)
        {
            return bytes;
        }
        return JsonSerializer.SerializeToUtf8Bytes(new CaptureVerificationResult
        {
            Mode = result.Mode,
            ErrorType = nameof(ArgumentException),
            ErrorCode = "capture_too_large",
            RejectedCaptureId = result.Capture?.CaptureId ?? string.Empty,
            RejectedMemberCount = result.Capture?.Members.Count ?? 0,
            SourceCountsUnchanged = result.SourceCountsUnchanged,
            ModelEntityCount = result.ModelEntityCount
        }, LocalJson.Options);
    }

    /// <summary>
    /// Counts model-space entities and layer records inside a read-only transaction that is
    /// disposed without committing.
    /// </summary>
    private static (int EntityCount, int LayerCount) ReadCounts(
        Database database)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = (BlockTableRecord)transaction.GetObject(
            ((BlockTable)transaction.GetObject(database.BlockTableId,
                OpenMode.ForRead)!)[
                BlockTableRecord.ModelSpace],
            OpenMode.ForRead)!;
        var layers = (LayerTable)transaction.GetObject(
            database.LayerTableId, OpenMode.ForRead)!;
        return (modelSpace.Cast<ObjectId>().Count(),
            layers.Cast<ObjectId>().Count());
    }

    /// <summary>
    /// Builds an in-memory database with one entity of each expected type: a line, a bulged
    /// polyline, a polyline with start width .5 and end width 1.5 on its first vertex, a
    /// Polyline2d, an arc, a circle, an ellipse, a solid hatch with one loop, and a solid hatch
    /// with no loop. It then captures, mutates and recaptures to set each flag. Any exception, such
    /// as First finding no Hatch member, propagates to the command's catch block.
    /// </summary>
    private static CaptureSyntheticProbeResult RunSyntheticProbe()
    {
        using var database = new Database(true, true);
        ObjectId lineId;
        ObjectId taperedId;
        ObjectId emptyHatchId;
        double expectedEllipseEndParameter;
        int expectedHatchVertexCount;
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var modelSpace = (BlockTableRecord)transaction.GetObject(
                ((BlockTable)transaction.GetObject(database.BlockTableId,
                    OpenMode.ForRead)!)[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite)!;
            lineId = Add(modelSpace, transaction, new Line(new Point3d(10, 10, 0),
                new Point3d(20, 12, 0)));
            var trapezoid = new Polyline();
            trapezoid.AddVertexAt(0, new Point2d(30, 10), .25, 0, 0);
            trapezoid.AddVertexAt(1, new Point2d(40, 10), 0, 0, 0);
            Add(modelSpace, transaction, trapezoid);
            var tapered = new Polyline();
            tapered.AddVertexAt(0, new Point2d(30, 20), 0, .5, 1.5);
            tapered.AddVertexAt(1, new Point2d(40, 20), 0, 0, 0);
            taperedId = Add(modelSpace, transaction, tapered);
            Add(modelSpace, transaction, new Polyline2d(Poly2dType.SimplePoly, new Point3dCollection(new[]
            {
                new Point3d(50, 10, 0), new Point3d(60, 12, 0)
            }), 0, false, 0, 0, new DoubleCollection(new double[2])));
            Add(modelSpace, transaction, new Arc(new Point3d(70, 10, 0), 3,
                0, Math.PI));
            Add(modelSpace, transaction, new Circle(new Point3d(80, 10, 0),
                Vector3d.ZAxis, 3));
            var ellipse = new Ellipse(new Point3d(80, 20, 0),
                Vector3d.ZAxis, new Vector3d(4, 2, 0), .5, 0, 1.5);
            Add(modelSpace, transaction, ellipse);
            // Expected values are read back from the entities rather than hard-coded, so the
            // comparison does not depend on how AutoCAD normalizes the parameters.
            expectedEllipseEndParameter = ellipse.EndParam;
            var boundary = new Hatch();
            // Each hatch is appended to model space before its pattern and loops are set. The
            // empty hatch gets a pattern but no loop.
            Add(modelSpace, transaction, boundary);
            boundary.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            AppendProbeHatchLoop(boundary, 60, 30);
            expectedHatchVertexCount = boundary.GetLoopAt(0).Polyline.Count;
            var emptyHatch = new Hatch();
            emptyHatchId = Add(modelSpace, transaction, emptyHatch);
            emptyHatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            transaction.Commit();
        }

        // The 0–100 window covers every entity created so far.
        var window = new CadBounds3Dto
        {
            Min = new CadVector3Dto { X = 0, Y = 0 },
            Max = new CadVector3Dto { X = 100, Y = 100 }
        };
        var extractor = new CadRecognitionCaptureExtractor();
        // Fixes the path hash (64 'a' characters), instance id, region and window, so that only
        // the epoch can differ between captures; it defaults to 1.
        CadRecognitionCaptureDto Capture(long epoch = 1) => extractor.Capture(
            database, new string('a', 64), "synthetic-instance", epoch,
            "synthetic-region", window, CancellationToken.None);
        var capture = Capture(1);
        var hatch = capture.Members.First(value => value.ObjectType == "Hatch");
        var hatchBounds = CadRecognitionCaptureExtractor.HatchBounds(hatch.Geometry);
        var result = new CaptureSyntheticProbeResult
        {
            SupportedTypes = capture.Members
                .Select(value => value.ObjectType).Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            VariableWidthsRetained = capture.Members.Any(value =>
                value.ObjectHandle == taperedId.Handle.ToString() &&
                !value.Geometry.ConstantWidth.HasValue &&
                value.Geometry.Vertices[0].StartWidth == .5 &&
                value.Geometry.Vertices[0].EndWidth == 1.5),
            ExpectedEllipseEndParameter = expectedEllipseEndParameter,
            CapturedEllipseEndParameter = capture.Members.First(value =>
                value.ObjectType == "Ellipse").Geometry.EndParameter,
            HatchBoundsSource = hatch.BoundsSource,
            CapturedHatchVertexCount =
                hatch.Geometry.HatchLoops![0].Vertices.Count,
            HatchBoundaryExtentsVerified =
                EqualBounds(hatch.Bounds, hatchBounds) && hatchBounds.Min.Y < 30,
            EllipseAndHatchParametersRetained = capture.Members.Any(value =>
                value.ObjectType == "Ellipse" &&
                value.Geometry.RadiusRatio == .5d &&
                value.Geometry.MajorAxis?.X == 4 &&
                value.Geometry.EndParameter == expectedEllipseEndParameter) &&
                capture.Members.Any(value =>
                    value.ObjectType == "Hatch" &&
                    value.Geometry.HatchLoops!.Count == 1 &&
                    value.Geometry.HatchLoops[0].Vertices.Count == expectedHatchVertexCount &&
                    value.Geometry.HatchLoops[0].Vertices[0].Bulge == .25d),
            EmptyHatchReported = capture.Diagnostics.Any(value =>
                value.ObjectHandle == emptyHatchId.Handle.ToString() &&
                value.Code == "empty_geometry" &&
                value.EmptyHatchAssociative == false &&
                value.EmptyHatchAssociatedObjectCount == 0 &&
                value.EmptyHatchLoopTypes.Count == 0),
            SameSourceMatches = CadRecognitionCaptureValidation.MatchesCurrent(capture, Capture(1)),
            ChangedLeaseRejected = !CadRecognitionCaptureValidation.MatchesCurrent(capture, Capture(2))
        };
        // Swapping a line's endpoints keeps its bounds identical but changes its geometry, so the
        // earlier capture must no longer match.
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var line = (Line)transaction.GetObject(lineId,
                OpenMode.ForWrite)!;
            (line.StartPoint, line.EndPoint) = (line.EndPoint, line.StartPoint);
            transaction.Commit();
        }
        result.SameBoundsGeometryChangeRejected = !CadRecognitionCaptureValidation.MatchesCurrent(capture, Capture());
        // beforeEmpty is taken after the line swap, so the only difference from afterEmpty is the
        // new 5×5 loop at (5,70), which is inside the window and must make the hatch a member.
        var beforeEmpty = Capture();
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            AppendProbeHatchLoop((Hatch)transaction.GetObject(
                emptyHatchId, OpenMode.ForWrite)!, 5, 70);
            transaction.Commit();
        }
        var afterEmpty = Capture();
        result.EmptyHatchChangeRejected = !CadRecognitionCaptureValidation.MatchesCurrent(beforeEmpty, afterEmpty) &&
            afterEmpty.Members.Any(value =>
                value.ObjectHandle == emptyHatchId.Handle.ToString());
        // The line from x = −10 to 10 crosses the window edge at x = 0. The invisible circle is
        // hidden. Each must give exactly one diagnostic while the capture stays usable.
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var modelSpace = (BlockTableRecord)transaction.GetObject(
                ((BlockTable)transaction.GetObject(database.BlockTableId,
                    OpenMode.ForRead)!)[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite)!;
            Add(modelSpace, transaction, new Line(new Point3d(-10, 30, 0),
                new Point3d(10, 30, 0)));
            Add(modelSpace, transaction, new Circle(new Point3d(40, 40, 0),
                Vector3d.ZAxis, 2) { Visible = false });
            transaction.Commit();
        }
        var boundaryAndHidden = Capture();
        result.BoundaryAndHiddenRetained = CadRecognitionCaptureValidation.IsUsable(boundaryAndHidden) &&
            boundaryAndHidden.Diagnostics.Count(value =>
                value.Code == "crosses_boundary") == 1 &&
            boundaryAndHidden.Diagnostics.Count(value =>
                value.Code == "hidden") == 1;
        // DBText is outside the supported types, the line lies at z = 1, and the associative hatch
        // has no loops. The checks expect unsupported_type, geometry_invalid and a blocking
        // bounds_unavailable on the hatch, and an unusable capture.
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var modelSpace = (BlockTableRecord)transaction.GetObject(
                ((BlockTable)transaction.GetObject(database.BlockTableId,
                    OpenMode.ForRead)!)[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite)!;
            Add(modelSpace, transaction, new DBText
            {
                Position = new Point3d(20, 50, 0), Height = 2, TextString = "fixture"
            });
            Add(modelSpace, transaction, new Line(new Point3d(20, 60, 1),
                new Point3d(30, 60, 1)));
            var associativeHatch = new Hatch();
            Add(modelSpace, transaction, associativeHatch);
            associativeHatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            associativeHatch.Associative = true;
            transaction.Commit();
        }
        var rejected = Capture();
        result.UnsupportedAndNonplanarBlock = !CadRecognitionCaptureValidation.IsUsable(rejected) &&
            rejected.Diagnostics.Any(value =>
                value.Code == "unsupported_type") &&
            rejected.Diagnostics.Any(value =>
                value.Code == "geometry_invalid");
        result.UnlocatedAssociativeHatchBlocks = rejected.Diagnostics.Any(value =>
            value.ObjectType == nameof(Hatch) &&
            value.Code == "bounds_unavailable" &&
            value.Blocking);
        // 100,000 vertices with long fractional coordinates are meant to push encoding past 8 MiB.
        // The check then requires output within the cap, success and usable false, error_code
        // capture_too_large and no capture property, which relies on LocalJson.Options writing
        // snake_case names and leaving out the null Capture.
        var oversized = new CadRecognitionCaptureDto
        {
            CaptureId = "synthetic-oversized-export",
            Members = new List<CadRecognitionCaptureMemberDto>
            {
                new()
                {
                    Geometry = new CadRecognitionGeometryDto
                    {
                        Kind = "polyline",
                        Vertices = Enumerable.Range(0, 100_000).Select(i =>
                            new CadRecognitionVertexDto
                            {
                                Point = new CadVector3Dto
                                {
                                    X = .123456789123456 + i * 1e-9,
                                    Y = .234567891234567 + i * 1e-9
                                }
                            }).ToList()
                    }
                }
            }
        };
        var oversizedBytes = EncodeResult(new CaptureVerificationResult
        {
            Mode = "synthetic-export",
            Success = true,
            Usable = true,
            Capture = oversized
        });
        using var oversizedDocument = JsonDocument.Parse(oversizedBytes);
        result.OversizedExportReturnsFailure =
            oversizedBytes.Length <= 8 * 1024 * 1024 &&
            oversizedDocument.RootElement.GetProperty("success").GetBoolean() == false &&
            oversizedDocument.RootElement.GetProperty("usable").GetBoolean() == false &&
            oversizedDocument.RootElement.TryGetProperty(
                "error_code", out var errorCode) &&
            errorCode.GetString() == "capture_too_large" &&
            oversizedDocument.RootElement.TryGetProperty(
                "capture", out _) == false;
        // The token is canceled before the call, so the flag is set only if Capture throws
        // OperationCanceledException; a normal return leaves it false.
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        try
        {
            extractor.Capture(database, new string('a', 64),
                "synthetic-instance", 1, "synthetic-region", window,
                cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            result.CanceledBeforeReading = true;
        }
        // The type list must equal exactly these seven names in ordinal order; Polyline2d is a
        // literal, and every other flag must also be true.
        result.Passed = result.SupportedTypes.SequenceEqual(
                new[] { nameof(Arc), nameof(Circle), nameof(Ellipse), nameof(Hatch), nameof(Line), nameof(Polyline), "Polyline2d" },
                StringComparer.Ordinal) && result.VariableWidthsRetained &&
            result.SameSourceMatches && result.ChangedLeaseRejected &&
            result.SameBoundsGeometryChangeRejected &&
            result.EllipseAndHatchParametersRetained &&
            result.EmptyHatchReported && result.EmptyHatchChangeRejected &&
            result.HatchBoundaryExtentsVerified &&
            result.UnlocatedAssociativeHatchBlocks &&
            result.OversizedExportReturnsFailure &&
            result.BoundaryAndHiddenRetained && result.UnsupportedAndNonplanarBlock &&
            result.CanceledBeforeReading;
        return result;
    }

    /// <summary>
    /// Compares all six coordinates with an absolute tolerance of 1e-8.
    /// </summary>
    private static bool EqualBounds(
        CadBounds3Dto left, CadBounds3Dto right) =>
        Math.Abs(left.Min.X - right.Min.X) < .00000001 &&
        Math.Abs(left.Min.Y - right.Min.Y) < .00000001 &&
        Math.Abs(left.Min.Z - right.Min.Z) < .00000001 &&
        Math.Abs(left.Max.X - right.Max.X) < .00000001 &&
        Math.Abs(left.Max.Y - right.Max.Y) < .00000001 &&
        Math.Abs(left.Max.Z - right.Max.Z) < .00000001;
    /// <summary>
    /// Appends a 5×5 square external loop with its corner at (x, y); only the first edge, along the
    /// bottom, carries bulge .25.
    /// </summary>
    private static void AppendProbeHatchLoop(
        Hatch hatch, double x, double y)
    {
        var vertices = new Point2dCollection(new[]
        {
            new Point2d(x, y), new Point2d(x + 5, y),
            new Point2d(x + 5, y + 5), new Point2d(x, y + 5)
        });
        var bulges = new DoubleCollection(new[] { .25, 0d, 0d, 0d });
        hatch.AppendLoop(HatchLoopTypes.External, vertices, bulges);
    }

    /// <summary>
    /// Database defaults are applied before appending. Registering the entity with the transaction
    /// means it is kept only if the caller commits.
    /// </summary>
    private static ObjectId Add(BlockTableRecord model, Transaction transaction,
        Entity entity)
    {
        entity.SetDatabaseDefaults(model.Database);
        var id = model.AppendEntity(entity);
        transaction.AddNewlyCreatedDBObject(entity, true);
        return id;
    }

    /// <summary>
    /// Request shape; any unknown JSON property fails deserialization.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed class CaptureVerificationInput
    {
        /// <summary>
        /// Used when the request omits a region id or when there is no request file.
        /// </summary>
        public string RegionId { get; set; } = "region-capture-verification";
        public CadBounds3Dto? Window { get; set; }
        public bool RunSyntheticProbe { get; set; }
    }

    /// <summary>
    /// Serialized result; the empty-string defaults keep unused text fields present rather than
    /// null.
    /// </summary>
    private sealed class CaptureVerificationResult
    {
        public string Schema { get; set; } = "pelrenor-cad-recognition-capture-verification.v1";
        public string Mode { get; set; } = string.Empty;
        public bool Success { get; set; }
        public bool Canceled { get; set; }
        public bool Usable { get; set; }
        public bool StableFingerprint { get; set; }
        public bool SourceCountsUnchanged { get; set; }
        public int ModelEntityCount { get; set; }
        public int RejectedMemberCount { get; set; }
        public string ErrorType { get; set; } = string.Empty;
        public string NativeErrorStatus { get; set; } = string.Empty;
        public string ErrorCode { get; set; } = string.Empty;
        public string RejectedCaptureId { get; set; } = string.Empty;
        public CadRecognitionCaptureDto? Capture { get; set; }
        public CaptureSyntheticProbeResult? Synthetic { get; set; }
    }

    /// <summary>
    /// Every flag starts false, so a check that never runs leaves Passed false.
    /// </summary>
    private sealed class CaptureSyntheticProbeResult
    {
        public bool Passed { get; set; }
        public string[] SupportedTypes { get; set; } = Array.Empty<string>();
        public bool VariableWidthsRetained { get; set; }
        public bool EllipseAndHatchParametersRetained { get; set; }
        public bool EmptyHatchReported { get; set; }
        public bool EmptyHatchChangeRejected { get; set; }
        public double ExpectedEllipseEndParameter { get; set; }
        public double CapturedEllipseEndParameter { get; set; }
        public int CapturedHatchVertexCount { get; set; }
        public string HatchBoundsSource { get; set; } = string.Empty;
        public bool HatchBoundaryExtentsVerified { get; set; }
        public bool UnlocatedAssociativeHatchBlocks { get; set; }
        public bool OversizedExportReturnsFailure { get; set; }
        public bool SameSourceMatches { get; set; }
        public bool ChangedLeaseRejected { get; set; }
        public bool SameBoundsGeometryChangeRejected { get; set; }
        public bool BoundaryAndHiddenRetained { get; set; }
        public bool UnsupportedAndNonplanarBlock { get; set; }
        public bool CanceledBeforeReading { get; set; }
    }
}
