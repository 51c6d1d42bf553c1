/*
 * Stores and reads a nine-field text record under one fixed key in an AutoCAD entity's extension
 * dictionary, tagging the entity with the translation operation that wrote it. Attach creates the
 * dictionary if needed and refuses to overwrite an existing record. TryRead checks the count, the
 * text type, non-blank values and the schema tag before building a record. Matches compares
 * operation, plan hash and unit, while Has only checks for the key. Every call works inside the
 * caller's transaction.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class CadTranslationMetadata
{
    internal const string Schema = "pelrenor-cad-meta.v1";

    public static void Attach(
        Entity target,
        string operationId,
        string planHash,
        string workspaceId,
        string unitId,
        string sourceHandle,
        string targetLanguage,
        string sourceFingerprint,
        DateTimeOffset writtenAt,
        Transaction transaction)
    {
        // An entity without an extension dictionary has a null id, so one is created before it can
        // be opened.
        if (target.ExtensionDictionary.IsNull)
        {
            target.CreateExtensionDictionary();
        }

        var extension = (DBDictionary)transaction.GetObject(target.ExtensionDictionary, OpenMode.ForWrite);
        // Existing metadata is never replaced, so a second Attach on the same entity throws.
        if (extension.Contains("PELRENOR_TRANSLATION_META"))
        {
            throw new InvalidOperationException("目标实体已经包含当前 translation metadata。");
        }

        // Field order sets the positions TryRead reads back: index 0 is the schema tag and 8 is
        // the UTC round-trip timestamp.
        var metadata = new Xrecord
        {
            Data = new ResultBuffer(
                Text(Schema),
                Text(operationId),
                Text(planHash),
                Text(workspaceId),
                Text(unitId),
                Text(sourceHandle),
                Text(targetLanguage),
                Text(sourceFingerprint),
                Text(writtenAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)))
        };
        extension.SetAt("PELRENOR_TRANSLATION_META", metadata);
        // Registering the Xrecord ties it to the transaction, so it is committed or discarded
        // along with it.
        transaction.AddNewlyCreatedDBObject(metadata, true);
    }

    public static bool Matches(
        Entity target,
        string operationId,
        string planHash,
        string unitId,
        Transaction transaction)
    {
        // Comparisons are ordinal and skip workspace, handle, language and fingerprint, and
        // unreadable metadata yields false.
        return TryRead(target, transaction, out var metadata)
            && string.Equals(metadata.OperationId, operationId, StringComparison.Ordinal)
            && string.Equals(metadata.PlanHash, planHash, StringComparison.Ordinal)
            && string.Equals(metadata.UnitId, unitId, StringComparison.Ordinal);
    }

    public static bool Has(Entity target, Transaction transaction)
    {
        if (target.ExtensionDictionary.IsNull)
        {
            return false;
        }

        return transaction.GetObject(target.ExtensionDictionary, OpenMode.ForRead) is DBDictionary extension
            && extension.Contains("PELRENOR_TRANSLATION_META");
    }

    public static bool TryRead(
        Entity target,
        Transaction transaction,
        out CadTranslationMetadataRecord metadata)
    {
        // Assigned only to satisfy the out contract; callers must ignore it when false is
        // returned.
        metadata = null!;
        if (!Has(target, transaction))
        {
            return false;
        }

        var extension = transaction.GetObject(target.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
        if (extension is null)
        {
            return false;
        }
        var data = (transaction.GetObject(extension.GetAt("PELRENOR_TRANSLATION_META"), OpenMode.ForRead) as Xrecord)
            ?.Data?
            .AsArray();
        // A record with eight or ten entries is treated as unreadable rather than partially
        // parsed.
        if (data is null || data.Length != 9)
        {
            return false;
        }
        // Non-text entries become null, so the blank check below rejects them.
        var values = data
            .Select(value => value.TypeCode == (int)DxfCode.Text ? value.Value as string : null)
            .ToArray();
        if (values.Any(string.IsNullOrWhiteSpace) || !string.Equals(values[0], Schema, StringComparison.Ordinal))
        {
            return false;
        }
        metadata = new CadTranslationMetadataRecord(
            values[0]!,
            values[1]!,
            values[2]!,
            values[3]!,
            values[4]!,
            values[5]!,
            values[6]!,
            values[7]!,
            values[8]!);
        return true;
    }

    private static TypedValue Text(string value)
    {
        return new TypedValue((int)DxfCode.Text, value);
    }
}

internal sealed record CadTranslationMetadataRecord(
    string Schema,
    string OperationId,
    string PlanHash,
    string WorkspaceId,
    string UnitId,
    string SourceHandle,
    string TargetLanguage,
    string SourceFingerprint,
    string WrittenAt);
