/*
 * Runs one SHX text-recognition job inside the AutoCAD core console and writes the outcome to disk
 * for the process that prepared the job. MatchSnapshot first checks the host, the job folder named
 * by an environment variable, the JSON job file, and the drawing's hash. It then checks that model
 * space holds exactly the listed non-text entities and runs -PDFSHXTEXT on them with the job's
 * settings. After that it turns every resulting DBText or MText into a candidate with text, angle
 * and a world-space rotated rectangle. Success writes shx-native.json; failure after settings
 * validation writes shx-error.json; both paths end with a marker line on the command line.
 */
namespace Pelrenor.Plugin.AutoCAD.Commands;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.Updates;

[Obfuscation(Exclude = true, Feature = "renaming")]
public sealed class CadRecognitionShxCommands
{
    [CommandMethod("TW_INTERNAL_RECOGNITION_SHX", CommandFlags.Modal)]
    public void MatchSnapshot()
    {
        // If the update policy refuses, the method returns without writing any file or marker
        // message.
        if (!PluginUpdatePolicyManager.Instance.EnsureAvailable()) return;
        string? root = null;
        // This flag limits shx-error.json to failures after the job settings have passed
        // validation; earlier failures only print the failure marker.
        bool settingsChanged = false;
        try
        {
            using var process = Process.GetCurrentProcess();
            // Outside Windows the host's version lives in its managed entry assembly, not in the
            // native launcher that is the main module.
            string executable = (OperatingSystem.IsWindows()
                ? process.MainModule?.FileName
                : Assembly.GetEntryAssembly()?.Location) ?? throw new InvalidOperationException();
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(executable);
            // Only the accoreconsole process with file version 25.1.x is accepted; any other host
            // throws before the job folder is read.
            if (!string.Equals(process.ProcessName, "accoreconsole", StringComparison.OrdinalIgnoreCase)
                || info.FileMajorPart != 25
                || info.FileMinorPart != 1)
                throw new InvalidOperationException("SHX matching requires isolated AutoCAD 2026 Console.");
            root = Environment.GetEnvironmentVariable("PELRENOR_RECOGNITION_SHX_JOB");
            // A relative or blank path is rejected, so the folder never depends on the console's
            // working directory.
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root)) throw new InvalidOperationException();
            root = Path.GetFullPath(root);
            // Every directory from the job root up to the filesystem root must not be a reparse
            // point, so no link or junction can redirect the job folder.
            for (DirectoryInfo? check = new(root); check is not null; check = check.Parent)
                if ((check.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException();
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                ?? throw new InvalidOperationException();
            string dwg = Path.Combine(root, "input.dwg");
            // The open drawing must be the job folder's input.dwg, compared case-insensitively
            // after full-path normalisation.
            if (!string.Equals(Path.GetFullPath(document.Database.Filename), dwg, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
            byte[] jobBytes = Read(Path.Combine(root, "shx-job.json"), 2 * 1024 * 1024);
            RecognitionShxConsoleJobDto job = JsonSerializer.Deserialize<RecognitionShxConsoleJobDto>(
                jobBytes,
                new JsonSerializerOptions(LocalJson.Options) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow })
                ?? throw new InvalidDataException();
            // The job root must be named native-shx and its parent named after the job id, which
            // must be a 32-hex-digit "N" Guid. There must be 1 to 5000 non-null members, and the
            // bytes of input.dwg on disk must hash to DwgSha256.
            if (job.Schema != "pelrenor.recognition-shx-job.v1"
                || !Guid.TryParseExact(job.JobId, "N", out _)
                || Path.GetFileName(root) != "native-shx"
                || Directory.GetParent(root)?.Name != job.JobId
                || job.Members is null || job.Members.Count < 1 || job.Members.Count > 5000
                || job.Members.Any(x => x is null)
                || RecognitionShxValidation.Hash(Read(dwg, 4 * 1024 * 1024)) != job.DwgSha256)
                throw new InvalidDataException();
            RecognitionShxValidation.Settings(job.Settings);
            settingsChanged = true;
            // Each add or remove font is resolved through the host's font search; the returned
            // path is not kept, and any exception it raises goes to the catch.
            foreach (string file in job.Settings.AddFonts.Concat(job.Settings.RemoveFonts))
                Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.FindFile(
                    file, document.Database, Autodesk.AutoCAD.DatabaseServices.FindFileHint.FontFile);
            var handles = new HashSet<string>(job.Members.Select(x => x.SnapshotHandle), StringComparer.Ordinal);
            // A duplicate snapshot handle makes the set smaller than the member list, which is
            // rejected here.
            if (handles.Count != job.Members.Count) throw new InvalidDataException();
            foreach (string handle in handles) RecognitionShxValidation.Handle(handle);
            var ids = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var space = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(
                    Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(document.Database),
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                // Each model-space entity must remove its own handle from the set and must not
                // already be text. Together with the check after the loop, model space must match
                // the member list exactly, one entity per handle.
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in space)
                {
                    var entity = transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                        as Autodesk.AutoCAD.DatabaseServices.Entity ?? throw new InvalidDataException();
                    if (!handles.Remove(entity.Handle.ToString())
                        || entity is Autodesk.AutoCAD.DatabaseServices.DBText or Autodesk.AutoCAD.DatabaseServices.MText)
                        throw new InvalidDataException();
                    ids.Add(id);
                }
                if (handles.Count != 0 || ids.Count != job.Members.Count) throw new InvalidDataException();
            }
            // The two PDF SHX system variables are saved so the finally block can restore them
            // even if a command throws.
            object oldThreshold = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("PDFSHXTHRESHOLD");
            object oldBestFont = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("PDFSHXBESTFONT");
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable(
                    "PDFSHXTHRESHOLD", job.Settings.Threshold);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable(
                    "PDFSHXBESTFONT", job.Settings.BestFont ? 1 : 0);
                // The trailing empty strings answer the remaining prompts so each settings change
                // ends before the next command.
                foreach (string font in job.Settings.AddFonts)
                    document.Editor.Command("_.-PDFSHXTEXT", "_Settings", "_Add", font, "", "");
                foreach (string font in job.Settings.RemoveFonts)
                    document.Editor.Command("_.-PDFSHXTEXT", "_Settings", "_Remove", font, "", "");
                // The conversion runs on every validated entity at once; the final empty string
                // ends object selection.
                document.Editor.Command(
                    "_.-PDFSHXTEXT",
                    Autodesk.AutoCAD.EditorInput.SelectionSet.FromObjectIds(ids.ToArray()),
                    "");
            }
            finally
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("PDFSHXTHRESHOLD", oldThreshold);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("PDFSHXBESTFONT", oldBestFont);
            }
            RecognitionShxNativeResultDto result = new()
            {
                JobId = job.JobId,
                JobSha256 = RecognitionShxValidation.Hash(jobBytes),
                DwgSha256 = job.DwgSha256,
                InputMemberCount = ids.Count,
                NativeVersion = info.FileVersion ?? string.Empty
            };
            // A second pass reads model space after conversion. MText and DBText become
            // candidates, and every other entity counts toward RemainingGeometryCount.
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var space = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(
                    Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(document.Database),
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in space)
                {
                    var entity = transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                        as Autodesk.AutoCAD.DatabaseServices.Entity ?? throw new InvalidDataException();
                    RecognitionShxCandidateDto? candidate = entity switch
                    {
                        Autodesk.AutoCAD.DatabaseServices.MText text => MTextCandidate(text),
                        Autodesk.AutoCAD.DatabaseServices.DBText text => TextCandidate(text),
                        _ => null
                    };
                    if (candidate is null) result.RemainingGeometryCount++;
                    else result.Candidates.Add(candidate);
                    // The check runs after each add, so the 2001st candidate throws.
                    if (result.Candidates.Count > 2000) throw new InvalidDataException();
                }
            }
            // Re-hashing input.dwg confirms that the file on disk still matches the job after the
            // conversion, which only changed the open database.
            if (RecognitionShxValidation.Hash(Read(dwg, 4 * 1024 * 1024)) != job.DwgSha256)
                throw new InvalidDataException();
            byte[] resultBytes = JsonSerializer.SerializeToUtf8Bytes(result, LocalJson.Options);
            // Results larger than 8 MiB are rejected instead of written.
            if (resultBytes.Length > 8 * 1024 * 1024) throw new InvalidDataException();
            File.WriteAllBytes(Path.Combine(root, "shx-native.json"), resultBytes);
            document.Editor.WriteMessage("\nTW_INTERNAL_SHX_OK\n");
        }
        catch (System.Exception exception)
        {
            // The error file records only the exception type name, not its message.
            if (settingsChanged && root is not null && Directory.Exists(root))
                File.WriteAllBytes(Path.Combine(root, "shx-error.json"), JsonSerializer.SerializeToUtf8Bytes(
                    new { outcome = "native_shx_failed", reason = exception.GetType().Name }));
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                .WriteMessage("\nTW_INTERNAL_SHX_FAILED\n");
        }
    }

    private static RecognitionShxCandidateDto MTextCandidate(Autodesk.AutoCAD.DatabaseServices.MText text)
    {
        // The MText bounding points are copied into an array and must number exactly four.
        Autodesk.AutoCAD.Geometry.Point3d[] points = [.. text.GetBoundingPoints().Cast<Autodesk.AutoCAD.Geometry.Point3d>()];
        if (points.Length != 4) throw new InvalidDataException();
        // Indexes 0, 1, 3, 2 swap the last pair, so the polygon walks the rectangle's edges in the
        // same corner order TextCandidate produces. Text is the plain string and Contents keeps
        // the formatting codes.
        return Candidate(text.Text, text.Contents, text.Rotation, [points[0], points[1], points[3], points[2]]);
    }

    private static RecognitionShxCandidateDto TextCandidate(Autodesk.AutoCAD.DatabaseServices.DBText text)
    {
        // A disposable clone is rotated so the source entity is never modified.
        using var clone = (Autodesk.AutoCAD.DatabaseServices.DBText)text.Clone();
        double rotation = text.Rotation;
        // Rotating by minus the text rotation about the world origin makes the text axis-aligned,
        // so its extents give a tight box instead of the larger box of slanted text.
        clone.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(
            -rotation,
            Autodesk.AutoCAD.Geometry.Vector3d.ZAxis,
            Autodesk.AutoCAD.Geometry.Point3d.Origin));
        Autodesk.AutoCAD.DatabaseServices.Extents3d extents = clone.GeometricExtents;
        Autodesk.AutoCAD.Geometry.Matrix3d inverse = Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(
            rotation,
            Autodesk.AutoCAD.Geometry.Vector3d.ZAxis,
            Autodesk.AutoCAD.Geometry.Point3d.Origin);
        // Corners go top-left, top-right, bottom-right, bottom-left with Z set to 0, then rotate
        // back. For example, at 90 degrees an unrotated corner (10, 2) becomes (-2, 10).
        return Candidate(text.TextString, text.TextString, rotation, new Autodesk.AutoCAD.Geometry.Point3d[] {
            new Autodesk.AutoCAD.Geometry.Point3d(extents.MinPoint.X, extents.MaxPoint.Y, 0),
            new Autodesk.AutoCAD.Geometry.Point3d(extents.MaxPoint.X, extents.MaxPoint.Y, 0),
            new Autodesk.AutoCAD.Geometry.Point3d(extents.MaxPoint.X, extents.MinPoint.Y, 0),
            new Autodesk.AutoCAD.Geometry.Point3d(extents.MinPoint.X, extents.MinPoint.Y, 0)
        }.Select(x => x.TransformBy(inverse)).ToArray());
    }

    private static RecognitionShxCandidateDto Candidate(
        string text,
        string raw,
        double radians,
        Autodesk.AutoCAD.Geometry.Point3d[] points)
    {
        // Text that is blank, longer than 16384 characters, or with raw content longer than 32768
        // characters rejects the whole job.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 16384 || raw.Length > 32768)
            throw new InvalidDataException();
        return new RecognitionShxCandidateDto
        {
            Text = text.Replace("\r\n", "\n").Replace("\r", "\n"),
            RawText = raw,
            AngleDegrees = radians * 180.0 / Math.PI,
            WorldPolygon = points
                .Select(x => new CadVector3Dto { X = x.X, Y = x.Y, Z = x.Z })
                .ToList()
        };
    }

    private static byte[] Read(string path, int limit)
    {
        // The file must not be a reparse point and must be no larger than the limit before it is
        // read. A missing file throws from GetAttributes and reaches the caller's catch.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0
            || new FileInfo(path).Length > limit) throw new InvalidDataException();
        return File.ReadAllBytes(path);
    }
}
