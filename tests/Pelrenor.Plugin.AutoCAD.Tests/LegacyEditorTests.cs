/*
 * Exercises the rules behind the editor screens without opening any window. A live agent workflow
 * run is driven through a locally started provider server, and its events feed translation rows.
 * Other tests cover grouped editor rows with edit, cancel and QA filtering, glossary term
 * highlighting, the drawing baseline with history restore, glossary appends, preference
 * persistence, extraction-batch scope, and row risk labels. Each test builds its own session from
 * the Session and Unit helpers at the bottom. The only process-wide state is the TW_CONFIG
 * environment variable, which the workflow test sets and then clears in its finally block.
 */
using Pelrenor.Core.Documents;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;
using Pelrenor.Plugin.AutoCAD;
using Pelrenor.Plugin.AutoCAD.AgentWorkflow;
using Pelrenor.Plugin.AutoCAD.UI;
using Pelrenor.Plugin.AutoCAD.ViewModels;
using Pelrenor.Stubs.ProviderServer;

namespace Pelrenor.Plugin.AutoCAD.Tests;

/// <summary>
/// The UI-free rules under the editor screens nothing opens yet: the workflow window's runner and
/// rows, the translation editor's rows, drawing baseline, glossary upkeep, preferences and scope.
/// </summary>
public sealed class LegacyEditorTests
{
    [Fact]
    public async Task Workflow_runner_feeds_the_program_events_to_the_window_rows_and_cancels()
    {
        // The server's Origin becomes the endpoint in the config written below, which is how the
        // live run is pointed at this server; disposal at the end of the method shuts it down.
        using var server = ProviderStandIn.OnFreePort("sk-test");
        var directory = Directory.CreateTempSubdirectory("pelrenor-agent-").FullName;
        var configPath = Path.Combine(directory, "pelrenor.p1.json");
        // This is a triple-dollar raw string, so single braces stay literal JSON and only the
        // {{{...}}} hole interpolates: the server origin with chat/completions appended.
        File.WriteAllText(configPath, $$$"""{"translation":{"translator":"deepseek","endpoint":"{{{server.Origin}}}chat/completions","api_key":"sk-test","model":"deepseek-chat"}}""");
        var glossaryPath = Path.Combine(directory, "terms.csv");
        // One glossary row covers the first unit's text; the assertions below expect that unit to
        // take the glossary target, while the second unit gets the server's reply.
        File.WriteAllText(glossaryPath, WorkspaceEditorGlossaryMaintenance.Header + "\n总平面图,Site Plan,zh,en,,100,false,\n");
        // TW_CONFIG tells the runner where the config file is; because it is process-wide, the
        // finally block resets it to null.
        Environment.SetEnvironmentVariable("TW_CONFIG", configPath);
        var session = Session(Unit("u1", "总平面图"), Unit("u2", "消防泵房"));
        // The glossary path list is what carries terms.csv into the run, as the TargetText
        // assertion further down confirms.
        var selection = new AgentWorkflowCadSelection("doc", "a.dwg", "zh", "en", "", [glossaryPath], "preserve_source", true, session);
        try
        {
            var events = new List<AgentWorkflowEvent>();
            // Built with a null path, the runner runs normally here, whereas a path to a missing
            // dll makes RunAsync throw FileNotFoundException.
            using var runner = new AgentWorkflowRunner(null);
            // Events are collected in arrival order through events.Add; the second callback is
            // ignored by this test.
            var exitCode = await runner.RunAsync(AgentWorkflowMode.Live, events.Add, _ => { }, selection.SerializeWorkflowInput(), CancellationToken.None);

            Assert.Equal(0, exitCode);
            Assert.Equal("run_started", events[0].Kind);
            // Exactly one progress event must have stage draft and status summary, and its Units
            // must carry drafts for both session units.
            var draft = Assert.Single(events, e => e is { Kind: "progress", Stage: "draft", Status: "summary" });
            Assert.Equal(2, draft.Units!.Length);
            // The last event is the result: outcome Passed, with the final translation for each
            // unit.
            var result = events[^1];
            Assert.Equal(("result", "Passed"), (result.Kind, result.Outcome));
            // Rows are numbered from 1 and later matched to drafts and results by UnitId rather
            // than by position.
            var rows = session.Units.Select((unit, index) =>
                new AgentWorkflowTranslationRow(index + 1, unit.UnitId, unit.SourceEntity.ObjectHandle, "MText", unit.NormalizedText, unit.SourceText)).ToList();
            foreach (var row in rows)
            {
                row.ApplyDraft(draft.Units.Single(unit => unit.UnitId == row.UnitId));
                // With only a draft applied, a row is not yet included; once the final translation
                // arrives it becomes included, editable and unedited.
                Assert.False(row.IsIncluded);
                row.ApplyTranslation(result.Units!.Single(unit => unit.UnitId == row.UnitId));
            }

            // The glossary reached the program through glossary_paths.
            Assert.Equal(["Site Plan", "[en] 房泵防消"], rows.Select(row => row.TargetText));
            Assert.All(rows, row => Assert.True(row.IsIncluded && row.CanEdit && !row.WasEdited));
            // A manual change to TargetText marks the row edited with the manual-edit status
            // label, and RestoreWorkflowTarget brings back the workflow's own value.
            rows[1].TargetText = "Fire Pump Room";
            Assert.Equal(("人工已修改", true), (rows[1].WorkflowStatus, rows[1].WasEdited));
            rows[1].RestoreWorkflowTarget();
            Assert.Equal("[en] 房泵防消", rows[1].TargetText);

            // Cancelling from inside the first event callback shows that RunAsync watches the
            // token during the run; ThrowsAnyAsync also accepts subclasses of
            // OperationCanceledException.
            using var cancellation = new CancellationTokenSource();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => runner.RunAsync(
                AgentWorkflowMode.Live, _ => cancellation.Cancel(), _ => { }, selection.SerializeWorkflowInput(), cancellation.Token));
            // A runner given a path to a nonexistent dll fails with FileNotFoundException, even
            // for a trivial {} input.
            await Assert.ThrowsAsync<FileNotFoundException>(() => new AgentWorkflowRunner(Path.Combine(directory, "missing.dll"))
                .RunAsync(AgentWorkflowMode.Live, _ => { }, _ => { }, "{}", CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TW_CONFIG", null);
            // The recursive delete removes the config and glossary files written into the temp
            // directory.
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void Editor_row_edits_its_whole_group_and_shows_only_the_findings_that_apply()
    {
        // Both units share one text but have handles 1A and 1B; only u1 carries findings: a
        // blocker for an empty translation and a medium glossary conflict.
        var units = new[]
        {
            Unit("u1", "钢梁支座", "1A") with { QaFindings = [new QaFinding("translation.empty", "blocker", "empty"), new QaFinding("glossary.conflict", "medium", "two")] },
            Unit("u2", "钢梁支座", "1B")
        };
        // The row groups the units under their shared source text and shows their findings under
        // display labels.
        var row = new WorkspaceEditorRow("钢梁支座", units);
        Assert.Equal(["译文为空", "术语存在多个候选"], row.QaFindings.Select(item => item.CodeLabel));
        // Of the two severities present, blocker outranks medium.
        Assert.Equal("blocker", row.HighestQaSeverity);

        // Once a non-empty target is typed, the empty-translation finding no longer applies and
        // drops out of the shown findings, while the glossary conflict stays.
        row.BeginEdit();
        row.Target = "Steel beam support";
        Assert.True(row.HasUncommittedEdit);
        Assert.Equal(["术语存在多个候选"], row.QaFindings.Select(item => item.CodeLabel));
        // Every unit in the group gets the same target, Draft status, the manual source tag and a
        // fingerprint of the source text, and keeps only the findings that still apply.
        var edited = row.CreateEditedUnits();
        Assert.All(edited, unit => Assert.Equal(
            ("Steel beam support", TranslationUnitStatus.Draft, "manual", TranslationResultSafety.ComputeSourceFingerprint("钢梁支座")),
            (unit.TargetText, unit.Status, unit.TranslationSource, unit.TargetSourceFingerprint)));
        Assert.Equal(["glossary.conflict"], edited[0].QaFindings.Select(finding => finding.Code));

        // Committing clears the uncommitted flag, so the next BeginEdit starts from the committed
        // target.
        row.ApplyCommittedUnits(edited);
        Assert.False(row.HasUncommittedEdit);
        row.BeginEdit();
        // A whitespace-only target counts as no target: the units go back to Extracted with an
        // empty target and an empty translation source.
        row.Target = " ";
        Assert.All(row.CreateEditedUnits(), unit => Assert.Equal((string.Empty, TranslationUnitStatus.Extracted, string.Empty), (unit.TargetText, unit.Status, unit.TranslationSource)));
        // CancelEdit throws away the blank edit and restores the committed target.
        row.CancelEdit();
        Assert.Equal("Steel beam support", row.Target);

        // TryGetNextObjectHandle cycles through the group's handles with 1-based positions: three
        // calls over two units give 1A@1, 1B@2 and then wrap to 1A@1.
        var handles = Enumerable.Range(0, 3).Select(_ => row.TryGetNextObjectHandle(out var handle, out var position, out _) ? $"{handle}@{position}" : "").ToArray();
        Assert.Equal(["1A@1", "1B@2", "1A@1"], handles);
    }

    [Fact]
    public void Editor_row_highlights_the_earliest_longest_glossary_terms()
    {
        // The entries overlap on purpose: one term contains another, and one term has four entries
        // (Bearing, Support twice at different priorities, and a do-not-translate entry).
        var glossary = new Glossary([
            new GlossaryEntry("钢梁", "Steel beam", "zh", "en", "", 50),
            new GlossaryEntry("梁", "Beam", "zh", "en", "", 90),
            new GlossaryEntry("支座", "Bearing", "zh", "en", "", 10),
            new GlossaryEntry("支座", "Support", "zh", "en", "", 80),
            new GlossaryEntry("支座", "Support", "zh", "en", "", 20),
            new GlossaryEntry("支座", "", "zh", "en", "", 5, DoNotTranslate: true)
        ]);
        // The source is scanned left to right; at position 0 the longer two-character term wins
        // over its one-character suffix, which then still matches on its own at the end.
        var row = new WorkspaceEditorRow("钢梁支座梁", [Unit("u1", "钢梁支座梁")]);
        row.SetGlossaryTerms(glossary, "zh", "en", "");

        Assert.Equal([("钢梁", true), ("支座", true), ("梁", true)], row.SourceRuns.Select(run => (run.Text, run.IsGlossaryTerm)));
        var bearing = row.TermHits.Single(hit => hit.SourceText == "支座");
        // The candidates are ordered by priority with duplicate targets merged, so Support (80)
        // comes before Bearing (10), and the do-not-translate entry (priority 5) comes last under
        // the keep-source label.
        Assert.Equal(["Support", "Bearing", "保留原文"], bearing.Candidates.Select(candidate => candidate.DisplayText));
        // Picking the keep-source candidate inserts the source term itself.
        Assert.Equal("支座", bearing.ResolveInsertText(bearing.Candidates[^1]));
    }

    [Fact]
    public void Drawing_baseline_replaces_session_targets_and_history_fills_only_blank_units_in_scope()
    {
        // u1 is already written with an old target; u2 is still Pending but holds a target with
        // confidence 0.9; u3 is empty.
        var session = Session(
            Unit("u1", "配电箱", "1A") with { TargetText = "Old box", Status = TranslationUnitStatus.Written },
            Unit("u2", "设备编号", "1B") with { TargetText = "Equipment No.", Confidence = 0.9 },
            Unit("u3", "标高", "1C"));
        // The history must be captured before ApplyCadBaseline wipes the session targets.
        var history = WorkspaceEditorSessionBaseline.CaptureTwCandidates(session);
        // Keys compare case-insensitively, so the lowercase 1a matches u1's handle 1A; the
        // snapshot pairs the drawing's text with a fingerprint of u1's current source.
        var cad = new Dictionary<string, ExistingTranslationSnapshot>(StringComparer.OrdinalIgnoreCase)
        {
            ["1a"] = new("Distribution box", TranslationResultSafety.ComputeSourceFingerprint("配电箱"))
        };

        // Every target is cleared back to Extracted; only units with a drawing snapshot get their
        // text back, as Draft from xrecord. Here that is one unit.
        var baseline = WorkspaceEditorSessionBaseline.ApplyCadBaseline(session, cad, out var restored);

        Assert.Equal(1, restored);
        Assert.Equal(
            [("Distribution box", TranslationUnitStatus.Draft, "xrecord"), ("", TranslationUnitStatus.Extracted, ""), ("", TranslationUnitStatus.Extracted, "")],
            baseline.Units.Select(unit => (unit.TargetText, unit.Status, unit.TranslationSource)));
        // Only blank units inside the scope set are filled from history. u1 is in scope but
        // already has the drawing text, u2 gets its old target, and u3 is out of scope, so count
        // is 1.
        var filled = WorkspaceEditorSessionBaseline.RestoreTwCandidates(baseline, history, new HashSet<string> { "u1", "u2" }, out var count);
        Assert.Equal(1, count);
        Assert.Equal(["Distribution box", "Equipment No.", ""], filled.Units.Select(unit => unit.TargetText));
        // A restored unit keeps its captured confidence and is tagged tw_history.
        Assert.Equal(("tw_history", 0.9), (filled.Units[1].TranslationSource, filled.Units[1].Confidence));
        // When nothing gets filled (u3 had no target to capture), the very same session instance
        // comes back.
        Assert.Same(baseline, WorkspaceEditorSessionBaseline.RestoreTwCandidates(baseline, history, new HashSet<string> { "u3" }, out _));
    }

    [Fact]
    public void Maintenance_glossary_appends_once_asks_before_a_second_target_and_stays_loadable()
    {
        // The file name is non-ASCII and the file does not exist yet.
        var path = Path.Combine(Directory.CreateTempSubdirectory("pelrenor-glossary-").FullName, "个人.csv");
        // With no file at the path, Append reports MissingSelection.
        Assert.Equal(WorkspaceEditorGlossaryAddStatus.MissingSelection,
            WorkspaceEditorGlossaryMaintenance.Append(path, "阀门", "Valve", "zh", "en", null, false).Status);
        // The stored row ends with an extra field, x, which must still load after further appends.
        File.WriteAllText(path, WorkspaceEditorGlossaryMaintenance.Header + "\n阀门,Valve,zh,en,,100,false,x");

        // The same term and target counts as a duplicate even though the source language is given
        // as zh-CN against the stored zh.
        Assert.Equal(WorkspaceEditorGlossaryAddStatus.Duplicate,
            WorkspaceEditorGlossaryMaintenance.Append(path, "阀门", "Valve", "zh-CN", "en", null, true).Status);
        // A second target for an existing term returns AlternativeTargetNeedsConfirmation while
        // the last argument is false, and is added once it is true.
        Assert.Equal(WorkspaceEditorGlossaryAddStatus.AlternativeTargetNeedsConfirmation,
            WorkspaceEditorGlossaryMaintenance.Append(path, "阀门", "Valve, \"gate\"", "zh", "en", "mep", false).Status);
        Assert.Equal(WorkspaceEditorGlossaryAddStatus.Added,
            WorkspaceEditorGlossaryMaintenance.Append(path, "阀门", "Valve, \"gate\"", "zh", "en", "mep", true).Status);

        // Reading back yields the exact text with its comma and quotes, and the domain mep, so the
        // appended row is written as valid CSV.
        var entries = CsvGlossaryLoader.Load(CsvGlossaryLoader.ReadAllTextWithEncodingFallback(path)).Entries;
        Assert.Equal(["Valve", "Valve, \"gate\""], entries.Select(entry => entry.TargetText));
        Assert.Equal("mep", entries[1].Domain);
        // The expected output shows that MText font codes, braces and the <> placeholder are
        // removed, \P becomes a space, and runs of spaces collapse to one.
        Assert.Equal("阀门 DN50", WorkspaceEditorGlossaryMaintenance.NormalizeVisibleText(
            "{\\fSimSun;阀门}\\P  <>DN50", []));
    }

    [Fact]
    public void Editor_preferences_round_trip_and_fall_back_to_defaults_key_by_key()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("pelrenor-prefs-").FullName, "workspace-editor.json");
        // A missing file loads defaults, including Ctrl+S for saving.
        Assert.Equal("Ctrl+S", WorkspaceEditorPreferencesStore.Load(path).Shortcuts.SaveWorkspace);

        // A file that sets only some keys keeps those keys and defaults the rest, as with Ctrl+D
        // below.
        File.WriteAllText(path, """{"auto_locate_enabled":true,"shortcuts":{"save_workspace":"F6"}}""");
        var partial = WorkspaceEditorPreferencesStore.Load(path);
        Assert.Equal((true, "F6", "Ctrl+D"), (partial.AutoLocateEnabled, partial.Shortcuts.SaveWorkspace, partial.Shortcuts.CopySourceToTarget));

        // Shortcuts on the reloaded record are swapped for the original object before comparing,
        // so equality checks every other field without depending on the loaded shortcuts instance.
        WorkspaceEditorPreferencesStore.Save(partial with { MaintenanceGlossaryPath = "a.csv" }, path);
        Assert.Equal(partial with { MaintenanceGlossaryPath = "a.csv" }, WorkspaceEditorPreferencesStore.Load(path) with { Shortcuts = partial.Shortcuts });
        // All seven shortcut bindings are distinct from one another.
        Assert.Equal(7, partial.Shortcuts.Entries().Select(entry => entry.Binding).Distinct().Count());

        // Unreadable JSON falls back to defaults instead of throwing; auto-locate defaults to off.
        File.WriteAllText(path, "{not json");
        Assert.False(WorkspaceEditorPreferencesStore.Load(path).AutoLocateEnabled);
    }

    [Fact]
    public void Editor_scope_prefers_window_selections_then_tracked_units_then_all()
    {
        // u1 came from batch 1, u2 from batch 2, and u3 belongs to no batch.
        var units = new[]
        {
            Unit("u1", "a") with { ExtractionBatches = [1] },
            Unit("u2", "b") with { ExtractionBatches = [2] },
            Unit("u3", "c")
        };
        var full = new ExtractionBatch(1, "full", DateTimeOffset.UnixEpoch, 1);
        var window = new ExtractionBatch(2, "window_selection", DateTimeOffset.UnixEpoch, 1);

        // When a window_selection batch exists and no batch id is passed, only that batch's units
        // are chosen.
        Assert.Equal(["u2"], WorkspaceEditorBatchScope.Select(Session(units) with { ExtractionBatches = [full, window] }, null).Select(unit => unit.UnitId));
        // With only a full batch, every unit tracked by a batch is chosen, which leaves u3 out.
        Assert.Equal(["u1", "u2"], WorkspaceEditorBatchScope.Select(Session(units) with { ExtractionBatches = [full] }, null).Select(unit => unit.UnitId));
        // An explicit batch id of 1 wins over the window selection.
        Assert.Equal(["u1"], WorkspaceEditorBatchScope.Select(Session(units) with { ExtractionBatches = [full, window] }, 1).Select(unit => unit.UnitId));
        // A session without any batches yields all its units.
        Assert.Equal(["u3"], WorkspaceEditorBatchScope.Select(Session(units[2]), null).Select(unit => unit.UnitId));
    }

    [Fact]
    public void Workspace_rows_judge_translatability_and_risk_by_their_rules()
    {
        // Empty text, one letter, a scale such as 1:100 and a code such as DN-100 are
        // non-translatable; Chinese text, an English word and two letters separated by a space are
        // translatable.
        Assert.Equal(
            [true, true, true, false, true, false, false],
            new[] { "", "A", "1:100", "管道", "DN-100", "Pipe", "A B" }.Select(TranslationUnitRow.IsNonTranslatable));
        TranslationUnitRow Row(params QaFinding[] findings) => new TranslationUnitRow(Unit("u1", "x") with { QaFindings = findings });
        Assert.Equal("正常", Row().Risk);
        // A LENGTH_OVERFLOW finding gives the overflow label even when a blocker is present;
        // otherwise the worst severity decides (blocker over medium), and info maps to the low
        // label.
        Assert.Equal("溢出", Row(new QaFinding("LENGTH_OVERFLOW", "high", ""), new QaFinding("x", "blocker", "")).Risk);
        Assert.Equal("阻断", Row(new QaFinding("x", "medium", ""), new QaFinding("y", "blocker", "")).Risk);
        Assert.Equal("低", Row(new QaFinding("x", "info", "")).Risk);
        // A Written unit shows the written-back label and starts unchanged; editing Target marks
        // it changed.
        var row = new TranslationUnitRow(Unit("u1", "x") with { TargetText = "y", Status = TranslationUnitStatus.Written });
        Assert.Equal(("已回写", false), (row.StatusLabel, row.HasChanged));
        row.Target = "z";
        Assert.True(row.HasChanged);
    }

    /// <summary>
    /// Every session shares one id, drawing snapshot and epoch timestamp, so only the units differ
    /// between tests.
    /// </summary>
    private static TranslationSession Session(params TranslationUnit[] units)
        => new("s1", new DrawingSnapshot("a.dwg", "hash", "AutoCAD", "Model"), units, DateTimeOffset.UnixEpoch);

    /// <summary>
    /// Builds a Pending unit whose entity text, normalized text and source all equal text, with an
    /// empty target and the given handle (1A by default).
    /// </summary>
    private static TranslationUnit Unit(string id, string text, string handle = "1A")
        => new(
            id,
            new CadTextEntity(
                "ent_" + id, handle, "MText", "model", "Model",
                new LayerSnapshot("TEXT", "7", false, true),
                new AnchorSnapshot(0, 0, 0, 0, [0, 0, 1]),
                new BoundingBoxSnapshot(0, 0, 0, 10, 10, 0),
                new TextStyleSnapshot("SimSun", 2.5, 1.0, "7", "left"),
                text,
                text,
                []),
            text,
            text,
            string.Empty,
            TranslationUnitStatus.Pending,
            []);
}
