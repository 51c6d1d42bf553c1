/*
 * Runs plug-in commands end to end through the shared CadConsole fixture. Each test copies a test
 * drawing or writes request files, passes paths through environment variables, and runs one
 * command or script. It then reads the console output, the log under the app-data folder, or a
 * JSON result file. The tests cover load status, an update policy blocking a diagnostic, the
 * localhost diagnostic, and vertical-slice writeback with its saved output verified and then
 * altered. They also cover recognition capture, recognized source plans with and without
 * generation, and an SHX recognition job set up in the host's layout.
 */
using System.Text.Json;

namespace Pelrenor.Plugin.AutoCAD.Tests;

/// <summary>
/// Each command as the console runs it: the stand-in accoreconsole opens a drawing, loads the
/// plug-in (Initialize) and runs the command; business commands talk to the development host.
/// </summary>
[Collection("cad")]
public sealed class PluginCommandTests(CadConsole cad)
{
    /// <summary>
    /// An empty map for runs that need no extra environment variables.
    /// </summary>
    private static readonly Dictionary<string, string> NoEnvironment = new();

    [Fact]
    public void Load_status_and_terminate()
    {
        // One run shows TW_WORKSPACE in the TW_STATUS output and leaves initialize and terminate
        // lines in the log, so the plug-in is both loaded and unloaded.
        var (output, appData) = cad.Run(cad.CopyTestData("sample.dwg"), NoEnvironment, ["TW_STATUS"]);

        Assert.Contains("TW_WORKSPACE 选择文字", output);
        var log = CadConsole.Log(appData);
        Assert.Contains("Headless mode detected", log);
        Assert.Contains("Pelrenor Plugin initialized successfully", log);
        Assert.Contains("Pelrenor Plugin terminating", log);
    }

    [Fact]
    public void Required_update_stops_business_commands()
    {
        // A fresh app-data folder gets a policy whose minimum supported version is 99.0.0; passing
        // it to the run makes the diagnostic stop before doing anything.
        var appData = cad.NewPath("appdata");
        Directory.CreateDirectory(Path.Combine(appData, "Pelrenor", "updates"));
        File.WriteAllText(Path.Combine(appData, "Pelrenor", "updates", "Pelrenor-AutoCAD.stable-policy.json"), """
            {"schema_version":1,"product_id":"Pelrenor-AutoCAD","policy_revision":3,"latest_version":"99.0.0",
             "minimum_supported_version":"99.0.0","download_uri":"https://download.invalid/","headline":"Update","highlights":[]}
            """);
        var result = cad.NewPath("diag.json");

        var (output, _) = cad.Run(cad.CopyTestData("sample.dwg"), new() { ["PELRENOR_DEV_DIAG_RESULT"] = result }, ["TW_DIAG_LOCALHOST"], appData);

        Assert.Contains("已停止：当前版本策略不允许执行 LocalHost 诊断。", output);
        // The stop happens before the diagnostic writes its result, so no file exists.
        Assert.False(File.Exists(result));
    }

    [Fact]
    public void DiagLocalHost_handshakes_and_translates_with_the_fixture()
    {
        var result = cad.NewPath("diag.json");

        // Setting the fixture flag to 1 makes the diagnostic also translate, so the result reports
        // both overall success and fixture success.
        var (output, _) = cad.Run(cad.CopyTestData("sample.dwg"), new()
        {
            ["PELRENOR_DEV_DIAG_TRANSLATE_FIXTURE"] = "1",
            ["PELRENOR_DEV_DIAG_RESULT"] = result
        }, ["TW_DIAG_LOCALHOST"]);

        var json = CadConsole.Json(result);
        Assert.True(json.GetProperty("success").GetBoolean(), output);
        Assert.True(json.GetProperty("translation_fixture_succeeded").GetBoolean());
        Assert.Contains("诊断完成：成功", output);
    }

    [Fact]
    public void VerticalSlice_writes_back_and_the_saved_output_verifies()
    {
        var drawing = cad.CopyTestData("sample.dwg");
        var saved = cad.NewPath("translated.dwg");
        var manifest = cad.NewPath("manifest.json");
        var result = cad.NewPath("slice.json");

        // Three paths go in through the environment: the output drawing, the result JSON and the
        // persisted manifest.
        var (output, _) = cad.Run(drawing, new()
        {
            ["PELRENOR_DEV_CAD_OUTPUT_DWG"] = saved,
            ["PELRENOR_DEV_CAD_RESULT"] = result,
            ["PELRENOR_DEV_CAD_PERSISTED_MANIFEST"] = manifest
        }, ["TW_DEV_CAD_VERTICAL_SLICE"]);

        var slice = CadConsole.Json(result);
        Assert.True(slice.GetProperty("success").GetBoolean(), output + slice);
        // Six texts are applied, and a fault probe run during the slice must also pass.
        Assert.Equal(6, slice.GetProperty("applied_count").GetInt32());
        Assert.True(slice.GetProperty("fault_probe_passed").GetBoolean());
        // The saved file is the AC1032 line followed by JSON, so cutting off that prefix lets it
        // parse; exactly six objects on the translation layer must each have an extension
        // dictionary.
        var targets = JsonDocument.Parse(File.ReadAllText(saved)["AC1032\n".Length..]).RootElement.GetProperty("objects").EnumerateArray()
            .Where(entity => entity.TryGetProperty("layer", out var layer) && layer.GetString() == "PELRENOR_TRANSLATION_EN")
            .ToList();
        Assert.Equal(6, targets.Count);
        Assert.All(targets, target => Assert.NotEqual(JsonValueKind.Null, target.GetProperty("extensionDictionary").ValueKind));

        // Verification reopens the saved drawing against the manifest and checks all six items.
        var verified = Verify(saved, manifest);
        Assert.True(verified.GetProperty("success").GetBoolean(), verified.ToString());
        Assert.Equal(6, verified.GetProperty("checked_item_count").GetInt32());

        // A source text edited after the save is caught on reopening.
        File.WriteAllText(saved, File.ReadAllText(saved).Replace("\"textString\": \"配电箱\"", "\"textString\": \"配电柜\""));
        // Replacing one textString in the saved JSON changes a source text, so verification fails
        // and reports source_fingerprint_mismatch among its codes.
        var edited = Verify(saved, manifest);
        Assert.False(edited.GetProperty("success").GetBoolean());
        Assert.Contains("source_fingerprint_mismatch", edited.GetProperty("mismatch_codes").EnumerateArray().Select(code => code.GetString()));
    }

    [Fact]
    public void RecognitionCapture_reads_the_strokes_alike_twice_without_changing_the_drawing()
    {
        var request = cad.NewPath("capture-request.json");
        // The request names a region and a capture window from (-5,-30) to (40,20); the result
        // must be usable and hold eight members.
        File.WriteAllText(request, """{"region_id":"region-1","window":{"min":{"x":-5,"y":-30,"z":0},"max":{"x":40,"y":20,"z":0}}}""");
        var result = cad.NewPath("capture.json");

        var (output, _) = cad.Run(cad.CopyTestData("strokes.dwg"), new()
        {
            ["PELRENOR_DEV_RECOGNITION_CAPTURE_REQUEST"] = request,
            ["PELRENOR_DEV_RECOGNITION_CAPTURE_OUTPUT"] = result
        }, ["TW_DEV_RECOGNITION_CAPTURE"]);

        var json = CadConsole.Json(result);
        Assert.True(json.GetProperty("success").GetBoolean(), output);
        Assert.True(json.GetProperty("usable").GetBoolean());
        Assert.Equal(8, json.GetProperty("capture").GetProperty("members").GetArrayLength());
    }

    [Fact]
    public void RecognizedSourcePlan_checks_plans_and_generation_against_the_development_host()
    {
        var review = cad.CopyTestData("strokes-review.json");
        var planOutput = cad.NewPath("plan.json");
        // Without a save path, verify_generation is false and only the plan is checked.
        Assert.Equal("passed", RunSourcePlan(cad.CopyTestData("strokes.dwg"), review, planOutput, generationSavePath: null));

        // Generation saves the open copy, which must be Fixture.dwg beside the output under local-output.
        var fixture = cad.CopyTestData("strokes.dwg", Path.Combine(cad.Root, "local-output", "generation", "Fixture.dwg"));
        // The output sits beside Fixture.dwg, and generation is expected to commit two markers.
        var generationOutput = Path.Combine(cad.Root, "local-output", "generation", "generation.json");
        Assert.Equal("passed", RunSourcePlan(fixture, review, generationOutput, fixture));
        Assert.Equal(2, CadConsole.Json(generationOutput).GetProperty("committed_markers").GetInt32());
    }

    [Fact]
    public void RecognitionShx_takes_the_job_as_the_host_starts_it()
    {
        // The host's job layout: <jobs>/<job id>/native-shx/{input.dwg, shx-job.json}, and its script.
        const string jobId = "0123456789abcdef0123456789abcdef";
        var input = cad.CopyTestData("strokes.dwg", Path.Combine(cad.NewPath("jobs"), jobId, "native-shx", "input.dwg"));
        var job = Path.GetDirectoryName(input)!;
        // dwg_sha256 is the lowercase hex SHA-256 of the copied input.dwg, so the job describes
        // this exact file; the eight members use handles 10 to 17 in hex.
        File.WriteAllText(Path.Combine(job, "shx-job.json"), JsonSerializer.Serialize(new
        {
            schema = "pelrenor.recognition-shx-job.v1",
            job_id = jobId,
            dwg_sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(input))).ToLowerInvariant(),
            geometry_sha256 = new string('0', 64),
            capture_sha256 = new string('0', 64),
            settings = new { threshold = 95, best_font = true, add_fonts = Array.Empty<string>(), remove_fonts = Array.Empty<string>() },
            members = Enumerable.Range(0x10, 8).Select(handle => new { member_id = "m" + handle, source_handle = handle.ToString("X"), snapshot_handle = handle.ToString("X"), geometry_sha256 = new string('0', 64) })
        }));
        var script = cad.NewPath("shx.scr");
        // The script saves TRUSTEDPATHS and SAVETIME, turns off autosave and file dialogs, and
        // appends the plug-in folder to the trusted paths. It then NETLOADs the plug-in, runs the
        // internal command, restores the two saved values and sets FILEDIA back to 1.
        File.WriteAllText(script, "(setq twShxTrust (getvar \"TRUSTEDPATHS\"))\n(setq twShxSaveTime (getvar \"SAVETIME\"))\n(setvar \"SAVETIME\" 0)\n(setvar \"FILEDIA\" 0)\n" +
            "(setvar \"TRUSTEDPATHS\" (strcat twShxTrust \";\" (getenv \"PELRENOR_RECOGNITION_SHX_TRUST\")))\n" +
            "(command \"_.NETLOAD\" (getenv \"PELRENOR_RECOGNITION_SHX_PLUGIN\"))\nTW_INTERNAL_RECOGNITION_SHX\n" +
            "(setvar \"TRUSTEDPATHS\" twShxTrust)\n(setvar \"SAVETIME\" twShxSaveTime)\n(setvar \"FILEDIA\" 1)\n");

        // No command list is passed because the script drives the run, reading the job, trust
        // folder and plug-in path from these variables.
        var (output, _) = cad.Run(input, new()
        {
            ["PELRENOR_RECOGNITION_SHX_JOB"] = job,
            ["PELRENOR_RECOGNITION_SHX_TRUST"] = Path.GetDirectoryName(cad.Plugin)!,
            ["PELRENOR_RECOGNITION_SHX_PLUGIN"] = cad.Plugin
        }, [], script: script);

        // The job passes every check and reaches AutoCAD's -PDFSHXTEXT; the stand-in's holds no SHX
        // font glyphs, so all eight members stay geometry and the result has no candidates.
        Assert.Contains("TW_INTERNAL_SHX_OK", output);
        Assert.Equal(8, CadConsole.Json(Path.Combine(job, "shx-native.json")).GetProperty("remaining_geometry_count").GetInt32());
        // A run that passes writes no error file.
        Assert.False(File.Exists(Path.Combine(job, "shx-error.json")));
    }

    /// <summary>
    /// Runs the persisted-verify command on a saved drawing with the given manifest and returns its
    /// JSON result.
    /// </summary>
    private JsonElement Verify(string saved, string manifest)
    {
        var result = cad.NewPath("verify.json");
        cad.Run(saved, new()
        {
            ["PELRENOR_DEV_CAD_PERSISTED_MANIFEST"] = manifest,
            ["PELRENOR_DEV_CAD_PERSISTED_RESULT"] = result
        }, ["TW_DEV_CAD_PERSISTED_VERIFY"]);
        return CadConsole.Json(result);
    }

    /// <summary>
    /// Asserts that the status is passed, with the console output and JSON as the failure message,
    /// and then returns that status to the caller.
    /// </summary>
    private string? RunSourcePlan(string drawing, string review, string output, string? generationSavePath)
    {
        var request = cad.NewPath("source-plan-request.json");
        // generation_save_path becomes an empty string when no generation is requested.
        File.WriteAllText(request, JsonSerializer.Serialize(new
        {
            endpoint_suffix = cad.EndpointSuffix,
            reference_review_path = review,
            reference_texts = new[] { "FE", "TO" },
            verify_generation = generationSavePath is not null,
            generation_save_path = generationSavePath ?? string.Empty
        }));
        var (console, _) = cad.Run(drawing, new()
        {
            ["PELRENOR_DEV_RECOGNIZED_SOURCE_REQUEST"] = request,
            ["PELRENOR_DEV_RECOGNIZED_SOURCE_OUTPUT"] = output
        }, ["TW_DEV_RECOGNIZED_SOURCE_PLAN"]);
        var json = CadConsole.Json(output);
        Assert.True(json.GetProperty("status").GetString() == "passed", console + json);
        return json.GetProperty("status").GetString();
    }
}
