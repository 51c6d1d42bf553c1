/*
 * Stores one workspace binding per drawing (workspace id, drawing identity, last known revision
 * and UTC bind time) as an Xrecord under a fixed key of the named objects dictionary, and reads it
 * back. Read and Write run inside the caller's transaction, while BindCurrentDrawing checks the
 * lease, locks the document, writes in its own transaction and commits. The nested codec stores
 * five "key=value" strings as type-1000 values and rejects any record not matching that shape
 * exactly. ReadForDrawing and the resolver compare drawing identities ordinally.
 */
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class WorkspaceBindingStore
{
    internal const string EntryName = "PELRENOR_WORKSPACE_BINDING";
    internal const string Schema = "pelrenor-workspace-binding.v1";

    /// <summary>
    /// Returns null only when the key is absent. An entry that is not an Xrecord, or whose data is
    /// null or malformed, reaches Decode and throws InvalidDataException, so a damaged binding
    /// surfaces as an exception rather than as unbound.
    /// </summary>
    public static WorkspaceBinding? Read(Database database, Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(transaction);
        var namedObjects = (DBDictionary)transaction.GetObject(
            database.NamedObjectsDictionaryId,
            OpenMode.ForRead,
            false);
        if (!namedObjects.Contains(EntryName))
        {
            return null;
        }

        var objectId = namedObjects.GetAt(EntryName);
        return WorkspaceBindingCodec.Decode((transaction.GetObject(objectId, OpenMode.ForRead, false) as Xrecord)
            ?.Data?.AsArray());
    }

    /// <summary>
    /// 供上层口径使用：只有绑定 drawing_identity 与当前图纸一致时，才认定为已绑定。
    /// </summary>
    public static WorkspaceBinding? ReadForDrawing(
        Database database,
        Transaction transaction,
        string drawingIdentity)
    {
        if (string.IsNullOrWhiteSpace(drawingIdentity))
            throw new ArgumentException("drawing identity 不能为空。", nameof(drawingIdentity));
        var binding = Read(database, transaction);
        // A binding saved for another drawing is reported as null, the same as no binding;
        // WorkspaceBindingResolver keeps those two cases apart.
        if (binding is null || !string.Equals(binding.DrawingIdentity, drawingIdentity, StringComparison.Ordinal))
            return null;
        return binding;
    }

    public static void Write(Database database, Transaction transaction, WorkspaceBinding binding)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(binding);

        var namedObjects = (DBDictionary)transaction.GetObject(
            database.NamedObjectsDictionaryId,
            OpenMode.ForWrite,
            false);
        // The old entry is unhooked from the dictionary and its object erased before the new one
        // is set, so exactly one record sits under the key afterwards.
        if (namedObjects.Contains(EntryName))
        {
            var existing = (ObjectId)namedObjects[EntryName];
            namedObjects.Remove(EntryName);
            // Opening an already erased object with openErased false would throw, so such ids are
            // only removed from the dictionary.
            if (!existing.IsNull && !existing.IsErased)
            {
                var obsolete = transaction.GetObject(existing, OpenMode.ForWrite, false);
                obsolete.Erase();
            }
        }

        // Encode validates and can throw after the old entry was removed in this transaction; the
        // stored binding survives only if that transaction is then aborted rather than committed.
        var record = new Xrecord { Data = WorkspaceBindingCodec.Encode(binding) };
        namedObjects.SetAt(EntryName, record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    public static void BindCurrentDrawing(
        Autodesk.AutoCAD.ApplicationServices.Document document,
        CadDocumentOperationLease lease,
        WorkspaceBinding binding)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(binding);
        // The lease is checked before locking, so a lease that no longer matches this document and
        // drawing identity writes nothing.
        if (!CadDocumentControllerRegistry.IsCurrent(
                lease,
                document,
                binding.DrawingIdentity))
            throw new InvalidOperationException("当前 AutoCAD 文档已失效，拒绝写入 workspace 绑定。");
        // If Write throws, the transaction is disposed without Commit and AutoCAD rolls it back,
        // leaving the previous binding in place.
        using var lockDocument = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();
        Write(document.Database, transaction, binding);
        transaction.Commit();
    }

    /// <summary>
    /// After a change made from this drawing moved the workspace on (a workspace window action, a
    /// registered writeback), the drawing's binding follows it to that revision: Open loads the
    /// bound workspace at the binding's revision and the layout review compares it exactly.
    /// </summary>
    public static WorkspaceBinding Advance(
        Autodesk.AutoCAD.ApplicationServices.Document document,
        CadDocumentOperationLease lease,
        WorkspaceBinding binding,
        long revision)
    {
        // Only revision and bind time change; WorkspaceId and DrawingIdentity are copied. A
        // negative revision is rejected by Validate inside Encode, and the new record is returned
        // only after the commit succeeded.
        var advanced = binding with { LastKnownRevision = revision, BoundAtUtc = DateTimeOffset.UtcNow };
        BindCurrentDrawing(document, lease, advanced);
        return advanced;
    }

    internal static class WorkspaceBindingCodec
    {
        internal static ResultBuffer Encode(WorkspaceBinding binding) =>
            new(EncodeValues(binding).Select(value => new TypedValue(1000, value)).ToArray());

        internal static string[] EncodeValues(WorkspaceBinding binding)
        {
            Validate(binding);
            // Field order is fixed. The timestamp is converted to UTC before the "O" round-trip
            // format, so its text ends in a +00:00 offset, which DecodeFields requires.
            return
            [
                $"schema={Schema}",
                $"workspace_id={binding.WorkspaceId}",
                $"drawing_identity={binding.DrawingIdentity}",
                $"last_known_revision={binding.LastKnownRevision.ToString(CultureInfo.InvariantCulture)}",
                $"bound_at_utc={binding.BoundAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)}"
            ];
        }

        internal static WorkspaceBinding Decode(TypedValue[]? values)
        {
            if (values is null || values.Length != 5)
            {
                throw new InvalidDataException("workspace binding 缺少固定字段。");
            }

            return DecodeFields(values.Select(value => value.TypeCode == 1000 && value.Value is string text
                ? text
                : throw new InvalidDataException("workspace binding 字段类型无效。")).ToArray());
        }

        internal static WorkspaceBinding DecodeFields(IReadOnlyList<string>? values)
        {
            if (values is null || values.Count != 5)
            {
                throw new InvalidDataException("workspace binding 缺少固定字段。");
            }

            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var value in values)
            {
                // Only the first '=' splits, so values may contain '='. A separator at -1 (none)
                // or 0 (empty key) fails, as does one at the last index: in "workspace_id=" the
                // '=' sits at 12 of 13 characters, leaving an empty value.
                var separator = value.IndexOf('=');
                if (separator <= 0 || separator == value.Length - 1)
                {
                    throw new InvalidDataException("workspace binding 字段格式无效。");
                }

                var key = value[..separator];
                var item = value[(separator + 1)..];
                // Duplicates are rejected, so five values can pass the checks below only if they
                // carry exactly the five known keys.
                if (fields.ContainsKey(key))
                {
                    throw new InvalidDataException("workspace binding 包含重复字段。");
                }

                fields.Add(key, item);
            }

            // NumberStyles.None accepts plain digits only, so " 5", "+5" and values above
            // long.MaxValue fail. RoundtripKind keeps the offset written in the text, and any
            // non-zero offset is rejected even if it names a valid instant.
            if (!fields.TryGetValue("schema", out var schema)
                || !string.Equals(schema, Schema, StringComparison.Ordinal)
                || !fields.TryGetValue("workspace_id", out var workspaceId)
                || !fields.TryGetValue("drawing_identity", out var drawingIdentity)
                || !fields.TryGetValue("last_known_revision", out var revisionText)
                || !long.TryParse(revisionText, NumberStyles.None, CultureInfo.InvariantCulture, out var revision)
                || revision < 0
                || !fields.TryGetValue("bound_at_utc", out var boundText)
                || !DateTimeOffset.TryParse(
                    boundText,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var boundAt)
                || boundAt.Offset != TimeSpan.Zero
                || fields.Keys.Count != 5)
            {
                throw new InvalidDataException("workspace binding 内容无效。");
            }

            var binding = new WorkspaceBinding(workspaceId, drawingIdentity, revision, boundAt);
            // Validate applies the length and character rules to decoded text too, so a
            // 200-character or whitespace-only id fails here, with ArgumentException rather than
            // InvalidDataException.
            Validate(binding);
            return binding;
        }

        private static void Validate(WorkspaceBinding binding)
        {
            // Each id is limited to 128 characters without NUL, CR or LF; the default
            // DateTimeOffset counts as a missing bind time.
            if (!IsValidText(binding.WorkspaceId, 128)
                || !IsValidText(binding.DrawingIdentity, 128)
                || binding.LastKnownRevision < 0
                || binding.BoundAtUtc == default)
            {
                throw new ArgumentException("workspace binding 内容无效。", nameof(binding));
            }
        }

        private static bool IsValidText(string? value, int maxLength) =>
            !string.IsNullOrWhiteSpace(value)
            && value.Length <= maxLength
            && value.IndexOf('\0') < 0
            && value.IndexOf('\r') < 0
            && value.IndexOf('\n') < 0;
    }
}

internal enum WorkspaceBindingState
{
    Unbound,
    BoundToCurrentDrawing,
    BoundToOtherDrawing
}

internal static class WorkspaceBindingResolver
{
    /// <summary>
    /// The current identity is checked first, so a blank identity throws even when binding is null.
    /// Ordinal comparison makes a case difference count as another drawing.
    /// </summary>
    internal static WorkspaceBindingState Resolve(
        WorkspaceBinding? binding,
        string currentDrawingIdentity)
    {
        if (string.IsNullOrWhiteSpace(currentDrawingIdentity))
            throw new ArgumentException("drawing identity 不能为空。", nameof(currentDrawingIdentity));
        if (binding is null)
            return WorkspaceBindingState.Unbound;
        return string.Equals(binding.DrawingIdentity, currentDrawingIdentity, StringComparison.Ordinal)
            ? WorkspaceBindingState.BoundToCurrentDrawing
            : WorkspaceBindingState.BoundToOtherDrawing;
    }
}

/// <summary>
/// CAD 侧 workspace 绑定：将 workspace_id + drawing id + 最近已知 revision 持久化在当前图纸
/// NamedObjectsDictionary 的固定条目中。AutoCAD 侧的任何 SQL Server / SQLite / 三件套 连接信息
/// 都不读取、也不写入此条目或其它仓库。
/// </summary>
internal sealed record WorkspaceBinding(
    string WorkspaceId,
    string DrawingIdentity,
    long LastKnownRevision,
    DateTimeOffset BoundAtUtc);
