/*
 * Tries layout candidates for CAD text against the open drawing without keeping any change. Each
 * candidate's text and sizing is applied to a clone of its DBText or MText source inside an
 * uncommitted transaction, and the clone's extents and native fit analysis are recorded. Execute
 * checks the batch against the document and lease, locks the document, snapshots database state,
 * probes each item's candidates in priority order, then snapshots again and throws if the two
 * differ. Expected per-candidate failures become unsuccessful results, while a source mismatch
 * found when an item is first read aborts the whole run.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Pelrenor.Contracts.Local;
using ADatabase = Autodesk.AutoCAD.DatabaseServices.Database;
using AEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using AMText = Autodesk.AutoCAD.DatabaseServices.MText;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal sealed class CadLayoutProbeExecutor
{
    public CadLayoutProbeExecution Execute(
        Document document,
        CadDocumentOperationLease lease,
        BuildCadLayoutCandidatesResultDto candidates,
        string scopeId)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(candidates);
        CadLayoutEvidenceReader.EnsureSupportedProbeHost();
        // scopeId has no null guard of its own; ValidateBatch rejects null, empty or whitespace
        // scope ids, and it must run before Items is read on the next lines.
        ValidateBatch(document, lease, candidates, scopeId);
        using var documentLock = document.LockDocument();
        var sourceHandles = candidates.Items.Select(item => item.SourceHandle).ToArray();
        // The snapshot is taken after locking, so later changes to the drawing during the run can
        // only come from the probes themselves.
        var before = CaptureState(document.Database, sourceHandles);
        var probedItems = new List<CadLayoutProbeSetDto>(candidates.Items.Count);
        var measured = 0;
        foreach (var item in candidates.Items)
        {
            // The identity is read once per item and passed to every probe of that item, so each
            // probe can detect source changes made since the item started.
            var identity = ReadIdentity(document.Database, item);
            var results = new List<CadLayoutProbeResultDto>(item.Candidates.Count);
            foreach (var probeCandidate in item.Candidates.OrderBy(value => value.Priority))
            {
                results.Add(ProbeCandidate(document.Database, item, probeCandidate, identity));
                // Counts attempts, not successes: a candidate whose probe fails still returns a
                // result and is counted.
                measured++;
            }
            probedItems.Add(new CadLayoutProbeSetDto
            {
                UnitId = item.UnitId,
                TranslationCandidateId = item.TranslationCandidateId,
                ProbeVersion = "autocad-2026.v4",
                DrawingInstanceId = candidates.DrawingInstanceId,
                SourceFingerprint = identity.SourceFingerprint,
                StyleFingerprint = identity.StyleFingerprint,
                GeometryFingerprint = identity.GeometryFingerprint,
                Probes = results
            });
        }
        var after = CaptureState(document.Database, sourceHandles);
        var unchanged = before.Equals(after);
        // Any difference in DBMOD, entity, layer or metadata counts, or source fingerprints,
        // discards all results and fails the run instead of returning them.
        if (!unchanged) throw new InvalidOperationException("原生 layout probe 改变了 DWG 可观察状态。");
        return new CadLayoutProbeExecution(new EvaluateCadLayoutRequestDto
        {
            ScopeId = scopeId,
            CreatedFrom = "selection",
            Items = probedItems
        }, measured, before, after, unchanged);
    }

    private static void ValidateBatch(
        Document document,
        CadDocumentOperationLease lease,
        BuildCadLayoutCandidatesResultDto candidates,
        string scopeId)
    {
        var drawingIdentity = CadDrawingIdentity.ComputePathHash(document.Name);
        // Three identity checks must agree: the hash of the document's name, the batch's drawing
        // identity and the lease's, plus a matching instance id and the fixed policy version.
        if (!string.Equals(candidates.DrawingIdentity, drawingIdentity, StringComparison.Ordinal) ||
            !string.Equals(candidates.DrawingIdentity, lease.DrawingIdentity, StringComparison.Ordinal) ||
            !string.Equals(candidates.DrawingInstanceId, lease.DrawingInstanceId, StringComparison.Ordinal) ||
            !string.Equals(candidates.PolicyVersion, "cad-layout.v1", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(scopeId) || candidates.Items is null ||
            candidates.Items.Count == 0 || candidates.Items.Any(item => item is null) ||
            candidates.Items.Select(item => item.UnitId).Distinct(StringComparer.Ordinal).Count() != candidates.Items.Count)
        {
            throw new InvalidDataException("CAD layout candidate batch identity is invalid.");
        }
    }

    private static CadLayoutIdentity ReadIdentity(
        ADatabase database,
        CadLayoutCandidateSetDto item)
    {
        // This transaction only reads; exceptions from OpenSource or ValidateSource are not caught
        // here, so they end Execute for the whole batch.
        using var transaction = database.TransactionManager.StartTransaction();
        var source = CadLayoutEvidenceReader.OpenSource(database, transaction, item.SourceHandle);
        ValidateSource(source, item);
        return CadLayoutEvidenceReader.ReadIdentity(source, transaction);
    }

    private static CadLayoutProbeResultDto ProbeCandidate(
        ADatabase database,
        CadLayoutCandidateSetDto item,
        CadLayoutCandidateDto candidate,
        CadLayoutIdentity expectedIdentity)
    {
        // Taken before validation so that failed results also carry the time of the attempt.
        var measuredAt = DateTimeOffset.UtcNow;
        try
        {
            ValidateCandidate(item, candidate);
            using var transaction = database.TransactionManager.StartTransaction();
            var source = CadLayoutEvidenceReader.OpenSource(database, transaction, item.SourceHandle);
            ValidateSource(source, item);
            // Re-computes all three fingerprints in a fresh transaction and compares them with the
            // item's starting identity, so a source altered by an earlier probe is reported as a
            // failed measurement.
            if (!string.Equals(CadLayoutEvidenceReader.ReadSourceFingerprint(source), expectedIdentity.SourceFingerprint, StringComparison.Ordinal) ||
                !string.Equals(CadLayoutEvidenceReader.ComputeStyleFingerprint(source, transaction), expectedIdentity.StyleFingerprint, StringComparison.Ordinal) ||
                !string.Equals(CadLayoutEvidenceReader.ComputeGeometryFingerprint(source, transaction), expectedIdentity.GeometryFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("CAD source facts changed during native probe.");
            }
            if (!CadProtectedContentCodec.TryRestore(item.SourceObjectType, candidate.TargetText, item.ProtectedRuns, out var resolvedTargetText))
            {
                throw new InvalidDataException("Layout candidate protected runs are invalid.");
            }
            var originProof = CadRecognizedSourceOriginProof.Read(source, transaction);
            // Only the clone is changed; the source entity is read but never modified.
            var clone = source.Clone() as AEntity ?? throw new InvalidOperationException("AutoCAD could not clone the layout probe source.");
            CadLayoutEntityApplier.Apply(clone, candidate.Strategy, candidate.TextHeight, candidate.WidthFactor, candidate.MTextWidth, resolvedTargetText);
            var owner = transaction.GetObject(source.OwnerId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord
                ?? throw new InvalidOperationException("Layout probe source owner is unsupported.");
            // The clone is appended to the source's own owner record so that it is measured in the
            // same space. The transaction is disposed without Commit, so AutoCAD rolls the new
            // entity back.
            owner.AppendEntity(clone);
            transaction.AddNewlyCreatedDBObject(clone, true);
            if (clone is Autodesk.AutoCAD.DatabaseServices.DBText text)
            {
                // AdjustAlignment recomputes the DBText alignment point against the database so
                // the extents read next reflect the applied alignment.
                text.AdjustAlignment(database);
            }
            var extents = clone.GeometricExtents;
            var native = CadNativeLayoutGeometry.Analyze(source, clone, transaction, extents, candidate.TextHeight, originProof);
            // Width and height come from the clone's extents along X and Y, floored at zero.
            var measuredWidth = Math.Max(0, extents.MaxPoint.X - extents.MinPoint.X);
            var measuredHeight = Math.Max(0, extents.MaxPoint.Y - extents.MinPoint.Y);
            return new CadLayoutProbeResultDto
            {
                CandidateHash = candidate.CandidateHash,
                MeasurementSucceeded = true,
                Measurement = new CadNativeTextMeasurementDto
                {
                    Bounds = ToDto(extents),
                    LineCount = ReadLineCount(clone, measuredHeight),
                    Width = measuredWidth,
                    Height = measuredHeight
                },
                FitEvidence = native.FitEvidence,
                Collisions = native.Collisions.ToList(),
                MeasuredAt = measuredAt
            };
        }
        catch (Exception exception) when (
            exception is Autodesk.AutoCAD.Runtime.Exception or
            InvalidDataException or
            InvalidOperationException or
            ArgumentException)
        {
            // A failed result has no Measurement, FitEvidence or Collisions, only the hash, the
            // flag and the timestamp.
            return new CadLayoutProbeResultDto
            {
                CandidateHash = candidate.CandidateHash,
                MeasurementSucceeded = false,
                MeasuredAt = measuredAt
            };
        }
    }

    private static void ValidateCandidate(CadLayoutCandidateSetDto item, CadLayoutCandidateDto candidate)
    {
        // A candidate must name its item's UnitId, TranslationCandidateId and SourceFingerprint,
        // use the fixed policy version and the "preserve_anchor" position policy, and have a hash
        // and positive text height and width factor.
        if (!string.Equals(candidate.UnitId, item.UnitId, StringComparison.Ordinal) ||
            !string.Equals(candidate.TranslationCandidateId, item.TranslationCandidateId, StringComparison.Ordinal) ||
            !string.Equals(candidate.SourceFingerprint, item.SourceFingerprint, StringComparison.Ordinal) ||
            !string.Equals(candidate.PolicyVersion, "cad-layout.v1", StringComparison.Ordinal) ||
            !string.Equals(candidate.PositionPolicy, "preserve_anchor", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(candidate.CandidateHash) || candidate.TextHeight <= 0 || candidate.WidthFactor <= 0)
        {
            throw new InvalidDataException("Layout candidate does not match its source set.");
        }
    }

    private static void ValidateSource(AEntity source, CadLayoutCandidateSetDto item)
    {
        // The runtime type name must equal SourceObjectType exactly, e.g. an MText source requires
        // "MText"; the fingerprint must still equal the one recorded for the item.
        if ((source is not Autodesk.AutoCAD.DatabaseServices.DBText && source is not AMText) ||
            !string.Equals(source.GetType().Name, item.SourceObjectType, StringComparison.Ordinal) ||
            !string.Equals(CadLayoutEvidenceReader.ReadSourceFingerprint(source), item.SourceFingerprint, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Layout probe source no longer matches the workspace snapshot.");
        }
    }

    private static CadProbeDatabaseState CaptureState(ADatabase database, IReadOnlyList<string> sourceHandles)
    {
        var entityCount = 0;
        var metadataCount = 0;
        var sourceFingerprints = new List<string>(sourceHandles.Count);
        using var transaction = database.TransactionManager.StartTransaction();
        var blockTable = (Autodesk.AutoCAD.DatabaseServices.BlockTable)transaction.GetObject(
            database.BlockTableId,
            Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        // Despite the variable name, this walks every block table record, not only model space, so
        // entities in all blocks and layouts are counted.
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId modelSpaceId in blockTable)
        {
            var modelSpace = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(
                modelSpaceId,
                Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId entityId in modelSpace)
            {
                // Erased objects are not opened, and non-entity objects are skipped, so only live
                // entities count.
                if (transaction.GetObject(entityId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false) is not AEntity entity) continue;
                entityCount++;
                if (HasTranslationMetadata(entity, transaction)) metadataCount++;
            }
        }
        var layerTable = (Autodesk.AutoCAD.DatabaseServices.LayerTable)transaction.GetObject(
            database.LayerTableId,
            Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        var layerCount = 0;
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId _ in layerTable) layerCount++;
        // Handles are sorted case-insensitively and upper-cased before hashing, so the composite
        // fingerprint does not depend on item order or handle case.
        foreach (var handle in sourceHandles.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
        {
            var source = CadLayoutEvidenceReader.OpenSource(database, transaction, handle);
            sourceFingerprints.Add(CadDrawingIdentity.ComputeCompositeFingerprint([
                handle.ToUpperInvariant(),
                CadLayoutEvidenceReader.ReadSourceFingerprint(source),
                CadLayoutEvidenceReader.ComputeStyleFingerprint(source, transaction),
                CadLayoutEvidenceReader.ComputeGeometryFingerprint(source, transaction)
            ]));
        }
        // DBMOD is read last, after all entity and layer reads, from the application's system
        // variable.
        return new CadProbeDatabaseState(
            ReadDbMod(),
            entityCount,
            layerCount,
            metadataCount,
            CadDrawingIdentity.ComputeCompositeFingerprint(sourceFingerprints));
    }

    /// <summary>
    /// Counts an entity only if its extension dictionary holds the PELRENOR_TRANSLATION_META key. A
    /// missing dictionary, or an object that is not a DBDictionary, counts as no metadata.
    /// </summary>
    private static bool HasTranslationMetadata(AEntity entity, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        if (entity.ExtensionDictionary.IsNull) return false;
        var extension = transaction.GetObject(entity.ExtensionDictionary, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.DBDictionary;
        return extension?.Contains("PELRENOR_TRANSLATION_META") == true;
    }

    /// <summary>
    /// DBMOD is converted with the invariant culture into an integer, so its value compares
    /// directly between the two snapshots.
    /// </summary>
    private static int ReadDbMod() =>
        Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD"), System.Globalization.CultureInfo.InvariantCulture);

    private static int ReadLineCount(AEntity target, double measuredHeight)
    {
        // DBText is always one line; only MText is estimated.
        if (target is not AMText text) return 1;
        var height = text.ActualHeight > 0 ? text.ActualHeight : measuredHeight;
        // Divides by the text height, floored at 1e-9 to avoid division by zero, and rounds up
        // with a minimum of one. Example: ActualHeight 7.5 and TextHeight 2.5 give 3; ActualHeight
        // 0 with a measured height of 6 gives 2.4, rounded to 3.
        return Math.Max(1, (int)Math.Ceiling(height / Math.Max(text.TextHeight, 1e-9)));
    }

    /// <summary>
    /// Copies both corners of the extents, including Z, into the contract type.
    /// </summary>
    private static CadBounds3Dto ToDto(Autodesk.AutoCAD.DatabaseServices.Extents3d bounds) => new()
    {
        Min = new CadVector3Dto { X = bounds.MinPoint.X, Y = bounds.MinPoint.Y, Z = bounds.MinPoint.Z },
        Max = new CadVector3Dto { X = bounds.MaxPoint.X, Y = bounds.MaxPoint.Y, Z = bounds.MaxPoint.Z }
    };
}

/// <summary>
/// Record value equality compares all five fields, which is what Execute relies on when it compares
/// the before and after snapshots.
/// </summary>
internal sealed record CadProbeDatabaseState(
    int DbMod,
    int EntityCount,
    int LayerCount,
    int MetadataCount,
    string SourceStateFingerprint);

/// <summary>
/// ProbeCount is the number of candidates attempted, failed ones included; StateUnchanged is always
/// true when this is returned, since Execute throws otherwise.
/// </summary>
internal sealed record CadLayoutProbeExecution(
    EvaluateCadLayoutRequestDto EvaluationRequest,
    int ProbeCount,
    CadProbeDatabaseState Before,
    CadProbeDatabaseState After,
    bool StateUnchanged);
