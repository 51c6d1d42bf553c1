/*
 * Checks the plugin's local rules in this process: drawing identity hashes, the lease tracker that
 * ties work to one activation of one open drawing, the MText codec that shields format codes, and
 * the writeback executor's refusal of stale or replayed plans. The writeback test builds a
 * two-text drawing, wraps it in a Document through the collection's non-public Add, captures a
 * lease, and builds plans with Plan from the live model space. CountModelSpace then shows how many
 * unerased entities the executor left. The matching non-public Close runs in a finally block so
 * the drawing is removed again.
 */
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Pelrenor.Plugin.AutoCAD.Tests;

/// <summary>
/// The rules the commands rest on, in this process against the stand-in library. In the "cad"
/// collection, so its drawing never takes the active document from the workspace test's.
/// </summary>
[Collection("cad")]
public sealed class PluginRuleTests
{
    [Fact]
    public void Drawing_identity_is_lowercase_sha256_and_stable_per_path_and_handle()
    {
        // The path hash is the drawing identity from which the unit and source ids below are
        // built.
        var identity = CadDrawingIdentity.ComputePathHash("/drawings/Plan.dwg");

        Assert.Matches("^[0-9a-f]{64}$", identity);
        // A path that differs only by a "./" segment and letter case must hash the same, while a
        // different file name must not, so the path is normalized before hashing.
        Assert.Equal(identity, CadDrawingIdentity.ComputePathHash("/drawings/./PLAN.DWG"));
        Assert.NotEqual(identity, CadDrawingIdentity.ComputePathHash("/drawings/Plan2.dwg"));
        // Pins the text fingerprint to one fixed lowercase hex digest, so any change of encoding,
        // algorithm or casing fails here.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", CadDrawingIdentity.ComputeTextFingerprint("abc"));
        // ["ab", "c"] and ["a", "bc"] join to the same "abc", so different fingerprints show the
        // composite keeps the boundaries between parts instead of hashing the joined text.
        Assert.NotEqual(CadDrawingIdentity.ComputeCompositeFingerprint(["ab", "c"]), CadDrawingIdentity.ComputeCompositeFingerprint(["a", "bc"]));
        // Unit ids are keyed by identity and handle, and the handle is compared without case,
        // since "2A" and "2a" give one id.
        var unit = CadDrawingIdentity.CreateUnitId(identity, "2A");
        Assert.Equal(unit, CadDrawingIdentity.CreateUnitId(identity, "2a"));
        Assert.NotEqual(unit, CadDrawingIdentity.CreateUnitId(identity, "2B"));
        Assert.NotEqual(unit, CadDrawingIdentity.CreateUnitId(CadDrawingIdentity.ComputePathHash("/other.dwg"), "2A"));
        // Source and unit ids built from the same inputs must differ, so the two kinds of id
        // cannot collide.
        Assert.NotEqual(CadDrawingIdentity.CreateSourceId(identity, "2A"), unit);
        // Ids must fit within 128 characters even though they are derived from a 64-character
        // hash.
        Assert.True(unit.Length <= 128);
    }

    [Fact]
    public void Lease_stays_current_only_within_one_activation_of_one_instance()
    {
        var tracker = new CadDocumentOperationTracker();
        tracker.Activate("a");
        var lease = tracker.Capture("a", "drawing");

        Assert.True(tracker.IsCurrent(lease, "a", "drawing"));
        // A lease is tied to the drawing name it was captured with, so a renamed drawing makes it
        // stale.
        Assert.False(tracker.IsCurrent(lease, "a", "renamed-drawing"));
        // Activating the drawing that is already active does not start a new activation, so the
        // lease stays current.
        tracker.Activate("a");
        Assert.True(tracker.IsCurrent(lease, "a", "drawing"));
        // Switching to "b" and back starts a new activation of "a", and that ends the lease.
        tracker.Activate("b");
        tracker.Activate("a");
        Assert.False(tracker.IsCurrent(lease, "a", "drawing"));

        var reopened = tracker.Capture("a", "drawing");
        // Closing and reopening yields a new drawing instance, so the old lease ends and a fresh
        // capture carries a new instance id.
        tracker.Close("a");
        tracker.Activate("a");
        Assert.False(tracker.IsCurrent(reopened, "a", "drawing"));
        Assert.NotEqual(reopened.DrawingInstanceId, tracker.Capture("a", "drawing").DrawingInstanceId);
        // Only the active drawing can be captured: "a" is active here, so capturing "b" throws.
        Assert.Throws<InvalidOperationException>(() => tracker.Capture("b", "drawing"));
    }

    [Fact]
    public void MText_format_codes_are_protected_and_a_toggle_leaves_its_words_to_translate()
    {
        var text = CadProtectedContentCodec.Extract("MText", @"{\fArial;\LPump room;}");

        // Each protected run becomes a numbered placeholder in order: the opening brace, the font
        // switch, the \L toggle and the closing brace. The words after the toggle, semicolon
        // included, stay as plain text to translate.
        Assert.Equal("⟨F1⟩⟨F2⟩⟨F3⟩Pump room;⟨F4⟩", text.NormalizedText);
        Assert.Equal(["{", @"\fArial;", @"\L", "}"], text.ProtectedRuns.Select(run => run.OriginalText));
    }

    [Fact]
    public void Writeback_refuses_a_stale_batch_and_a_repeated_operation()
    {
        // The host check reads the running host's version; here the host is the stand-in console.
        Assembly.SetEntryAssembly(Assembly.LoadFrom(Path.ChangeExtension(CadConsole.ConsolePath, ".dll")));
        // A fresh in-memory database. Two DBText entities of height 2.5 are added to model space
        // at y 0 and y 20.
        var database = new Database(true, false);
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var model = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
            foreach (var (text, y) in new[] { ("配电箱", 0.0), ("设备编号", 20.0) })
            {
                var entity = new DBText { Position = new Point3d(0, y, 0), Height = 2.5, TextString = text };
                model.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
            }
            transaction.Commit();
        }
        var collection = CoreApplication.DocumentManager;
        // The non-public Add is reached through reflection so that the in-memory database gets a
        // Document, which both the lease and the executor need.
        var document = (Document)typeof(DocumentCollection).GetMethod("Add", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(collection, [database])!;
        try
        {
            // The lease binds the current activation of this document to its identity, the hash of
            // the document name.
            var lease = CadDocumentControllerRegistry.Capture(document, CadDrawingIdentity.ComputePathHash(document.Name));
            // Planned before the edit below, so the fingerprint this plan records for the second
            // entity is out of date once that entity's text changes.
            var stale = Plan(document, lease, "operation-stale");
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                // Plans store handles as hex strings, so the second item's handle is parsed in
                // base 16 to find its entity again.
                var second = (DBText)transaction.GetObject(database.GetObjectId(false, new Handle(Convert.ToInt64(stale.Items[1].SourceHandle, 16)), 0), OpenMode.ForWrite);
                second.TextString = "设备名称";
                transaction.Commit();
            }

            var refused = new CadWritebackExecutor().Execute(document, lease, "workspace-1", stale, "25.1");

            // The untouched first item fails as well, with cad.layout_batch_stale, and the edited
            // one fails with cad.source_changed. Model space still holds only the two originals.
            Assert.Equal(["cad.layout_batch_stale", "cad.source_changed"], refused.Items.Select(item => item.ErrorCode));
            Assert.All(refused.Items, item => Assert.Equal("failed", item.Outcome));
            Assert.Equal(2, CountModelSpace(database));

            // Built after the edit, so its fingerprints are current. Applying it clones both
            // entities to the EN layer, which brings model space from 2 to 4.
            var fresh = Plan(document, lease, "operation-fresh");
            var applied = new CadWritebackExecutor().Execute(document, lease, "workspace-1", fresh, "25.1");
            Assert.All(applied.Items, item => Assert.Equal("applied", item.Outcome));
            Assert.Equal(4, CountModelSpace(database));
            // Running the same plan, and so the same operation id, a second time throws and adds
            // nothing, so the count stays at 4.
            Assert.Throws<InvalidOperationException>(() => new CadWritebackExecutor().Execute(document, lease, "workspace-1", fresh, "25.1"));
            Assert.Equal(4, CountModelSpace(database));
        }
        finally
        {
            // Removes the document even when an assertion has failed, so later tests in the
            // collection never find this drawing open.
            typeof(DocumentCollection).GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(collection, [document]);
        }
    }

    /// <summary>
    /// A clone_to_layer plan over every DBText in model space, with the layout evidence the host
    /// would have adopted: natural fit, unbounded owner, the current source fingerprints.
    /// </summary>
    private static CadWritebackPlanDto Plan(Document document, CadDocumentOperationLease lease, string operationId)
    {
        // DrawingIdentity and DrawingInstanceId come from the lease, so the plan targets exactly
        // the captured activation. PlanHash is only a fixed 64-character value.
        var plan = new CadWritebackPlanDto
        {
            OperationId = operationId,
            PlanHash = new string('a', 64),
            Mode = "clone_to_layer",
            DrawingIdentity = lease.DrawingIdentity,
            DrawingInstanceId = lease.DrawingInstanceId,
            TargetLanguage = "en",
            TargetLayer = "EN"
        };
        using var transaction = document.Database.TransactionManager.StartTransaction();
        var model = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(document.Database), OpenMode.ForRead);
        // Each model-space entity is cast to DBText, which holds because the test drawing contains
        // nothing else.
        foreach (ObjectId id in model)
        {
            var source = (DBText)transaction.GetObject(id, OpenMode.ForRead);
            // Reads the source, style and geometry fingerprints from the live entity, so a plan
            // built after an edit reflects the edited text.
            var identity = CadLayoutEvidenceReader.ReadIdentity(source, transaction);
            var handle = source.Handle.ToString();
            // Unit, candidate and target text are all derived from the handle, so every item
            // differs from every other.
            var (unit, candidate, target) = ("unit-" + handle, "candidate-" + handle, "EN " + handle);
            // The candidate hash covers the unit, the source fingerprint, the candidate, the
            // target text and the layout settings that are also written into Layout below. Its
            // first 24 characters name the layout candidate.
            var hash = CadDrawingIdentity.ComputeCompositeFingerprint(
                [unit, identity.SourceFingerprint, candidate, target, "Natural", "2.5", "1", string.Empty, "preserve_anchor", "cad-layout.v1"]);
            // One 10 by 3 box from the origin serves as both the measured bounds and the candidate
            // bounds, which matches the measurement's width of 10 and height of 3.
            var box = new CadBounds3Dto { Min = new CadVector3Dto(), Max = new CadVector3Dto { X = 10, Y = 3 } };
            plan.Items.Add(new CadWritebackPlanItemDto
            {
                UnitId = unit,
                CandidateId = candidate,
                SourceHandle = handle,
                SourceObjectType = "DBText",
                SourceFingerprint = identity.SourceFingerprint,
                TargetText = target,
                TargetLayer = "EN",
                Layout = new CadWritebackLayoutDto
                {
                    CandidateId = "layout_" + hash[..24],
                    CandidateHash = hash,
                    Strategy = "natural",
                    TextHeight = 2.5,
                    WidthFactor = 1,
                    PositionPolicy = "preserve_anchor",
                    PolicyVersion = "cad-layout.v1",
                    ProbeVersion = CadLayoutProbeVersionValues.AutoCad2026V4,
                    StyleFingerprint = identity.StyleFingerprint,
                    GeometryFingerprint = identity.GeometryFingerprint,
                    MeasuredAt = DateTimeOffset.UtcNow,
                    Measurement = new CadNativeTextMeasurementDto { LineCount = 1, Width = 10, Height = 3, Bounds = box },
                    FitEvidence = new CadLayoutFitEvidenceDto { CoordinateSystem = "source_text_local.v1", RegionKind = "owner_unbounded", CandidateBounds = box }
                }
            });
        }
        return plan;
    }

    /// <summary>
    /// Counts only the entries that are not erased, so a test sees what the executor actually left
    /// in model space.
    /// </summary>
    private static int CountModelSpace(Database database)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var model = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
        return model.Cast<ObjectId>().Count(id => !id.IsErased);
    }
}
