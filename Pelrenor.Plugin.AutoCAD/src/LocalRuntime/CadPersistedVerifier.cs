/*
 * Checks a saved drawing against a JSON manifest of expected translation results and reports the
 * outcome as a result record. Verify first validates the manifest's own fields. Only if that adds
 * no mismatch code does it walk the drawing database, where it matches each marked target entity
 * to a manifest item by unit id and rechecks that item's source entity. Mismatch codes go into one
 * set shared by both passes, so each code appears at most once however often it fires.
 * LoadManifest reads the manifest file, and two temp-file-then-move writers save manifests and
 * results.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class CadPersistedVerifier
{
    private const string InvalidManifest = "manifest_invalid";
    private const string OutputPathMismatch = "output_path_mismatch";
    private const string MetadataInvalid = "metadata_invalid";
    private const string MetadataUnexpected = "metadata_unexpected";
    private const string MetadataDuplicate = "metadata_duplicate";
    private const string MetadataIdentityMismatch = "metadata_identity_mismatch";
    private const string TargetHandleMismatch = "target_handle_mismatch";
    private const string TargetLayerMismatch = "target_layer_mismatch";
    private const string TargetTypeMismatch = "target_type_mismatch";
    private const string TargetTextInvalid = "target_text_invalid";
    private const string SourceMissing = "source_missing";
    private const string SourceTypeMismatch = "source_type_mismatch";
    private const string SourceFingerprintMismatch = "source_fingerprint_mismatch";
    private const string SourceHasTranslationMarker = "source_has_translation_marker";

    /// <summary>
    /// Exceptions raised inside the checks become mismatch codes rather than being thrown. Success
    /// needs several things: no mismatch code, every count equal to the manifest item count, no
    /// source mutation, and a host state in which UI initialization was skipped and the legacy
    /// quick-config setup was not attempted.
    /// </summary>
    public static CadPersistedVerificationResult Verify(
        Document document,
        CadPersistedVerificationManifest manifest,
        string resultPath)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(manifest);
        var result = new CadPersistedVerificationResult
        {
            StartedAt = DateTimeOffset.UtcNow,
            ResultPath = resultPath,
            HostMode = PluginHostEnvironment.IsHeadless ? "autocad_core_console" : "autocad",
            UiInitializationSkipped = PluginHostEnvironment.HeadlessUiInitializationSkipped,
            LegacyQuickConfigInitializationAttempted = PluginHostEnvironment.LegacyQuickConfigInitializationAttempted,
            OutputDwgPath = document.Name,
            OperationId = manifest.OperationId,
            PlanHash = manifest.PlanHash,
            ExpectedItemCount = manifest.Items?.Count ?? 0
        };
        // Ordinal set shared by both passes; repeated codes collapse, so MismatchCount counts
        // distinct codes, not occurrences.
        var mismatches = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            ValidateManifest(document, manifest, mismatches);
            // The database pass relies on a well-formed manifest (unique, non-null unit ids for
            // the dictionary built there), so it is skipped once the manifest is rejected.
            if (mismatches.Count == 0)
            {
                VerifyDatabase(document.Database, manifest, result, mismatches);
            }

            // Sorted ordinally so the same set of problems always serializes in the same order.
            result.MismatchCodes = mismatches.OrderBy(value => value, StringComparer.Ordinal).ToList();
            result.MismatchCount = result.MismatchCodes.Count;
            // Example: 3 manifest items with one source missing gives SourceCheckedCount 2 plus a
            // source_missing code, so Success is false on two counts.
            result.Success = mismatches.Count == 0 &&
                result.CheckedItemCount == result.ExpectedItemCount &&
                result.MetadataCount == result.ExpectedItemCount &&
                result.SourceCheckedCount == result.ExpectedItemCount &&
                result.SourceMutationCount == 0 &&
                result.UiInitializationSkipped &&
                !result.LegacyQuickConfigInitializationAttempted;
        }
        catch (Exception exception)
        {
            // A JsonException is reported as a manifest problem; any other exception becomes the
            // generic verification_failed code, added to codes already collected.
            mismatches.Add(exception is JsonException ? InvalidManifest : "verification_failed");
            result.MismatchCodes = mismatches.OrderBy(value => value, StringComparer.Ordinal).ToList();
            result.MismatchCount = result.MismatchCodes.Count;
            result.Success = false;
        }

        result.FinishedAt = DateTimeOffset.UtcNow;
        return result;
    }

    /// <summary>
    /// Trims and resolves the path before reading it as UTF-8. A literal JSON null deserializes to
    /// null and is turned into a JsonException, the same type a malformed file throws, so callers
    /// see one exception type for both.
    /// </summary>
    public static CadPersistedVerificationManifest LoadManifest(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidDataException("验证清单路径为空。");
        }

        var content = File.ReadAllText(Path.GetFullPath(path.Trim()), Encoding.UTF8);
        return JsonSerializer.Deserialize<CadPersistedVerificationManifest>(content, LocalJson.Options)
            ?? throw new JsonException("验证清单为空。");
    }

    /// <summary>
    /// Serializes to a uniquely named temp file beside the target, deletes any existing file, then
    /// moves the temp into place. The finally block removes the temp file whenever the move did not
    /// happen, such as after a failed delete. The JSON is written as UTF-8 without a byte-order
    /// mark.
    /// </summary>
    public static void WriteResultAtomically(string path, CadPersistedVerificationResult result)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("验证结果路径缺少父目录。"));
        var temp = fullPath + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(result, LocalJson.Options), new UTF8Encoding(false));
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            File.Move(temp, fullPath);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Same temp-file, delete and move sequence as WriteResultAtomically, applied to a manifest.
    /// </summary>
    public static void WriteManifestAtomically(string path, CadPersistedVerificationManifest manifest)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("验证清单路径缺少父目录。"));
        var temp = fullPath + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(manifest, LocalJson.Options), new UTF8Encoding(false));
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            File.Move(temp, fullPath);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// A header failure adds manifest_invalid and returns at once, so per-item checks only run when
    /// Items is present, non-empty and sized to ExpectedSourceCount.
    /// </summary>
    private static void ValidateManifest(
        Document document,
        CadPersistedVerificationManifest manifest,
        HashSet<string> mismatches)
    {
        // Plan hash and drawing identity must each be exactly 64 lowercase hex characters; the
        // receipt revision must be exactly one past the plan revision, e.g. plan 4 needs receipt
        // 5.
        if (manifest.SchemaVersion != 1 ||
            string.IsNullOrWhiteSpace(manifest.OutputDwgPath) ||
            string.IsNullOrWhiteSpace(manifest.OperationId) ||
            string.IsNullOrWhiteSpace(manifest.WorkspaceId) ||
            string.IsNullOrWhiteSpace(manifest.PlanHash) ||
            manifest.PlanHash.Length != 64 || !IsLowerHex(manifest.PlanHash) ||
            string.IsNullOrWhiteSpace(manifest.DrawingIdentity) ||
            manifest.DrawingIdentity.Length != 64 || !IsLowerHex(manifest.DrawingIdentity) ||
            string.IsNullOrWhiteSpace(manifest.DrawingInstanceId) ||
            string.IsNullOrWhiteSpace(manifest.TargetLanguage) ||
            string.IsNullOrWhiteSpace(manifest.TargetLayer) ||
            string.IsNullOrWhiteSpace(manifest.ScopeId) ||
            manifest.PlanRevision <= 0 ||
            manifest.ReceiptRevision != manifest.PlanRevision + 1 ||
            manifest.Items == null ||
            manifest.Items.Count == 0 ||
            manifest.ExpectedSourceCount != manifest.Items.Count)
        {
            mismatches.Add(InvalidManifest);
            return;
        }

        // Compared after trimming and full-path normalization, ignoring case.
        if (!PathsEqual(document.Name, manifest.OutputDwgPath))
        {
            mismatches.Add(OutputPathMismatch);
        }

        // Unit ids must be unique with exact case; source and target handles are unique ignoring
        // case, since a handle may be written in either case.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in manifest.Items)
        {
            // Null and blank checks run before IsHexHandle and the set additions. An item whose
            // source and target handles are equal is rejected. Because || short-circuits, a failed
            // earlier test skips the Add calls, so that item is not recorded for duplicate
            // detection.
            if (item == null ||
                string.IsNullOrWhiteSpace(item.UnitId) ||
                string.IsNullOrWhiteSpace(item.SourceHandle) ||
                string.IsNullOrWhiteSpace(item.SourceObjectType) ||
                string.IsNullOrWhiteSpace(item.SourceFingerprint) ||
                string.IsNullOrWhiteSpace(item.TargetHandle) ||
                string.IsNullOrWhiteSpace(item.TargetLayer) ||
                string.Equals(item.SourceHandle, item.TargetHandle, StringComparison.OrdinalIgnoreCase) ||
                !IsHexHandle(item.SourceHandle) ||
                !IsHexHandle(item.TargetHandle) ||
                !string.Equals(item.TargetLayer, manifest.TargetLayer, StringComparison.Ordinal) ||
                !ids.Add(item.UnitId) || !sources.Add(item.SourceHandle) || !targets.Add(item.TargetHandle))
            {
                mismatches.Add(InvalidManifest);
            }

            // Runs separately so it applies even when the first check already failed, and the
            // pattern skips null items. Only DBText and MText sources are accepted, each with a
            // 64-character lowercase hex fingerprint.
            if (item is { } value &&
                (value.SourceObjectType is not ("DBText" or "MText") ||
                    string.IsNullOrWhiteSpace(value.SourceFingerprint) ||
                    value.SourceFingerprint.Length != 64 ||
                    !IsLowerHex(value.SourceFingerprint)))
            {
                mismatches.Add(InvalidManifest);
            }
        }
    }

    /// <summary>
    /// The first pass scans layout entities that carry translation metadata and indexes them by
    /// unit id. The second pass walks the manifest items, checks each indexed target and reopens
    /// its source by handle. ValidateManifest must have passed first, which keeps ToDictionary free
    /// of null or duplicate keys.
    /// </summary>
    private static void VerifyDatabase(
        Database database,
        CadPersistedVerificationManifest manifest,
        CadPersistedVerificationResult result,
        ISet<string> mismatches)
    {
        var expected = manifest.Items.ToDictionary(item => item.UnitId, StringComparer.Ordinal);
        var targets = new Dictionary<string, PersistedTarget>(StringComparer.Ordinal);
        var markerCount = 0;
        // One transaction serves both passes; objects are only opened for read, and disposing it
        // at method exit ends every open.
        using var transaction = database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead, false);
        foreach (ObjectId blockId in blockTable)
        {
            // Only layout block records such as model space and paper space layouts are scanned;
            // entities inside ordinary block definitions are not counted.
            if (transaction.GetObject(blockId, OpenMode.ForRead, false) is not BlockTableRecord record || !record.IsLayout)
            {
                continue;
            }

            foreach (ObjectId entityId in record)
            {
                if (entityId.IsNull || entityId.IsErased)
                {
                    continue;
                }

                if (transaction.GetObject(entityId, OpenMode.ForRead, false) is not Entity entity ||
                    !CadTranslationMetadata.Has(entity, transaction))
                {
                    continue;
                }

                // Counts every marked entity, including ones whose metadata cannot be read or
                // names an unknown unit, so the count check at the end catches extras.
                markerCount++;
                if (!CadTranslationMetadata.TryRead(entity, transaction, out var metadata))
                {
                    mismatches.Add(MetadataInvalid);
                    continue;
                }

                if (!expected.TryGetValue(metadata.UnitId, out var expectedItem))
                {
                    mismatches.Add(MetadataUnexpected);
                    continue;
                }

                // The first entity seen for a unit id is kept; later ones only raise
                // metadata_duplicate but are still identity-checked below.
                if (targets.ContainsKey(metadata.UnitId))
                {
                    mismatches.Add(MetadataDuplicate);
                }
                else
                {
                    targets.Add(metadata.UnitId, new PersistedTarget(entity, metadata));
                }

                // The metadata must carry the exact schema tag and echo several values: the
                // manifest's operation, plan, workspace and language, and the item's source handle
                // and fingerprint. Every comparison is case-sensitive.
                if (!string.Equals(metadata.Schema, "pelrenor-cad-meta.v1", StringComparison.Ordinal) ||
                    !string.Equals(metadata.OperationId, manifest.OperationId, StringComparison.Ordinal) ||
                    !string.Equals(metadata.PlanHash, manifest.PlanHash, StringComparison.Ordinal) ||
                    !string.Equals(metadata.WorkspaceId, manifest.WorkspaceId, StringComparison.Ordinal) ||
                    !string.Equals(metadata.SourceHandle, expectedItem.SourceHandle, StringComparison.Ordinal) ||
                    !string.Equals(metadata.TargetLanguage, manifest.TargetLanguage, StringComparison.Ordinal) ||
                    !string.Equals(metadata.SourceFingerprint, expectedItem.SourceFingerprint, StringComparison.Ordinal))
                {
                    mismatches.Add(MetadataIdentityMismatch);
                }
            }
        }

        result.MetadataCount = markerCount;
        foreach (var expectedItem in manifest.Items)
        {
            // A manifest item with no marked entity is reported under the same metadata_unexpected
            // code as a stray marker.
            if (!targets.TryGetValue(expectedItem.UnitId, out var target))
            {
                mismatches.Add(MetadataUnexpected);
                continue;
            }

            result.CheckedItemCount++;
            // Records the actual handle even when it fails the comparison below, so the result
            // lists what was found.
            result.TargetHandles.Add(target.Entity.Handle.ToString());
            if (!string.Equals(target.Entity.Handle.ToString(), expectedItem.TargetHandle, StringComparison.OrdinalIgnoreCase))
            {
                mismatches.Add(TargetHandleMismatch);
            }

            if (!string.Equals(target.Entity.Layer, expectedItem.TargetLayer, StringComparison.OrdinalIgnoreCase))
            {
                mismatches.Add(TargetLayerMismatch);
            }

            // The target must be text of the same class name as the recorded source type, e.g. an
            // MText source must be translated into MText.
            if (!(target.Entity is DBText or MText) ||
                !string.Equals(target.Entity.GetType().Name, expectedItem.SourceObjectType, StringComparison.Ordinal))
            {
                mismatches.Add(TargetTypeMismatch);
            }

            var targetText = ReadText(target.Entity);
            // Blank text, or text starting with "[mock:" in any case, fails the target.
            if (string.IsNullOrWhiteSpace(targetText) || targetText.StartsWith("[mock:", StringComparison.OrdinalIgnoreCase))
            {
                mismatches.Add(TargetTextInvalid);
            }

            // Without a readable source entity the type, marker and fingerprint checks cannot run,
            // so the item stops here and is not counted in SourceCheckedCount.
            if (!TryOpenHandle(database, transaction, expectedItem.SourceHandle, out var source) || source is null)
            {
                mismatches.Add(SourceMissing);
                continue;
            }

            result.SourceCheckedCount++;
            if (!string.Equals(source.GetType().Name, expectedItem.SourceObjectType, StringComparison.Ordinal) ||
                source is not (DBText or MText))
            {
                mismatches.Add(SourceTypeMismatch);
                // A source of the wrong type skips the fingerprint comparison, so it is not
                // counted as a mutation.
                continue;
            }

            if (CadTranslationMetadata.Has(source, transaction))
            {
                mismatches.Add(SourceHasTranslationMarker);
            }

            // A fingerprint that differs, or one that cannot be computed at all, counts as a
            // source mutation, which alone blocks Success.
            try
            {
                if (!string.Equals(
                        CadLayoutEvidenceReader.ReadSourceFingerprint(source),
                        expectedItem.SourceFingerprint,
                        StringComparison.Ordinal))
                {
                    result.SourceMutationCount++;
                    mismatches.Add(SourceFingerprintMismatch);
                }
            }
            catch
            {
                result.SourceMutationCount++;
                mismatches.Add(SourceFingerprintMismatch);
            }

            // Catches a translation written onto the source entity itself.
            if (target.Entity.ObjectId == source.ObjectId)
            {
                mismatches.Add(TargetHandleMismatch);
            }
        }

        // Example: 3 items and 4 marked entities (one stray) gives markerCount 4 and fails here. 3
        // markers with two sharing a unit id give only 2 indexed targets, which also fails.
        if (markerCount != manifest.Items.Count || targets.Count != manifest.Items.Count)
        {
            mismatches.Add(MetadataUnexpected);
        }
    }

    /// <summary>
    /// Parses the handle text as hexadecimal into a 64-bit value and looks it up in the database.
    /// Returns false when parsing fails, the handle is unknown or the opened object is not an
    /// entity.
    /// </summary>
    private static bool TryOpenHandle(
        Database database,
        Transaction transaction,
        string handleText,
        out Entity? entity)
    {
        entity = null;
        if (!long.TryParse(handleText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var raw) ||
            !database.TryGetObjectId(new Handle(raw), out var id))
        {
            return false;
        }

        entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
        return entity is not null;
    }

    /// <summary>
    /// MText yields its raw contents including formatting codes; any other entity type yields an
    /// empty string, which the caller treats as invalid text.
    /// </summary>
    private static string ReadText(Entity entity)
        => entity switch
        {
            DBText text => text.TextString,
            MText text => text.Contents,
            _ => string.Empty
        };

    /// <summary>
    /// Any exception from path normalization, such as invalid path characters, counts as not equal.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(left.Trim()),
                Path.GetFullPath(right.Trim()),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true for an empty string; callers check the 64-character length separately.
    /// </summary>
    private static bool IsLowerHex(string value)
    {
        foreach (var ch in value)
        {
            if (ch is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts 1 to 16 hex digits in either case, the most a 64-bit handle needs, so the later long
    /// parse gets a bounded input.
    /// </summary>
    private static bool IsHexHandle(string value)
    {
        if (value.Length == 0 || value.Length > 16)
        {
            return false;
        }

        foreach (var ch in value)
        {
            if (ch is not ((>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F')))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Pairs a marked target entity with its decoded metadata, kept per unit id between the two
    /// passes.
    /// </summary>
    private sealed record PersistedTarget(Entity Entity, CadTranslationMetadataRecord Metadata);
}
