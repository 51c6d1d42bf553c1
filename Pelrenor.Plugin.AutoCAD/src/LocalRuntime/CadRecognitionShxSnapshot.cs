/*
 * Exports a captured selection as a standalone DWG snapshot, returned as hash and base64 inside a
 * DTO. Export checks the capture, then resolves each member handle in the source drawing and
 * requires a live entity owned by the current space before WblockCloning the set into a fresh
 * in-memory database. Layers in the copy are unlocked, each copied entity is paired with its
 * capture member by index through the IdMapping, and the copy is saved to a file in a per-call
 * folder under local application data. The file is size-capped, hashed, encoded and bound back to
 * the capture, and the finally block deletes the file and, if empty, its folder.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class CadRecognitionShxSnapshot
{
    public static RecognitionShxInputDto Export(
        Database source,
        CadRecognitionCaptureDto capture,
        string captureSha256)
    {
        CadRecognitionCaptureValidation.Validate(capture);
        if (!CadRecognitionCaptureValidation.IsUsable(capture)) { throw new InvalidOperationException("当前选区不可用于 SHX。"); }
        // The "N" GUID format gives 32 hex digits with no dashes, so each call writes into its own
        // folder and concurrent exports never share input.dwg.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelrenor", "recovery-native", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // Runs after creation so the whole resolved chain, including the new folder, is checked
        // before any file is written.
        CheckDirectory(root);
        string dwg = Path.Combine(root, "input.dwg");
        try
        {
            // Validated inside the try so a bad hash still reaches the finally block and removes
            // the empty folder.
            RecognitionShxValidation.Sha(captureSha256);
            var result = new RecognitionShxInputDto { CaptureSha256 = captureSha256 };
            // The two true arguments build a default drawing with no document attached, giving a
            // model space to clone into.
            using (var clone = new Database(true, true))
            {
                clone.Insunits = source.Insunits;
                var ids = new ObjectIdCollection();
                using (var transaction = source.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (var member in capture.Members)
                    {
                        // Handles are hex strings; Convert.ToInt64 with base 16 throws
                        // FormatException on non-hex input, and createIfNotFound is false.
                        var id = source.GetObjectId(false, new Handle(Convert.ToInt64(member.ObjectHandle, 16)), 0);
                        // One erased, non-entity or moved member aborts the export instead of
                        // yielding a snapshot missing that member.
                        if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity || entity.IsErased ||
                            entity.OwnerId != source.CurrentSpaceId) { throw new InvalidDataException("选区成员已变化，未导出不完整快照。"); }
                        ids.Add(id);
                    }
                }
                using var mapping = new IdMapping();
                // Ignore keeps records already present in the new database, such as its default
                // layer, when a cloned record has the same name.
                source.WblockCloneObjects(ids, SymbolUtilityServices.GetBlockModelSpaceId(clone),
                    mapping, DuplicateRecordCloning.Ignore, false);
                using (var transaction = clone.TransactionManager.StartTransaction())
                {
                    var layers = (LayerTable)transaction.GetObject(clone.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId id in layers)
                    {
                        // Every layer of the copy, default or cloned, is opened for write and
                        // unlocked, and the change is committed before entities are read back.
                        var layer = (LayerTableRecord)transaction.GetObject(id, OpenMode.ForWrite);
                        layer.IsLocked = false;
                    }
                    transaction.Commit();
                }
                using (var transaction = clone.TransactionManager.StartOpenCloseTransaction())
                {
                    for (var index = 0; index < capture.Members.Count; index++)
                    {
                        // ids was filled in member order, so ids[index] is the source of
                        // capture.Members[index]; Lookup maps it to the copy's ObjectId.
                        var copiedId = mapping.Lookup(ids[index]).Value;
                        var copied = transaction.GetObject(copiedId, OpenMode.ForRead) as Entity ??
                            throw new InvalidDataException("快照成员未完整复制。");
                        var member = capture.Members[index];
                        result.Members.Add(new RecognitionShxMemberDto
                        {
                            MemberId = member.MemberId,
                            SourceHandle = member.ObjectHandle,
                            SnapshotHandle = copied.Handle.ToString(),
                            GeometrySha256 = member.GeometryFingerprint
                        });
                    }
                }
                clone.SaveAs(dwg, DwgVersion.Current);
            }
            // The limit is 4 × 1024 × 1024 = 4,194,304 bytes, checked on disk before the file is
            // loaded into memory.
            if (new FileInfo(dwg).Length > 4 * 1024 * 1024L)
            {
                throw new InvalidOperationException("SHX 选区快照超过 4 MiB，请缩小区域。");
            }
            var bytes = File.ReadAllBytes(dwg);
            result.DwgSha256 = RecognitionShxValidation.Hash(bytes);
            result.DwgBase64 = Convert.ToBase64String(bytes);
            RecognitionShxValidation.Bind(result, capture, result.CaptureSha256);
            return result;
        }
        finally
        {
            if (File.Exists(dwg)) { File.Delete(dwg); }
            // The folder is deleted only when empty, so any leftover entry keeps it in place.
            if (Directory.Exists(root) && !Directory.EnumerateFileSystemEntries(root).Any())
            {
                Directory.Delete(root);
            }
        }
    }

    /// <summary>
    /// Walks from the given folder up to its root through Parent, throwing if any level carries the
    /// ReparsePoint attribute, which marks symbolic links and junctions.
    /// </summary>
    private static void CheckDirectory(string path)
    {
        for (var info = new DirectoryInfo(path); info is not null; info = info.Parent)
        {
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("SHX 临时目录不能经过链接。");
            }
        }
    }
}
