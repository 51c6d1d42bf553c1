/*
 * Drives the older AutoCAD translation path against drawings built from JSON object lists. It
 * covers text extraction, workflow writeback onto a translation layer, the writeback executor in
 * bilingual, replace and clone modes, colour sync, source and layer visibility, and the wrap
 * planner's geometry rules. Open writes a temporary .dwg, reads it into a Database and registers
 * it through DocumentCollection's non-public Add, recording both the file and the document.
 * Dispose later closes each document through the non-public Close and deletes each file.
 * Translated fakes a finished translation by prefixing EN to each normalized text and marking it
 * current.
 */
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;
using Pelrenor.Core.Writeback;
using Pelrenor.Plugin.AutoCAD.AgentWorkflow;
using Pelrenor.Plugin.AutoCAD.TranslationEditing;
using Pelrenor.Plugin.AutoCAD.Writeback;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Pelrenor.Plugin.AutoCAD.Tests;

/// <summary>
/// Opens documents in the stand-in host's one DocumentManager (and its working database), so these
/// run alone.
/// </summary>
[CollectionDefinition("legacy-drawings", DisableParallelization = true)]
public sealed class LegacyDrawingCollection;

/// <summary>
/// The older translation path on a stand-in drawing: extraction, the writeback strategies and the
/// executor, colour sync and the visibility controllers.
/// </summary>
[Collection("legacy-drawings")]
public sealed class LegacyTranslationPathTests : IDisposable
{
    // A DBText, a formatted two-paragraph MText, a dimension with its measurement and a block
    // attribute, on layer TEXT (colour 3).
    private const string Sample = """
        { "type": "LayerTableRecord", "handle": "90", "name": "TEXT", "color": "3" },
        { "type": "DBText", "handle": "100", "layer": "TEXT", "position": [5, 8, 0], "height": 5, "textString": "电源控制柜" },
        { "type": "MText", "handle": "101", "layer": "TEXT", "location": [100, 50, 0], "textHeight": 2.5, "width": 40,
          "contents": "注意：{\\fSimSun|b0;所有设备}必须接地。\\P施工前请核对图纸。" },
        { "type": "RotatedDimension", "handle": "102", "layer": "TEXT", "xLine1Point": [0, 0, 0], "xLine2Point": [100, 0, 0], "dimLinePoint": [50, -10, 0], "dimensionText": "<> 毫米" },
        { "type": "BlockReference", "handle": "103", "layer": "TEXT", "position": [200, 0, 0] },
        { "type": "AttributeReference", "handle": "104", "ownerId": "103", "layer": "TEXT", "position": [200, 0, 0], "height": 2, "textString": "编号", "tag": "NO" }
        """;

    /// <summary>
    /// Every path and document a test opens is recorded here so Dispose can clean up even after a
    /// failed assertion.
    /// </summary>
    private readonly List<string> _files = [];
    private readonly List<Document> _documents = [];

    [Fact]
    public void WorkflowWritebackClonesTranslationsOntoTheLayerAndReplacesThemOnRewrite()
    {
        var document = Open(Sample);
        // Four text entities are extracted; block reference 103 has no text of its own, so its
        // attribute 104 is taken instead.
        var entities = AutoCadTextExtractor.ExtractEntities(document, AutoCadTextExtractor.CollectAllTextObjectIds(document));
        Assert.Equal(["100", "101", "102", "104"], entities.Select(entity => entity.ObjectHandle));
        // Formatting codes in the MText become numbered {{F..}} placeholders, and \P becomes a
        // newline in the normalized text.
        Assert.Equal("注意：{{F1}}{{F2}}所有设备{{F3}}必须接地。\n施工前请核对图纸。", entities[1].NormalizedText);
        // BuildSession turns the entities into units targeting en, and Translated fills each unit
        // with EN plus its normalized text.
        var session = Translated(AgentWorkflowCadService.BuildSession(document, entities, "en", []));
        var selection = new AgentWorkflowCadSelection("key", document.Name, "zh", "en", "", [], TranslationColorModes.PreserveSource, true, session);

        var report = AgentWorkflowCadService.WriteConfirmedTranslations(document, new AgentWorkflowWritebackRequest(selection, session));

        Assert.True(report.Success, report.Message);
        // Four entities give four written translations.
        Assert.Equal(4, report.Written);
        var written = Translations(document);
        Assert.Equal(["100", "101", "102", "104"], written.Keys.Order());
        // Each translation is its own entity on PELRENOR_TRANSLATION_EN, keyed in this map by its
        // source handle.
        Assert.All(written.Values, value => Assert.Equal("PELRENOR_TRANSLATION_EN", value.Layer));
        // On writing, the placeholders go back to the original formatting codes and the newline
        // goes back to \P.
        Assert.Equal("EN 注意：{\\fSimSun|b0;所有设备}必须接地。\\P施工前请核对图纸。", written["101"].Text);
        Assert.Equal("EN <> 毫米", written["102"].Text);
        // The attribute's translation is written as a DBText, not as an attribute.
        Assert.Equal("DBText", written["104"].Type);
        // The extractor now skips the translations and a second writeback replaces them.
        Assert.Equal(4, AutoCadTextExtractor.CollectAllTextObjectIds(document).Count);
        // The second writeback succeeds, and cleanup still finds exactly four deletable
        // translations, so the earlier ones were replaced rather than doubled.
        Assert.True(AgentWorkflowCadService.WriteConfirmedTranslations(document, new AgentWorkflowWritebackRequest(selection, session)).Success);
        Assert.Equal(4, new TranslationCleanupService().Analyze(document.Database).Deletable);
    }

    [Fact]
    public void ExecutorModesWriteInPlaceOrBilingualAndFailOnlyUnitsWhoseSourceChanged()
    {
        var document = Open(Sample);
        var session = Translated(AgentWorkflowCadService.BuildSession(document,
            AutoCadTextExtractor.ExtractEntities(document, AutoCadTextExtractor.CollectAllTextObjectIds(document)), "en", []));
        // Changing entity 100 after the session was built leaves that unit's stored source
        // fingerprint out of date.
        Edit(document, "100", entity => ((DBText)entity).TextString = "电源柜");

        var bilingual = new AutoCadWritebackExecutor().Execute(document,
            WritebackPayloadBuilder.Build(new WritebackPlanBuilder().Build(session, "en", WritebackModes.BilingualAppend, false)));
        // Bilingual mode writes three units and fails only the unit whose source changed,
        // agent_100.
        Assert.Equal((3, 1), (bilingual.Written, bilingual.Failed));
        Assert.Equal("agent_100", Assert.Single(bilingual.Failures).UnitId);
        // The expected text keeps the source's <> measurement, adds " / ", and then the
        // translation with its own <> removed, which leaves a double space.
        Assert.Equal("<> 毫米 / EN  毫米", Translations(document)["102"].Text);
        // The MText translation is appended after a \P paragraph break following the source
        // contents.
        Assert.Equal("注意：{\\fSimSun|b0;所有设备}必须接地。\\P施工前请核对图纸。\\PEN 注意：{\\fSimSun|b0;所有设备}必须接地。\\P施工前请核对图纸。", Translations(document)["101"].Text);

        // Applying the results marks the stale unit Failed and the others Written, and raises both
        // the revision and the writeback version from 0 to 1.
        var updated = WritebackSessionUpdater.Apply(session, bilingual.Results);
        Assert.Equal([TranslationUnitStatus.Failed, TranslationUnitStatus.Written, TranslationUnitStatus.Written, TranslationUnitStatus.Written], updated.Units.Select(unit => unit.Status));
        Assert.Equal((1, 1), (updated.Revision, updated.WritebackVersion));

        // Replace mode runs on a freshly opened copy with the original session; nothing was edited
        // there, so all four units succeed.
        var replace = new AutoCadWritebackExecutor().Execute(Open(Sample),
            WritebackPayloadBuilder.Build(new WritebackPlanBuilder().Build(session, "en", WritebackModes.ReplaceSource, false)));
        Assert.Equal(4, replace.Written);
        var inPlace = Translations(_documents[^1]);
        // In replace mode the translation is the source entity itself, keeping handle 100, and
        // cleanup counts these as skipped in-place translations rather than deletable ones.
        Assert.Equal("EN 电源控制柜", inPlace["100"].Text);
        Assert.Equal("100", inPlace["100"].Handle);
        Assert.Equal(4, new TranslationCleanupService().Analyze(_documents[^1].Database).InPlaceSkipped);
    }

    [Fact]
    public void ColourSyncAndVisibilityFollowTheTranslationsAndRestoreTheSources()
    {
        var document = Open(Sample);
        var session = Translated(AgentWorkflowCadService.BuildSession(document,
            AutoCadTextExtractor.ExtractEntities(document, AutoCadTextExtractor.CollectAllTextObjectIds(document)), "en", []));
        // Clone-to-layer writes each translation as its own entity, which the colour and
        // visibility checks below rely on.
        new AutoCadWritebackExecutor().Execute(document, WritebackPayloadBuilder.Build(new WritebackPlanBuilder().Build(session, "en", WritebackModes.CloneToLayer, true)));
        var database = document.Database;

        // Consolidated and preserving the source colour, the ByLayer source colour is resolved to
        // its layer's colour; in translation_layer mode the translation follows its own layer.
        Assert.Equal(new TranslationColorSyncResult(4, 0, 0), new TranslationColorSyncService().Execute(document, TranslationColorModes.PreserveSource, true));
        // The result counts four, and every translation then has colour index 3, the TEXT layer's
        // colour in Sample.
        Assert.All(Translations(document).Values, value => Assert.Equal((short)3, value.Color.ColorIndex));
        new TranslationColorSyncService().Execute(document, TranslationColorModes.TranslationLayer, true);
        // After the switch to translation_layer mode, every translation uses ByLayer colour.
        Assert.All(Translations(document).Values, value => Assert.Equal(ColorMethod.ByLayer, value.Color.ColorMethod));

        // Hiding sources refers to and changes all four, while the translations stay visible;
        // showing them again changes the same four back.
        var hidden = new SourceTextVisibilityController().SetVisible(database, false);
        Assert.Equal((4, 4), (hidden.Referenced, hidden.Changed));
        Assert.All(["100", "101", "102", "104"], handle => Assert.False(Read(document, handle).Visible));
        Assert.All(Translations(document).Values, value => Assert.True(value.Visible));
        var shown = new SourceTextVisibilityController().SetVisible(database, true);
        Assert.Equal(4, shown.Changed);
        Assert.All(["100", "101", "102", "104"], handle => Assert.True(Read(document, handle).Visible));

        using var transaction = database.TransactionManager.StartTransaction();
        // The returned pair is expected to be (0, 1); afterwards TEXT is off, while layer 0 and
        // the translation layer stay on.
        Assert.Equal((0, 1), LayerVisibilityController.ShowOnlyTranslationLayers(database, transaction));
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        bool IsOff(string name) => ((LayerTableRecord)transaction.GetObject(layers[name], OpenMode.ForRead)).IsOff;
        Assert.True(IsOff("TEXT"));
        Assert.False(IsOff("0"));
        Assert.False(IsOff("PELRENOR_TRANSLATION_EN"));
    }

    [Fact]
    public void WrapPlannerRulesForWrappingScalingCellsAndCollisions()
    {
        // 40 heights wide needs a wrap; a wrapped text only when taller than 6 lines and narrow.
        Assert.True(TranslationWrapPlanner.NeedsWrap(100, 2.5, false, false));
        Assert.False(TranslationWrapPlanner.NeedsWrap(90, 2.5, false, false));
        Assert.False(TranslationWrapPlanner.NeedsWrap(60, 2.5, true, false, actualHeight: 10));
        Assert.True(TranslationWrapPlanner.NeedsWrap(60, 2.5, true, false, actualHeight: 20));
        // With zero width and height, the last flag alone forces a wrap.
        Assert.True(TranslationWrapPlanner.NeedsWrap(0, 0, false, true));

        // The candidate widths start at the available 50, end at 15, and each step down is at
        // least 0.25.
        var widths = TranslationWrapPlanner.BuildCandidateWidths(200, 2.5, availableWidth: 50);
        Assert.Equal(50, widths[0]);
        Assert.Equal(15, widths[^1]);
        Assert.True(widths.Zip(widths.Skip(1)).All(pair => pair.First - pair.Second >= 0.25));

        // Reflowing without shrinking comes first; lighter tiers before heavier ones.
        var mtext = TranslationWrapPlanner.BuildMTextScaleCandidates();
        // The first MText candidate keeps both factors at 1.0 in the Reflow tier; single-line
        // candidates start in the Light tier with one factor at 0.95 and end in the Compact tier.
        Assert.Equal(new MTextScaleCandidate(LayoutFitTier.Reflow, 1.0, 1.0), mtext[0]);
        Assert.Equal(new SingleLineScaleCandidate(LayoutFitTier.Light, 1.0, 0.95), TranslationWrapPlanner.BuildSingleLineScaleCandidates()[0]);
        Assert.Equal(LayoutFitTier.Compact, TranslationWrapPlanner.BuildSingleLineScaleCandidates()[^1].Tier);

        // The four segments close a rectangle from (0,0) to (50,20), and the point (25,10) lies
        // inside it.
        LayoutSegment[] walls = [new(0, 0, 0, 20), new(50, 0, 50, 20), new(0, 0, 50, 0), new(0, 20, 50, 20)];
        Assert.True(TranslationWrapPlanner.TryFindEnclosingCell(walls, 25, 10, 2.5, out var cell));
        Assert.Equal(new LayoutRect(0, 0, 50, 20), cell);
        // Without the top wall the rectangle is open, so no enclosing cell is found.
        Assert.False(TranslationWrapPlanner.TryFindEnclosingCell(walls[..3], 25, 10, 2.5, out _));

        var candidate = new LayoutRect(10, 10, 20, 12);
        // Rectangles that only touch along the x = 20 edge do not block, a real overlap does, and
        // a rectangle that wholly contains the candidate is not counted as blocking.
        Assert.False(TranslationWrapPlanner.IsBlockingCollision(candidate, new LayoutRect(20, 10, 30, 12)));
        Assert.True(TranslationWrapPlanner.IsBlockingCollision(candidate, new LayoutRect(15, 11, 30, 20)));
        Assert.False(TranslationWrapPlanner.IsBlockingCollision(candidate, new LayoutRect(-100, -100, 100, 100)));
    }

    public void Dispose()
    {
        // Close is non-public on DocumentCollection, so reflection reaches it; each opened
        // document is closed before its file is deleted.
        var close = typeof(DocumentCollection).GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic)!;
        foreach (var document in _documents) close.Invoke(CoreApplication.DocumentManager, [document]);
        foreach (var file in _files) File.Delete(file);
    }

    /// <summary>
    /// MarkTargetCurrent ties each new target to the current source, which is how a later source
    /// edit, as with entity 100, makes a unit fail at writeback.
    /// </summary>
    private static TranslationSession Translated(TranslationSession session)
        => session with
        {
            Units = session.Units.Select(unit => TranslationResultSafety.MarkTargetCurrent(unit with
            {
                TargetText = "EN " + unit.NormalizedText,
                Status = TranslationUnitStatus.Draft
            })).ToArray()
        };

    /// <summary>
    /// Opens a stand-in drawing file as the active document (the host's own DocumentManager.Add).
    /// </summary>
    private Document Open(string objects)
    {
        // A fresh GUID name per call keeps drawings from different tests apart.
        var path = Path.Combine(Path.GetTempPath(), $"pelrenor-legacy-{Guid.NewGuid():N}.dwg");
        _files.Add(path);
        // This double-dollar raw string inlines the object list through {{objects}} into the
        // drawing's JSON wrapper.
        File.WriteAllText(path, $$"""{ "format": "acad-standin-drawing", "version": 1, "objects": [ {{objects}} ] }""");
        var database = new Database(false, true);
        database.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
        // Add is non-public, so reflection registers the database with the host's DocumentManager
        // and returns the new Document.
        var document = (Document)typeof(DocumentCollection).GetMethod("Add", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(CoreApplication.DocumentManager, [database])!;
        _documents.Add(document);
        return document;
    }

    private static void Edit(Document document, string handle, Action<Entity> edit)
    {
        using var transaction = document.Database.TransactionManager.StartTransaction();
        // The handle must resolve; otherwise the test fails here rather than on an invalid id.
        Assert.True(TranslationEntityReader.TryResolveObjectId(document.Database, handle, out var id));
        edit((Entity)transaction.GetObject(id, OpenMode.ForWrite));
        // Without this commit the edit would not persist in the database.
        transaction.Commit();
    }

    private static (bool Visible, string Layer) Read(Document document, string handle)
    {
        using var transaction = document.Database.TransactionManager.StartTransaction();
        Assert.True(TranslationEntityReader.TryResolveObjectId(document.Database, handle, out var id));
        var entity = (Entity)transaction.GetObject(id, OpenMode.ForRead);
        return (entity.Visible, entity.Layer);
    }

    /// <summary>
    /// Every entity carrying translation metadata, by its source handle.
    /// </summary>
    private static Dictionary<string, (string Handle, string Type, string Layer, string Text, Color Color, bool Visible)> Translations(Document document)
    {
        // Walks every entity in every block table record and keeps those carrying translation
        // metadata; a later entity with the same source handle replaces an earlier one in the map.
        var result = new Dictionary<string, (string, string, string, string, Color, bool)>();
        var database = document.Database;
        using var transaction = database.TransactionManager.StartTransaction();
        foreach (ObjectId blockId in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
        {
            foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead))
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is Entity entity && TranslationMetaXrecord.Read(entity, transaction) is { } meta)
                {
                    // An entity whose text reads as null is stored with an empty string.
                    result[meta.SourceHandle] = (entity.Handle.ToString(), entity.GetType().Name, entity.Layer, CadEntityTextSupport.ReadText(entity) ?? "", entity.Color, entity.Visible);
                }
            }
        }

        return result;
    }
}
