/*
 * Exercises each pipe router command end to end. Every test starts a SidecarHarness, which runs
 * the real pipe server around a router seeded with session id tw_session_0001, and talks to it
 * through a client connection the way the plugin would. Most tests first import the extract_result
 * fixture of three units, and some also run a translation, because the translate, report and
 * writeback commands act on that imported session. Replies are taken as the first non-event frame.
 * Pushed frames such as translate_progress, translate_result, translate_error and
 * writeback_request are read straight from the client or through ReceiveUntilAsync.
 */
using System.Text.Json;
using Pelrenor.Contracts.Pipe;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;

namespace Pelrenor.Sidecar.Tests;

/// <summary>
/// Each router command through the pipe server and a client connection.
/// </summary>
public sealed class PipeRouterCommandTests
{
    [Fact]
    public async Task Handshake_returns_sidecar_session_and_capabilities()
    {
        // The harness always seeds the sidecar session as tw_session_0001, which is the id the
        // handshake reply must carry.
        await using var sidecar = await SidecarHarness.StartAsync();
        var reply = await sidecar.RequestAsync("handshake", new { plugin = new { name = "test", version = "1.0", host = "autocad" } });

        Assert.Equal("handshake_result", reply.Command);
        Assert.True(reply.Payload.GetProperty("accepted").GetBoolean());
        Assert.Equal("tw_session_0001", reply.Payload.GetProperty("sidecar_session_id").GetString());
        // With no translator config given, the capability list must include translate.mock; the
        // translate test later shows the mock backend is the one used.
        Assert.Contains("translate.mock", reply.Payload.GetProperty("capabilities").EnumerateArray().Select(item => item.GetString()));
    }

    [Fact]
    public async Task Ping_answers_pong_and_refuses_other_versions_and_types()
    {
        await using var sidecar = await SidecarHarness.StartAsync();
        // Ping echoes the session id it was sent, even one that differs from the sidecar's own
        // session.
        var pong = await sidecar.RequestAsync("ping", new { session_id = "tw_other" });
        Assert.Equal("pong", pong.Command);
        Assert.Equal("tw_other", pong.Payload.GetProperty("session_id").GetString());

        // A well-formed ping whose ProtocolVersion is then overwritten with an older value. It
        // goes through Client directly because RequestAsync builds its own envelope and cannot
        // change the version.
        var oldVersion = PipeEnvelopeFactory.CreateRequest("ping", PipeSource.Plugin, null, "req_old");
        oldVersion.ProtocolVersion = "tw-pipe.v1";
        await sidecar.Client.SendAsync(oldVersion, sidecar.Token);
        // The refusal arrives as an ordinary reply carrying an error. The null-forgiving reads
        // make a closed stream or a missing error fail the test with an exception.
        Assert.Equal(PipeErrorCodes.ProtocolMismatch, (await sidecar.Client.ReceiveAsync(sidecar.Token))!.Error!.Code);

        // The same ping command sent as an event rather than a request is answered with
        // BadMessage, so only requests are dispatched as commands.
        await sidecar.Client.SendAsync(PipeEnvelopeFactory.CreateEvent("req_event", "ping", PipeSource.Plugin, null), sidecar.Token);
        Assert.Equal(PipeErrorCodes.BadMessage, (await sidecar.Client.ReceiveAsync(sidecar.Token))!.Error!.Code);
    }

    [Fact]
    public async Task Extract_result_imports_the_session_and_rejects_a_payload_without_entities()
    {
        await using var sidecar = await SidecarHarness.StartAsync();
        // The fixture envelope is an extract_result; its ack reports three units.
        var ack = await sidecar.ImportFixtureAsync();

        Assert.Equal("extract_result_ack", ack.Command);
        Assert.Equal(3, ack.Payload.GetProperty("unit_count").GetInt32());
        // GetSession reads router state directly, so the import can be checked beyond what the ack
        // reports.
        var session = sidecar.Router.GetSession("tw_session_0001")!;
        Assert.Equal("dev-sample.dwg", session.Drawing.FileName);
        Assert.All(session.Units, unit => Assert.Equal(TranslationUnitStatus.Extracted, unit.Status));
        // Unit index 1 has exactly one placeholder, normalized to {{P1}}; Single fails on zero or
        // several.
        Assert.Equal("{{P1}}", session.Units[1].SourceEntity.Placeholders.Single().NormalizedText);

        // An extract_result payload that has a session id but no entities is refused with
        // BadMessage.
        var bad = await sidecar.RequestAsync("extract_result", new { session_id = "tw_bad" });
        Assert.Equal(PipeErrorCodes.BadMessage, bad.Error!.Code);
    }

    [Fact]
    public async Task Translate_request_acks_then_pushes_progress_and_result_and_guards_the_target_language()
    {
        await using var sidecar = await SidecarHarness.StartAsync();
        await sidecar.ImportFixtureAsync();
        // The target language is sent as en-US, but the session afterwards holds en, so the region
        // subtag is dropped when it is stored.
        var ack = await sidecar.RequestAsync("translate_request", new { session_id = "tw_session_0001", source_language = "zh-CN", target_language = "en-US" });
        // The reply only accepts the job. Progress and the result follow as separate pushed
        // frames, read straight from the client below.
        Assert.Equal("accepted", ack.Payload.GetProperty("status").GetString());
        var pushed = new List<PipeEnvelope>();
        // Reads exactly two frames; a closed stream raises EndOfStreamException instead of looping
        // on null.
        while (pushed.Count < 2)
        {
            pushed.Add(await sidecar.Client.ReceiveAsync(sidecar.Token) ?? throw new EndOfStreamException());
        }

        // Every progress frame is queued before the result.
        Assert.Equal(["translate_progress", "translate_result"], pushed.Select(envelope => envelope.Command));
        var (progress, result) = (pushed[0], pushed[1]);
        // The single progress frame already reports all three units translated, with status
        // completed.
        Assert.Equal((3, "completed"), (progress.Payload.GetProperty("translated_units").GetInt32(), progress.Payload.GetProperty("status").GetString()));

        var summary = result.Payload.GetProperty("summary");
        Assert.Equal(3, summary.GetProperty("translated_count").GetInt32());
        Assert.Equal("mock", summary.GetProperty("backend").GetString());
        // Unit index 1 is the placeholder unit. The mock output prefixes "[mock] " and keeps both
        // the source text and {{P1}}, and the unit is left in draft status.
        var unit = result.Payload.GetProperty("units")[1];
        Assert.Equal("draft", unit.GetProperty("status").GetString());
        Assert.Equal("[mock] 一层平面图{{P1}}比例 1:100", unit.GetProperty("target_text").GetString());
        // The stored target language is en, not the en-US that was requested.
        Assert.Equal("en", sidecar.Router.GetSession("tw_session_0001")!.TargetLanguage);

        // The session's target language is now fixed, so a request for de is refused with
        // BadMessage. Passing 5 gives the request a distinct id.
        var otherLanguage = await sidecar.RequestAsync("translate_request", new { session_id = "tw_session_0001", target_language = "de" }, 5);
        Assert.Equal(PipeErrorCodes.BadMessage, otherLanguage.Error!.Code);
        // The language en matches the stored value, so the guard passes and the unknown translator
        // name is the reason the request fails, this time with TranslateFailed.
        var unknownTranslator = await sidecar.RequestAsync("translate_request", new { session_id = "tw_session_0001", target_language = "en", translator = "nope" }, 6);
        Assert.Equal(PipeErrorCodes.TranslateFailed, unknownTranslator.Error!.Code);
    }

    [Fact]
    public async Task Translate_request_uses_the_configured_remote_translator()
    {
        using var provider = new ChatCompletionsStandIn(hang: false);
        var config = TranslatorConfig.Default with { Translator = "deepseek", Endpoint = provider.Endpoint, ApiKey = "test-key" };
        await using var sidecar = await SidecarHarness.StartAsync(config);
        await sidecar.ImportFixtureAsync();
        var result = await sidecar.TranslateAsync();

        Assert.Equal("deepseek", result.Payload.GetProperty("summary").GetProperty("backend").GetString());
        Assert.Equal("EN:消防泵房", result.Payload.GetProperty("units")[0].GetProperty("target_text").GetString());
        // All three units went out in one HTTP call, and that call carried the configured key as a
        // bearer token.
        Assert.Equal("Bearer test-key", Assert.Single(provider.Authorizations));
    }

    [Fact]
    public async Task Cancel_request_stops_a_running_translation()
    {
        using var provider = new ChatCompletionsStandIn(hang: true);
        var config = TranslatorConfig.Default with { Translator = "deepseek", Endpoint = provider.Endpoint, ApiKey = "test-key" };
        await using var sidecar = await SidecarHarness.StartAsync(config);
        await sidecar.ImportFixtureAsync();
        // Only the ack is awaited; the translation keeps running in the background.
        await sidecar.RequestAsync("translate_request", new { session_id = "tw_session_0001", target_language = "en" });

        // Cancel addresses the session through target_session_id and reports canceled while the
        // job is running.
        var cancel = await sidecar.RequestAsync("cancel_request", new { target_session_id = "tw_session_0001" }, 2);
        Assert.Equal("canceled", cancel.Payload.GetProperty("status").GetString());
        // The canceled job later pushes translate_error with code translator.canceled; frames
        // before it are skipped.
        var error = await sidecar.ReceiveUntilAsync("translate_error");
        Assert.Equal("translator.canceled", error.Payload.GetProperty("code").GetString());

        // Once the job is canceled, no running translation is left for the session, so a second
        // cancel reports not_found.
        var again = await sidecar.RequestAsync("cancel_request", new { target_session_id = "tw_session_0001" }, 3);
        Assert.Equal("not_found", again.Payload.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Report_request_writes_report_files_and_then_sends_the_writeback_request()
    {
        // A fresh GUID-named directory under the temp path keeps report files from separate runs
        // apart; it is deleted at the end.
        var reportDirectory = Path.Combine(Path.GetTempPath(), "pelrenor-sidecar-tests", Guid.NewGuid().ToString("N"));
        await using var sidecar = await SidecarHarness.StartAsync(reportDirectory: reportDirectory);
        await sidecar.ImportFixtureAsync();
        await sidecar.TranslateAsync();
        // Formats are asked for as json then csv, and the paths below are read in that same order.
        var result = await sidecar.RequestAsync("report_request", new { session_id = "tw_session_0001", formats = new[] { "json", "csv" } }, 7);

        Assert.Equal("report_result", result.Command);
        // After translation, all three units count as drafts.
        Assert.Equal(3, result.Payload.GetProperty("report").GetProperty("summary").GetProperty("draft_units").GetInt32());
        var paths = result.Payload.GetProperty("reports").EnumerateArray().Select(report => report.GetProperty("path").GetString()!).ToArray();
        Assert.Equal(2, paths.Length);
        using var json = JsonDocument.Parse(File.ReadAllText(paths[0]));
        Assert.Equal(3, json.RootElement.GetProperty("summary").GetProperty("total_units").GetInt32());
        // The JSON report keeps each unit's source entity, including its layer; unit index 2 lies
        // on A-TITLE.
        Assert.Equal("A-TITLE", json.RootElement.GetProperty("units")[2].GetProperty("source_entity").GetProperty("layer").GetProperty("name").GetString());
        // The CSV report begins with a header row whose first column is unit_id.
        Assert.StartsWith("unit_id,", File.ReadAllText(paths[1]));

        // After report_result, the router pushes a writeback_request with one operation for each
        // unit.
        var writeback = await sidecar.ReceiveUntilAsync("writeback_request");
        Assert.Equal(3, writeback.Payload.GetProperty("summary").GetProperty("operation_count").GetInt32());
        Assert.Equal("A-ANNO_PELRENOR_EN", writeback.Payload.GetProperty("operations")[0].GetProperty("target_layer").GetString());
        Directory.Delete(reportDirectory, true);
    }

    [Fact]
    public async Task Writeback_result_marks_units_and_bumps_the_versions()
    {
        await using var sidecar = await SidecarHarness.StartAsync();
        await sidecar.ImportFixtureAsync();
        await sidecar.TranslateAsync();
        // Results are sent for only two of the three units; the third is left unreported.
        var ack = await sidecar.RequestAsync("writeback_result", new
        {
            session_id = "tw_session_0001",
            results = new[] { new { unit_id = "tu_handle_2A1", status = "written" }, new { unit_id = "tu_handle_2A2", status = "failed" } }
        }, 8);

        Assert.Equal("writeback_result_ack", ack.Command);
        Assert.True(ack.Payload.GetProperty("accepted").GetBoolean());
        var session = sidecar.Router.GetSession("tw_session_0001")!;
        // Unit order is preserved: written, then failed, and the unreported unit stays Draft.
        Assert.Equal([TranslationUnitStatus.Written, TranslationUnitStatus.Failed, TranslationUnitStatus.Draft], session.Units.Select(unit => unit.Status));
        // One accepted writeback_result leaves both WritebackVersion and Revision at 1.
        Assert.Equal((1, 1), (session.WritebackVersion, session.Revision));

        // The status value done is not accepted, so the whole message is refused with BadMessage.
        var bad = await sidecar.RequestAsync("writeback_result", new { session_id = "tw_session_0001", results = new[] { new { unit_id = "tu_handle_3B0", status = "done" } } }, 9);
        Assert.Equal(PipeErrorCodes.BadMessage, bad.Error!.Code);
        // After that refusal, the third unit is still Draft.
        Assert.Equal(TranslationUnitStatus.Draft, sidecar.Router.GetSession("tw_session_0001")!.Units[2].Status);
    }
}
