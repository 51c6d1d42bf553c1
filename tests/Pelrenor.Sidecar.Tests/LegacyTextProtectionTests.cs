/*
 * Checks that formatting codes, dimension measurements and transport tokens survive translation
 * intact. When they do not, writeback degrades to escaped plain text instead of corrupt codes. It
 * also checks that the project store binds sessions to drawings and keeps task settings. The
 * protectors swap codes for numbered placeholders, "F" for formatting, "V" for fields and "M" for
 * the measurement, and put them back only when every placeholder returns in order.
 */
using Pelrenor.Core.Documents;
using Pelrenor.Core.Projects;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;

namespace Pelrenor.Sidecar.Tests;

/// <summary>
/// The rules the plug-in's older translation path rests on: placeholder protection of MText and
/// dimension text, transport tokens for machine translation and the project store.
/// </summary>
public sealed class LegacyTextProtectionTests
{
    [Fact]
    public void MText_codes_round_trip_through_placeholders_and_fall_back_to_escaped_plain_text()
    {
        const string raw = @"{\C2;说明：}1.\P{\H0.875x;钢束\~}a\{b\}%<\AcVar Date>%";
        var (text, tokens) = MTextFormatProtector.Extract(raw);

        // Opening brace, code and closing brace each get their own F token, and escaped braces
        // become tokens too. \P turns into a real newline, and the field becomes V1.
        Assert.Equal("{{F1}}{{F2}}说明：{{F3}}1.\n{{F4}}{{F5}}钢束{{F6}}{{F7}}a{{F8}}b{{F9}}{{V1}}", text);
        // Untouched placeholder text round-trips to the exact raw string.
        Assert.Equal(raw, MTextFormatProtector.PrepareForWriteback(text, tokens).Text);
        var translated = MTextFormatProtector.PrepareForWriteback(text.Replace("说明：", "Notes:").Replace("钢束", "Tendon"), tokens);
        Assert.Equal((@"{\C2;Notes:}1.\P{\H0.875x;Tendon\~}a\{b\}%<\AcVar Date>%", true), (translated.Text, translated.FormatPreserved));

        // Tokens swapped or missing: no code is restored and braces cannot open a group.
        var swapped = MTextFormatProtector.PrepareForWriteback("{{F2}}{{F1}}Notes {x}\nend", tokens);
        // In the fallback, the newline is written back as \P and literal braces are escaped.
        Assert.Equal((@"Notes \{x\}\Pend", false), (swapped.Text, swapped.FormatPreserved));
    }

    [Fact]
    public void Dimension_text_protects_the_measurement_and_keeps_it_in_the_plain_fallback()
    {
        var (text, tokens) = DimensionTextProtector.Extract(@"{\H0.7x;<>} mm");

        // The <> measurement becomes M1, apart from the formatting tokens around it.
        Assert.Equal("{{F1}}{{F2}}{{M1}}{{F3}} mm", text);
        Assert.Equal(@"{\H0.7x;<>} 毫米", DimensionTextProtector.PrepareForWriteback("{{F1}}{{F2}}{{M1}}{{F3}} 毫米", tokens).Text);
        var degraded = DimensionTextProtector.PrepareForWriteback("{{M1}} 毫米", tokens);
        // The degraded path still keeps <>, so the measured value is not lost.
        Assert.Equal(("<> 毫米", false), (degraded.Text, degraded.FormatPreserved));
        // Formatting alone around <> still counts as the default measurement, but added text such
        // as " mm" does not.
        Assert.True(DimensionTextProtector.IsDefaultMeasurement(@"{\H0.7x;<>}"));
        Assert.False(DimensionTextProtector.IsDefaultMeasurement("<> mm"));
        Assert.True(DimensionTextProtector.IsDimensionType("RotatedDimension"));
    }

    [Fact]
    public void Transport_tokens_restore_only_when_complete_and_in_order()
    {
        var (text, tokens) = MTextFormatProtector.Extract(@"{\C2;说明}");
        var transport = TranslationTokenProtector.Protect(text, tokens);

        // Each placeholder maps to one ⟨Tn⟩ in order, three here.
        Assert.Equal(("⟨T1⟩⟨T2⟩说明⟨T3⟩", 3), (transport.EncodedText, transport.TokenCount));
        Assert.Equal("{{F1}}{{F2}}Notes{{F3}}", transport.Restore("⟨T1⟩⟨T2⟩Notes⟨T3⟩"));
        Assert.Equal("token_order", Assert.Throws<TranslationTokenIntegrityException>(() => transport.Restore("⟨T2⟩⟨T1⟩Notes⟨T3⟩")).Code);
        Assert.Equal("token_duplicated", Assert.Throws<TranslationTokenIntegrityException>(() => transport.Restore("⟨T1⟩⟨T2⟩⟨T2⟩Notes⟨T3⟩")).Code);
        // The non-throwing path returns the plain text, no preservation, the error code and the
        // first missing token.
        Assert.Equal(new TranslationTokenRestoreResult("Notes", false, "token_missing", "⟨T1⟩"), transport.RestoreOrPlainText("Notes⟨T3⟩"));
    }

    [Fact]
    public void Project_store_registers_sessions_binds_the_drawing_and_keeps_task_settings()
    {
        var store = new ProjectStore(Path.Combine(Path.GetTempPath(), "pelrenor-project-tests", Guid.NewGuid().ToString("N")));
        var entity = new CadTextEntity("handle_1A", "1A", "DBText", "model", "Model", new LayerSnapshot("TEXT", "BYLAYER", false, true),
            new AnchorSnapshot(0, 0, 0, 0, [0, 0, 1]), new BoundingBoxSnapshot(0, 0, 0, 1, 1, 0), new TextStyleSnapshot("Standard", 2.5, 1, "BYLAYER", "Left"),
            "门", "门", []);
        var session = new TranslationSession("s1", new DrawingSnapshot("a.dwg", "hash", "autocad", "Model"),
            [new TranslationUnit("u1", entity, "门", "门", "Door", TranslationUnitStatus.Reviewed, [])], DateTimeOffset.UnixEpoch) { DwgFilePath = "/drawings/a.dwg" };

        // A second registration with bindActiveDwg replaces the path recorded by the first.
        store.RegisterSession("p1", "d1", session with { DwgFilePath = "/old/a.dwg" });
        var manifest = store.RegisterSession("p1", "d1", session, bindActiveDwg: true);

        Assert.Equal(("d1", "/drawings/a.dwg", "s1"), (manifest.Drawings.Single().DrawingId, manifest.Drawings.Single().DwgFilePath, manifest.Drawings.Single().ActiveSessionId));
        Assert.Equal("p1", Assert.Single(store.ScanProjects()).ProjectId);
        // The session was saved with Reviewed units and loads back as Approved.
        Assert.Equal(TranslationUnitStatus.Approved, store.TryLoadSession("p1", "d1")!.Units.Single().Status);
        Assert.Null(store.TryLoadSession("p1", "d2"));
        // `TryLoadSession` returns null for an unknown drawing, while `LoadSession` throws.
        Assert.Throws<FileNotFoundException>(() => store.LoadSession("p1", "d2"));
        // A ".." project id is refused.
        Assert.Throws<ArgumentException>(() => store.TryLoadSession("..", "d1"));

        var config = store.GetOrCreateTaskConfig("p1", "d1");
        // Task settings saved through `SaveTaskConfig` are what `GetOrCreateTaskConfig` returns
        // afterwards.
        store.SaveTaskConfig("p1", "d1", config with { TargetLanguage = "en", WritebackLayers = new() { MText = "EN_MTEXT" } });
        Assert.Equal(("en", "EN_MTEXT"), (store.GetOrCreateTaskConfig("p1", "d1").TargetLanguage, store.GetOrCreateTaskConfig("p1", "d1").WritebackLayers.MText));
    }
}
