/*
 * Applies a translation plan to an open AutoCAD drawing by cloning each DBText or MText source
 * entity, writing the restored target text and layout onto the clone, and putting the clone on a
 * target layer while the source stays as it was. Execute validates the plan against the document
 * and lease, locks the document, refuses an operation whose tagged clones already exist, then
 * preflights every item in one read-only transaction. If any item fails preflight, the whole batch
 * is reported as failed without writing. Otherwise each item runs in its own transaction, so one
 * item's failure does not roll back the others. The receipt records either an "applied" target
 * handle or a mapped error code for each plan item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

/// <summary>
/// Carries a machine-readable error code as both the exception message and Code; MapErrorCode
/// copies Code straight into the receipt item's ErrorCode.
/// </summary>
internal sealed class CadWritebackException : Exception
{
    public CadWritebackException(string code) : base(code) => Code = code;

    public string Code { get; }
}

internal sealed class CadWritebackExecutor
{
    /// <summary>
    /// Optional callback invoked with the unit id at fixed stages of ExecuteUnit. An exception
    /// thrown from it aborts that unit's transaction, and Execute turns it into a failed receipt
    /// item.
    /// </summary>
    private readonly Action<string, CadWritebackStage>? _faultInjector;

    public CadWritebackExecutor()
        : this(faultInjector: null)
    {
    }

    /// <summary>
    /// Callers inside the assembly can pass an injector; the public constructor passes null, so
    /// every stage callback becomes a no-op.
    /// </summary>
    internal CadWritebackExecutor(Action<string, CadWritebackStage>? faultInjector) =>
        _faultInjector = faultInjector;

    /// <summary>
    /// Problems with the plan, the drawing identity, the probe host or an existing write throw out
    /// of this method and produce no receipt. Once preflight starts, failures are reported per item
    /// instead.
    /// </summary>
    public CadWritebackReceiptDto Execute(
        Document document,
        CadDocumentOperationLease lease,
        string workspaceId,
        CadWritebackPlanDto plan,
        string hostVersion)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(lease);
        ValidatePlan(document, lease, plan);
        // Runs before the document lock is taken; whatever it throws leaves the drawing untouched.
        CadLayoutEvidenceReader.EnsureSupportedProbeHost();
        var results = new List<CadWritebackReceiptItemDto>();
        // The lock is held until the method returns, so the duplicate check, preflight and every
        // unit write all see the same drawing state.
        using var documentLock = document.LockDocument();
        // Must come before any clone is created; it throws rather than returning, so a repeated
        // operation id aborts the whole call.
        EnsureOperationNotAlreadyWritten(document.Database, workspaceId, plan);
        // Maps unit id to error code and is empty only when every item passed all checks.
        var preflightFailures = PreflightBatch(document.Database, plan);
        if (preflightFailures.Count > 0)
        {
            foreach (var item in plan.Items)
            {
                // Items that passed preflight still fail, marked as stale, because the batch is
                // all-or-nothing at this stage. For example, with three items where only the
                // second has "cad.source_changed", the first and third are reported as
                // "cad.layout_batch_stale".
                var code = preflightFailures.TryGetValue(item.UnitId, out var value)
                    ? value
                    : "cad.layout_batch_stale";
                results.Add(new CadWritebackReceiptItemDto
                {
                    UnitId = item.UnitId,
                    Outcome = "failed",
                    SourceHandle = item.SourceHandle,
                    ErrorCode = code,
                    SourceUnchanged = true
                });
            }

            return CreateReceipt(plan, hostVersion, results);
        }

        // Items run in plan order. Each ExecuteUnit commits its own transaction, so earlier
        // successes stay in the drawing even if a later item fails.
        foreach (var item in plan.Items)
        {
            try
            {
                // Any exception, including one from the fault injector, is caught below and
                // mapped. The failed unit's transaction was disposed uncommitted, which is why
                // SourceUnchanged is reported as true.
                results.Add(ExecuteUnit(
                    document.Database,
                    workspaceId,
                    plan,
                    item));
            }
            catch (Exception exception)
            {
                results.Add(new CadWritebackReceiptItemDto
                {
                    UnitId = item.UnitId,
                    Outcome = "failed",
                    SourceHandle = item.SourceHandle,
                    ErrorCode = MapErrorCode(exception),
                    SourceUnchanged = true
                });
            }
        }

        return CreateReceipt(plan, hostVersion, results);
    }

    /// <summary>
    /// Walks every entity in every block table record, not only model space, looking for
    /// translation metadata already written by this workspace and operation. Entities without
    /// metadata are skipped. The read-only transaction is disposed without commit.
    /// </summary>
    private static void EnsureOperationNotAlreadyWritten(
        Database database,
        string workspaceId,
        CadWritebackPlanDto plan)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId blockId in blockTable)
        {
            var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
            foreach (ObjectId entityId in block)
            {
                if (transaction.GetObject(entityId, OpenMode.ForRead) is not Entity entity ||
                    !CadTranslationMetadata.Has(entity, transaction))
                {
                    continue;
                }

                // Metadata that is present but unreadable stops the whole write, because the scan
                // can no longer tell whether this operation already ran.
                if (!CadTranslationMetadata.TryRead(
                        entity,
                        transaction,
                        out var record))
                {
                    throw new InvalidDataException("存在损坏的译文记录，请先核对已有写回。");
                }

                // Both the workspace id and the operation id must match, compared ordinally. The
                // same operation id under another workspace does not block the write.
                if (string.Equals(record.WorkspaceId, workspaceId, StringComparison.Ordinal) &&
                    string.Equals(record.OperationId, plan.OperationId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "该写回操作已经存在 CAD 目标，请核对原回执，不能再次克隆。");
                }
            }
        }
    }

    /// <summary>
    /// CompletedAt is taken when the receipt is built, after all units have finished. Items are
    /// kept in plan order.
    /// </summary>
    private static CadWritebackReceiptDto CreateReceipt(
        CadWritebackPlanDto plan,
        string hostVersion,
        List<CadWritebackReceiptItemDto> results) => new()
    {
        OperationId = plan.OperationId,
        PlanHash = plan.PlanHash,
        DrawingIdentity = plan.DrawingIdentity,
        DrawingInstanceId = plan.DrawingInstanceId,
        HostVersion = hostVersion,
        CompletedAt = DateTimeOffset.UtcNow,
        Items = results
    };

    /// <summary>
    /// Writes a single plan item inside its own transaction. It reopens the source, checks its type
    /// and text fingerprint again, restores protected runs into the target text, clones the source,
    /// applies the layout, appends the clone to the source's owner and tags it with metadata. It
    /// commits only after confirming that the source's state hash is unchanged.
    /// </summary>
    private CadWritebackReceiptItemDto ExecuteUnit(
        Database database,
        string workspaceId,
        CadWritebackPlanDto plan,
        CadWritebackPlanItemDto item)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        Entity source;
        try
        {
            // OpenSource reports an unresolvable handle as InvalidOperationException, which is
            // turned into the source_missing code here.
            source = CadLayoutEvidenceReader.OpenSource(
                database,
                transaction,
                item.SourceHandle);
        }
        catch (InvalidOperationException)
        {
            throw new CadWritebackException("cad.source_missing");
        }

        // The runtime class name must equal the plan's SourceObjectType exactly, and only DBText
        // and MText are accepted.
        if (!string.Equals(
                source.GetType().Name,
                item.SourceObjectType,
                StringComparison.Ordinal) ||
            (source is not DBText && source is not MText))
        {
            throw new CadWritebackException("cad.source_type_mismatch");
        }

        var text = ReadText(source);
        // The fingerprint is computed over the normalized text with protected content extracted.
        // This matches the form that SourceFingerprint was recorded against, not the raw
        // TextString or Contents.
        var protectedSource = CadProtectedContentCodec.Extract(
            source.GetType().Name,
            text);
        var currentFingerprint = CadDrawingIdentity.ComputeTextFingerprint(
            protectedSource.NormalizedText);
        if (!string.Equals(
                currentFingerprint,
                item.SourceFingerprint,
                StringComparison.Ordinal))
        {
            throw new CadWritebackException("cad.source_changed");
        }

        // Snapshot of the source before any write; it is compared with a second snapshot taken
        // just before commit.
        var sourceState = ComputeSourceState(source, text);
        // Protected runs, such as formatting the translation must not alter, are put back into the
        // target text according to the source object type. A failed restore rejects the item
        // before any clone exists.
        if (!CadProtectedContentCodec.TryRestore(
                item.SourceObjectType,
                item.TargetText,
                item.ProtectedRuns,
                out var restoredTargetText))
        {
            throw new CadWritebackException("cad.protected_run_invalid");
        }

        // Blank text, or text beginning with the "[mock:" marker in any letter case, is never
        // written to the drawing.
        if (string.IsNullOrWhiteSpace(restoredTargetText) ||
            restoredTargetText.StartsWith(
                "[mock:",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new CadWritebackException("cad.target_invalid");
        }

        // The clone starts as a copy of the source's properties. It is not in the database until
        // AppendEntity below.
        var clone = (source.Clone() as Entity) ??
                    throw new CadWritebackException("cad.clone_failed");
        try
        {
            CadLayoutEntityApplier.Apply(
                clone,
                item.Layout.Strategy,
                item.Layout.TextHeight,
                item.Layout.WidthFactor,
                item.Layout.MTextWidth,
                restoredTargetText);
            // Each stage callback runs after the step it names and before the next one. Throwing
            // at TargetTextWritten, for example, leaves the clone unappended, so the finally block
            // disposes it.
            _faultInjector?.Invoke(item.UnitId, CadWritebackStage.TargetTextWritten);
            // The layer is created inside this unit's transaction when it is missing, so an
            // aborted unit also discards a newly created layer.
            clone.LayerId = EnsureLayer(
                database,
                transaction,
                item.TargetLayer);
            // The clone goes into the same block table record as the source, which may be model
            // space, paper space or a block definition. An owner that is not a BlockTableRecord is
            // rejected.
            var owner = transaction.GetObject(
                source.OwnerId,
                OpenMode.ForWrite) as BlockTableRecord ??
                        throw new CadWritebackException("cad.owner_unsupported");
            owner.AppendEntity(clone);
            transaction.AddNewlyCreatedDBObject(clone, addToDatabase: true);
            // Runs only after the clone is database-resident, so the DBText alignment geometry is
            // recomputed for the new string within this database.
            if (clone is DBText clonedText)
            {
                clonedText.AdjustAlignment(database);
            }

            _faultInjector?.Invoke(item.UnitId, CadWritebackStage.EntityAppended);
            // Tags the clone with the operation, plan hash, workspace, unit, source handle, target
            // language and source fingerprint. EnsureOperationNotAlreadyWritten later relies on
            // this tag to detect a repeated operation.
            CadTranslationMetadata.Attach(
                clone,
                plan.OperationId,
                plan.PlanHash,
                workspaceId,
                item.UnitId,
                item.SourceHandle,
                plan.TargetLanguage,
                item.SourceFingerprint,
                DateTimeOffset.UtcNow,
                transaction);
            // Reads the tag back through the same transaction to confirm that what was written
            // matches the operation, plan hash and unit.
            if (!CadTranslationMetadata.Matches(
                    clone,
                    plan.OperationId,
                    plan.PlanHash,
                    item.UnitId,
                    transaction))
            {
                throw new CadWritebackException(
                    "cad.metadata_mismatch");
            }

            _faultInjector?.Invoke(item.UnitId, CadWritebackStage.MetadataAttached);
            // The state is recomputed from the live source after all writes, so any change to its
            // handle, type, layer, color, text, position or rotation aborts the unit.
            var sourceAfterWrite = ComputeSourceState(
                source,
                ReadText(source));
            if (!string.Equals(
                    sourceState,
                    sourceAfterWrite,
                    StringComparison.Ordinal))
            {
                throw new CadWritebackException(
                    "cad.source_mutated");
            }

            // Read before commit, while the clone is open in this transaction.
            var targetHandle = clone.Handle.ToString();
            _faultInjector?.Invoke(item.UnitId, CadWritebackStage.BeforeCommit);
            transaction.Commit();
            return new CadWritebackReceiptItemDto
            {
                UnitId = item.UnitId,
                Outcome = "applied",
                SourceHandle = item.SourceHandle,
                TargetHandle = targetHandle,
                SourceUnchanged = true,
                CommittedAt = DateTimeOffset.UtcNow
            };
        }
        finally
        {
            // A clone that never reached AppendEntity has no ObjectId and is not owned by the
            // database, so it is disposed here. Once appended, the transaction handles it.
            if (clone.ObjectId.IsNull)
            {
                clone.Dispose();
            }
        }
    }

    /// <summary>
    /// Structural checks that throw before any lock or transaction. Plan fields must be present,
    /// the drawing's path hash must equal both the plan and the lease identity, and the instance id
    /// must match the lease.
    /// </summary>
    private static void ValidatePlan(
        Document document,
        CadDocumentOperationLease lease,
        CadWritebackPlanDto? plan)
    {
        if (plan is null)
        {
            throw new ArgumentNullException(nameof(plan));
        }

        if (!string.Equals(
                plan.Mode,
                "clone_to_layer",
                StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(plan.OperationId) ||
            string.IsNullOrWhiteSpace(plan.PlanHash) ||
            plan.Items is null || plan.Items.Count == 0)
        {
            throw new InvalidDataException("CAD writeback plan is incomplete.");
        }

        // Identity comes from the document's name, so the same drawing opened under another path
        // yields a different hash and is rejected.
        var currentIdentity = CadDrawingIdentity.ComputePathHash(document.Name);
        if (!string.Equals(plan.DrawingIdentity, currentIdentity, StringComparison.Ordinal) ||
            !string.Equals(plan.DrawingIdentity, lease.DrawingIdentity, StringComparison.Ordinal) ||
            !string.Equals(
                plan.DrawingInstanceId,
                lease.DrawingInstanceId,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "CAD writeback plan targets another drawing instance.");
        }

        // The null checks come first in the chain, so the duplicate checks never run on a null
        // item or layout. Source handles are compared case-insensitively, while unit ids and
        // candidate ids are compared ordinally.
        if (plan.Items.Any(item => item is null || item.Layout is null ||
                                   item.Layout.FitEvidence is null) ||
            plan.Items.Select(item => item.UnitId).Distinct(StringComparer.Ordinal)
                .Count() != plan.Items.Count ||
            plan.Items.Select(item => item.SourceHandle)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != plan.Items.Count ||
            plan.Items.Select(item => item.Layout.CandidateId).Distinct(StringComparer.Ordinal)
                .Count() != plan.Items.Count)
        {
            throw new InvalidDataException(
                "CAD writeback plan contains incomplete or duplicate layout items.");
        }
    }

    /// <summary>
    /// Checks every item against the live drawing without writing, using one shared transaction
    /// that is never committed. Each item's failure is caught and recorded separately. Exception
    /// types outside the filter are not caught and escape from Execute.
    /// </summary>
    private static Dictionary<string, string> PreflightBatch(
        Database database,
        CadWritebackPlanDto plan)
    {
        var failures = new Dictionary<string, string>(StringComparer.Ordinal);
        using var transaction = database.TransactionManager.StartTransaction();
        foreach (var item in plan.Items)
        {
            try
            {
                // Layout evidence is validated before the source is opened, so a malformed plan
                // item maps to cad.layout_plan_invalid even if its source is also missing.
                ValidateLayout(item);
                Entity source;
                try
                {
                    source = CadLayoutEvidenceReader.OpenSource(
                        database,
                        transaction,
                        item.SourceHandle);
                }
                catch (InvalidOperationException)
                {
                    throw new CadWritebackException("cad.source_missing");
                }

                if ((source is not DBText && source is not MText) ||
                    !string.Equals(
                        source.GetType().Name,
                        item.SourceObjectType,
                        StringComparison.Ordinal))
                {
                    throw new CadWritebackException(
                        "cad.source_type_mismatch");
                }

                CadLayoutIdentity currentLayout;
                try
                {
                    // Preflight compares fingerprints produced by the evidence reader, which also
                    // covers the text style and geometry, not only the text.
                    currentLayout = CadLayoutEvidenceReader.ReadIdentity(
                        source,
                        transaction);
                }
                catch (InvalidOperationException)
                {
                    throw new CadWritebackException(
                        "cad.layout_evidence_unavailable");
                }

                if (!string.Equals(
                        currentLayout.SourceFingerprint,
                        item.SourceFingerprint,
                        StringComparison.Ordinal))
                {
                    throw new CadWritebackException("cad.source_changed");
                }

                if (!string.Equals(
                        currentLayout.StyleFingerprint,
                        item.Layout.StyleFingerprint,
                        StringComparison.Ordinal))
                {
                    throw new CadWritebackException(
                        "cad.layout_style_changed");
                }

                if (!string.Equals(
                        currentLayout.GeometryFingerprint,
                        item.Layout.GeometryFingerprint,
                        StringComparison.Ordinal))
                {
                    throw new CadWritebackException(
                        "cad.layout_geometry_changed");
                }
            }
            catch (Exception exception) when (
                exception is CadWritebackException or
                Autodesk.AutoCAD.Runtime.Exception or
                InvalidDataException or
                ArgumentException)
            {
                failures[item.UnitId] = MapErrorCode(exception);
            }
        }

        return failures;
    }

    /// <summary>
    /// Returns the id of an existing layer with the given name, or creates one with default
    /// properties. The layer table is upgraded to write only when a new record is needed.
    /// </summary>
    private static ObjectId EnsureLayer(
        Database database,
        Transaction transaction,
        string layerName)
    {
        var layerTable = (LayerTable)transaction.GetObject(
            database.LayerTableId,
            OpenMode.ForRead);
        if (layerTable.Has(layerName))
        {
            return layerTable[layerName];
        }

        layerTable.UpgradeOpen();
        var layer = new LayerTableRecord
        {
            Name = layerName
        };
        var layerId = layerTable.Add(layer);
        transaction.AddNewlyCreatedDBObject(layer, addToDatabase: true);
        return layerId;
    }

    /// <summary>
    /// MText yields Contents, which holds the raw string with inline formatting codes, not the
    /// plain displayed text.
    /// </summary>
    private static string ReadText(Entity entity) => entity switch
    {
        DBText text => text.TextString,
        MText text => text.Contents,
        _ => throw new CadWritebackException("cad.source_type_mismatch")
    };

    /// <summary>
    /// Checks that the candidate hash is 64 lowercase hex characters and that CandidateId equals
    /// "layout_" plus its first 24 characters. It then checks that the hash matches the recomputed
    /// payload, that the numbers are finite and positive, that the policy strings are the fixed v1
    /// values and that the measurement is complete. Fit evidence and the strategy for the source
    /// type are checked last.
    /// </summary>
    private static void ValidateLayout(CadWritebackPlanItemDto item)
    {
        var layout = item.Layout;
        // The hash format check is first, so the [..24] slice only runs on a 64-character string.
        var invalid =
            !IsLowerSha256(layout.CandidateHash) ||
            !string.Equals(
                layout.CandidateId,
                $"layout_{layout.CandidateHash[..24]}",
                StringComparison.Ordinal) ||
            !MatchesCandidateHash(item) ||
            !IsLowerSha256(layout.StyleFingerprint) ||
            !IsLowerSha256(layout.GeometryFingerprint) ||
            string.IsNullOrWhiteSpace(layout.CandidateId) ||
            layout.Priority < 0 ||
            !IsFinitePositive(layout.TextHeight) ||
            !IsFinitePositive(layout.WidthFactor) ||
            layout.MTextWidth is not null && !IsFinitePositive(layout.MTextWidth.Value) ||
            !string.Equals(
                layout.PositionPolicy,
                "preserve_anchor",
                StringComparison.Ordinal) ||
            !string.Equals(
                layout.PolicyVersion,
                "cad-layout.v1",
                StringComparison.Ordinal) ||
            !CadLayoutProbeVersionValues.IsSupported(layout.ProbeVersion) ||
            layout.MeasuredAt == default ||
            layout.Measurement is null ||
            layout.Measurement.Bounds is null ||
            layout.Measurement.Bounds.Min is null ||
            layout.Measurement.Bounds.Max is null ||
            layout.Measurement.LineCount <= 0 ||
            !IsFiniteNonNegative(layout.Measurement.Width) ||
            !IsFiniteNonNegative(layout.Measurement.Height) ||
            !IsFiniteBounds(layout.Measurement.Bounds);
        if (invalid)
        {
            throw new InvalidDataException(
                "CAD writeback layout evidence is incomplete.");
        }

        ValidateFitEvidence(layout.FitEvidence);
        // DBText accepts natural, adjust_width_factor or reduce_text_height, and must not carry
        // MTextWidth. MText accepts natural, expand_mtext_width or reduce_text_height, and needs
        // MTextWidth only when expanding.
        var strategyMismatch =
            item.SourceObjectType is not ("DBText" or "MText") ||
            item.SourceObjectType == "DBText" &&
            (layout.Strategy is not (
                 "natural" or
                 "adjust_width_factor" or
                 "reduce_text_height") ||
             layout.MTextWidth is not null) ||
            item.SourceObjectType == "MText" &&
            (layout.Strategy is not (
                 "natural" or
                 "expand_mtext_width" or
                 "reduce_text_height") ||
             layout.Strategy == "expand_mtext_width" &&
             layout.MTextWidth is null);
        if (strategyMismatch)
        {
            throw new InvalidDataException(
                "CAD writeback layout strategy does not match its source type.");
        }
    }

    /// <summary>
    /// Validates the local fit region in the source text's coordinate system. An unbounded owner
    /// must have no available bounds, zero clearance and no boundary ids. A rectangular cell needs
    /// 1 to 4 boundary ids and a table cell exactly 1, and both need available bounds that contain
    /// the candidate bounds inset by the clearance.
    /// </summary>
    private static void ValidateFitEvidence(CadLayoutFitEvidenceDto evidence)
    {
        if (!string.Equals(
                evidence.CoordinateSystem,
                "source_text_local.v1",
                StringComparison.Ordinal) ||
            evidence.CandidateBounds is null ||
            !IsFiniteBounds(evidence.CandidateBounds) ||
            !IsFiniteNonNegative(evidence.Clearance) ||
            evidence.BoundaryIds is null ||
            evidence.BoundaryIds.Any(
                value => string.IsNullOrWhiteSpace(value) || value.Length > 128) ||
            evidence.BoundaryIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
            evidence.BoundaryIds.Count)
        {
            throw new InvalidDataException(
                "CAD writeback local fit evidence is invalid.");
        }

        if (string.Equals(
                evidence.RegionKind,
                "owner_unbounded",
                StringComparison.Ordinal))
        {
            if (evidence.AvailableBounds is not null ||
                evidence.Clearance != 0 ||
                evidence.BoundaryIds.Count != 0)
            {
                throw new InvalidDataException(
                    "Unbounded owner evidence contains a hard region.");
            }

            return;
        }

        var rectangle = string.Equals(
            evidence.RegionKind,
            "enclosing_rectangular_cell",
            StringComparison.Ordinal);
        var cell = string.Equals(
            evidence.RegionKind,
            "autocad_table_cell",
            StringComparison.Ordinal);
        var invalidRegion = !rectangle && !cell ||
                            evidence.AvailableBounds is null ||
                            !IsFiniteBounds(evidence.AvailableBounds) ||
                            rectangle &&
                            (evidence.BoundaryIds.Count < 1 ||
                             evidence.BoundaryIds.Count > 4) ||
                            cell && evidence.BoundaryIds.Count != 1 ||
                            !Contains2d(
                                evidence.AvailableBounds,
                                evidence.CandidateBounds,
                                evidence.Clearance);
        if (invalidRegion)
        {
            throw new InvalidDataException(
                "CAD writeback hard region does not contain its candidate.");
        }
    }

    /// <summary>
    /// Only X and Y are compared; Z is ignored. For example, outer X from 0 to 10 with clearance 1
    /// needs inner Min.X of at least 1 and Max.X of at most 9, each loosened by 1e-8.
    /// </summary>
    private static bool Contains2d(
        Pelrenor.Contracts.Local.CadBounds3Dto outer,
        Pelrenor.Contracts.Local.CadBounds3Dto inner,
        double clearance)
    {
        const double tolerance = 1e-8;
        return inner.Min.X >= outer.Min.X + clearance - tolerance &&
               inner.Max.X <= outer.Max.X - clearance + tolerance &&
               inner.Min.Y >= outer.Min.Y + clearance - tolerance &&
               inner.Max.Y <= outer.Max.Y - clearance + tolerance;
    }

    /// <summary>
    /// Accepts exactly 64 characters drawn from 0-9 and a-f, so an uppercase hex digest is
    /// rejected.
    /// </summary>
    private static bool IsLowerSha256(string? value) =>
        value is not null &&
        value.Length == 64 &&
        value.All(
            ch => (ch is >= '0' and <= '9') ||
                  (ch is >= 'a' and <= 'f'));

    /// <summary>
    /// Rebuilds the candidate hash from length-prefixed fields in a fixed order. These are the unit
    /// id, source fingerprint, item candidate id, target text, strategy operation name, text
    /// height, width factor, MText width and the two policy strings. An unknown strategy fails
    /// before any hashing.
    /// </summary>
    private static bool MatchesCandidateHash(CadWritebackPlanItemDto item)
    {
        var layout = item.Layout;
        var layoutOperation = layout.Strategy switch
        {
            "natural" => "Natural",
            "expand_mtext_width" => "ExpandMTextWidth",
            "adjust_width_factor" => "AdjustWidthFactor",
            "reduce_text_height" => "ReduceTextHeight",
            _ => string.Empty
        };
        if (layoutOperation.Length == 0)
        {
            return false;
        }

        var payload = new System.Text.StringBuilder();
        AppendHashField(payload, item.UnitId);
        AppendHashField(payload, item.SourceFingerprint);
        AppendHashField(payload, item.CandidateId);
        AppendHashField(payload, item.TargetText);
        AppendHashField(payload, layoutOperation);
        // The "R" format with the invariant culture gives a culture-independent round-trip string,
        // so 2.5 always becomes "2.5" and never "2,5".
        AppendHashField(
            payload,
            layout.TextHeight.ToString(
                "R",
                System.Globalization.CultureInfo.InvariantCulture));
        AppendHashField(
            payload,
            layout.WidthFactor.ToString(
                "R",
                System.Globalization.CultureInfo.InvariantCulture));
        // A missing MText width hashes as an empty field, written as "0:".
        AppendHashField(
            payload,
            layout.MTextWidth?.ToString(
                "R",
                System.Globalization.CultureInfo.InvariantCulture) ??
            string.Empty);
        AppendHashField(payload, layout.PositionPolicy);
        AppendHashField(payload, layout.PolicyVersion);

        using var hash = System.Security.Cryptography.SHA256.Create();
        // SHA-256 of the UTF-8 payload, lowercased so it can be compared ordinally with the
        // lowercase CandidateHash.
        var computed = Convert.ToHexString(
                hash.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(payload.ToString())))
            .ToLowerInvariant();
        return string.Equals(computed, layout.CandidateHash, StringComparison.Ordinal);
    }

    /// <summary>
    /// The length prefix keeps field boundaries unambiguous without a separator. For example, "ab"
    /// then "c" gives "2:ab1:c", while "a" then "bc" gives "1:a2:bc".
    /// </summary>
    private static void AppendHashField(
        System.Text.StringBuilder builder,
        string value) => builder.Append(
        value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture))
        .Append(':')
        .Append(value);

    private static bool IsFinitePositive(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;

    private static bool IsFiniteNonNegative(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;

    /// <summary>
    /// Each axis needs Min no greater than Max, so a zero-size box is accepted but an inverted one
    /// is not.
    /// </summary>
    private static bool IsFiniteBounds(CadBounds3Dto bounds) =>
        bounds.Min is not null && bounds.Max is not null &&
        IsFinite(bounds.Min.X) && IsFinite(bounds.Min.Y) && IsFinite(bounds.Min.Z) &&
        IsFinite(bounds.Max.X) && IsFinite(bounds.Max.Y) && IsFinite(bounds.Max.Z) &&
        bounds.Min.X <= bounds.Max.X && bounds.Min.Y <= bounds.Max.Y &&
        bounds.Min.Z <= bounds.Max.Z;

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Hashes the source's handle, type name, layer, color, text, insertion point and rotation,
    /// joined with "|". The result is uppercase hex and is compared only with another value from
    /// this method.
    /// </summary>
    private static string ComputeSourceState(Entity entity, string text)
    {
        const string separator = "|";
        var parts = new[]
        {
            entity.Handle.ToString(),
            entity.GetType().Name,
            entity.Layer,
            entity.Color.ToString(),
            text,
            entity is DBText dbText ? dbText.Position.ToString() : ((MText)entity).Location.ToString(),
            entity is DBText dbText2
                ? dbText2.Rotation.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                : ((MText)entity).Rotation.ToString(
                    "R",
                    System.Globalization.CultureInfo.InvariantCulture)
        };
        var payload = string.Join(separator, parts);
        using var hash = System.Security.Cryptography.SHA256.Create();
        return Convert.ToHexString(
            hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Known codes pass through unchanged. AutoCAD runtime errors become host_api_failed, data and
    /// argument errors become layout_plan_invalid, and anything else becomes transaction_failed.
    /// </summary>
    private static string MapErrorCode(Exception exception) => exception switch
    {
        CadWritebackException known => known.Code,
        Autodesk.AutoCAD.Runtime.Exception => "cad.host_api_failed",
        InvalidDataException or ArgumentException => "cad.layout_plan_invalid",
        _ => "cad.transaction_failed"
    };
}
