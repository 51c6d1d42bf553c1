/*
 * Builds an installed layout from the build outputs in a temporary folder and runs recognition
 * against hosts started from it as separate processes. RecognitionInstall is an xUnit class
 * fixture. It copies the host and plug-in outputs, reserves a port for ProviderStandIn, starts a
 * shared host on first use and further hosts on demand, then kills them all and deletes the folder
 * on dispose. RecognitionRunTests drives runs through the client with a capture of line segments
 * spelling "25 E" over "7". RecognizeAsync creates the document, reuses or uploads the capture and
 * starts the run, so calls on the same document in one host share one capture.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Stubs.ProviderServer;

namespace Pelrenor.LocalHost.Tests;

/// <summary>
/// A host laid out as installed in a temporary folder: host/ (the built host with its recognition
/// bundle, the stand-in from stubs/RecognitionWorker) beside plugins/autocad-2026 (the plug-in), run
/// as its own process with the stand-in accoreconsole (PELRENOR_DEV_ACAD_LOCATION) and a provider
/// origin (PELRENOR_DEV_PROVIDER_ORIGIN).
/// </summary>
public sealed class RecognitionInstall : IDisposable
{
    /// <summary>
    /// Found once by walking up from the test output folder.
    /// </summary>
    private static readonly string Repo = FindRepo();
    /// <summary>
    /// The test assembly sits in bin/&lt;configuration&gt;/&lt;framework&gt;, so the parent
    /// folder's name is the configuration used to find other projects' outputs.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    /// <summary>
    /// Every started host process, so that Dispose can kill each one.
    /// </summary>
    private readonly List<Process> _hosts = [];
    /// <summary>
    /// Client of the shared host, set on the first MainAsync call.
    /// </summary>
    private LocalClient? _main;

    public RecognitionInstall()
    {
        Root = Directory.CreateTempSubdirectory("pelrenor-recognition-").FullName;
        Copy(Output("Pelrenor.LocalHost", "net10.0"), Path.Combine(Root, "host"));
        Copy(Output("Pelrenor.Plugin.AutoCAD", "net10.0-windows"), Path.Combine(Root, "plugins", "autocad-2026"));
        // The listener only reserves a free port number; it is stopped at once and the port goes
        // to ProviderStandIn.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Provider = new ProviderStandIn(port, "sk-recognition", "sk-recognition", "sk-recognition");
    }

    public string Root { get; }

    public string Bundle => Path.Combine(Root, "host", "recognition");

    public ProviderStandIn Provider { get; }

    /// <summary>The host every test shares, with the provider stand-in.</summary>
    public async Task<LocalClient> MainAsync() => _main ??= await StartAsync(Provider.Origin.ToString());

    /// <summary>Another host from the same install, with its own data, endpoint and provider origin.</summary>
    public async Task<LocalClient> StartAsync(string providerOrigin)
    {
        // A fresh suffix and data folder keep each host's store and pipe apart from the others.
        var suffix = Guid.NewGuid().ToString("N")[..12];
        var data = Directory.CreateDirectory(Path.Combine(Root, "data-" + suffix)).FullName;
        var start = new ProcessStartInfo(Path.Combine(Root, "host", OperatingSystem.IsWindows() ? "Pelrenor.LocalHost.exe" : "Pelrenor.LocalHost"))
        {
            ArgumentList = { "--development-store-path", Path.Combine(data, "catalog.db"), "--development-endpoint-suffix", suffix },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Any trailing slash is dropped from the provider origin.
        start.Environment["PELRENOR_DEV_PROVIDER_ORIGIN"] = providerOrigin.TrimEnd('/');
        start.Environment["PELRENOR_DEV_ACAD_LOCATION"] = Output(Path.Combine("stubs", "AutoCAD", "accoreconsole"), "net10.0-windows");
        // XDG_DATA_HOME and LOCALAPPDATA both point into this host's data folder, so per-user
        // application data on either platform stays inside the temporary install.
        start.Environment["XDG_DATA_HOME"] = start.Environment["LOCALAPPDATA"] = Path.Combine(data, "appdata");
        var host = Process.Start(start)!;
        _hosts.Add(host);
        // Output and error are redirected and drained with empty handlers, so the child never
        // blocks on a full pipe buffer.
        host.OutputDataReceived += (_, _) => { };
        host.ErrorDataReceived += (_, _) => { };
        host.BeginOutputReadLine();
        host.BeginErrorReadLine();
        var options = LocalClientOptions.ForCurrentUser();
        options.PipeName = LocalEndpointNames.FromSid(Environment.UserName + "|development|" + suffix).PipeName;
        options.LaunchRetryCount = 0;
        options.ConnectTimeout = TimeSpan.FromSeconds(2);
        var client = new LocalClient(options);
        // Polls every 200 ms for up to 150 failed attempts while the process is alive. If the host
        // exits or the attempts run out, the LocalClientException propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await client.ConnectAsync(CancellationToken.None);
                return client;
            }
            catch (LocalClientException) when (attempt < 150 && !host.HasExited)
            {
                await Task.Delay(200);
            }
        }
    }

    public void Dispose()
    {
        foreach (var host in _hosts)
        {
            // Kill(true) ends the whole process tree, and an InvalidOperationException is ignored.
            try { host.Kill(true); host.WaitForExit(10_000); } catch (InvalidOperationException) { }
            host.Dispose();
        }

        Provider.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    public static void Copy(string from, string to)
    {
        // Each file under from goes to the same relative path under to, with folders created as
        // needed. File.Copy without overwrite throws if a target already exists.
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    private static string Output(string project, string framework) => Path.Combine(Repo, project, "bin", Configuration, framework);

    private static string FindRepo()
    {
        // Walks up to the first folder holding Pelrenor.sln and throws once the file-system root
        // has been passed.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "Pelrenor.sln"))) return directory.FullName;
        }

        throw new InvalidOperationException("Pelrenor.sln not found above the test folder.");
    }
}

/// <summary>
/// Recognition runs through the host and the client: OCR and SHX runs (the stand-in worker reads
/// seven-segment strokes), their records and artifacts, AI text correction live and replayed and its
/// adoption, a cancel and a deadline midway, and the bundle verification's refusals.
/// </summary>
public sealed class RecognitionRunTests(RecognitionInstall install) : IClassFixture<RecognitionInstall>
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// Drawing identity used by the document, the capture and every member id.
    /// </summary>
    private static readonly string Drawing = HostRun.Sha("recognition-run.dwg");

    /// <summary>"25 E" over "7", as seven-segment strokes 4 wide and 8 high.</summary>
    private static readonly (double X, double Y, string Segments)[] Glyphs = [(0, 0, "abdeg"), (6, 0, "acdfg"), (20, 0, "adefg"), (0, -20, "abc")];

    [Fact]
    public async Task Ocr_run_is_recorded_listed_and_read_back()
    {
        var client = await install.MainAsync();
        var (run, _) = await RecognizeAsync(client, "doc-ocr");
        Assert.Equal("completed", run.Status);
        var review = await client.GetRecognitionReviewAsync("doc-ocr", run.RegionId, run.MappingId, Ct);
        // The review gives one line per text row: "25 E" on top, then "7" below it.
        Assert.Equal(["25 E", "7"], review.Lines.Select(line => line.SourceText));
        Assert.Equal(("worker_execution", run.RunId), (review.EvidenceOrigin, review.RunId));
        Assert.Contains(review.Original.Candidates, candidate => candidate.RenderingStage == "initial" && candidate.Text == "25 E" && candidate.Score == 1);

        // A run can be looked up either by the operation that started it or by its run id.
        Assert.Equal(run.RunId, (await client.GetRecognitionRunAsync("doc-ocr", new GetRecognitionRunRequestDto { OperationId = "doc-ocr-run" }, Ct)).RunId);
        Assert.Equal("completed", (await client.GetRecognitionRunAsync("doc-ocr", new GetRecognitionRunRequestDto { RunId = run.RunId }, Ct)).Status);
        Assert.Equal(run.RunId, Assert.Single((await client.ListRecognitionRunsAsync("doc-ocr", Ct)).Items).RunId);
        var image = await client.DownloadRecognitionRunArtifactAsync("doc-ocr", run, "image-initial.png", Ct);
        // Bytes 1 to 3 of a PNG signature are the ASCII letters "PNG", and the image must exceed
        // 64 KiB.
        Assert.True(image.Length > 65_536 && image.AsSpan(1, 3).SequenceEqual("PNG"u8));
        using var result = JsonDocument.Parse(await client.DownloadRecognitionRunArtifactAsync("doc-ocr", run, "result.json", Ct));
        Assert.Equal(6, result.RootElement.GetProperty("render").GetProperty("world_to_pixel").GetArrayLength());
        // The glyphs are 8 drawing units high, so a median of 48 pixels means 6 pixels per unit,
        // compared to three decimal places.
        Assert.Equal(48, result.RootElement.GetProperty("render").GetProperty("observed_text_height").GetProperty("median").GetDouble(), 3);
    }

    [Fact]
    public async Task Shx_route_runs_the_plugin_job_in_the_core_console()
    {
        var client = await install.MainAsync();
        // The shx flag sends a snapshot drawing of the same members along with the OCR run.
        var (run, capture) = await RecognizeAsync(client, "doc-shx", shx: true);
        Assert.Equal("completed", run.Status);
        Assert.NotNull(run.ShxConsoleSha256);
        using var native = JsonDocument.Parse(await client.DownloadRecognitionRunArtifactAsync("doc-shx", run, "shx-native.json", Ct));
        // The stand-in -PDFSHXTEXT holds no SHX font glyphs: every member stays geometry.
        Assert.Equal(capture.Members.Count, native.RootElement.GetProperty("remaining_geometry_count").GetInt32());
        // The run keeps the drawing it was given as input.dwg, with the hash the run reports for
        // its SHX input.
        Assert.Contains(run.Artifacts, artifact => artifact.Name == "input.dwg" && artifact.Sha256 == run.ShxInputSha256);
        Assert.Equal(["25 E", "7"], (await client.GetRecognitionReviewAsync("doc-shx", run.RegionId, run.MappingId, Ct)).Lines.Select(line => line.SourceText));

        // Same document and stored capture, but with OCR off, so only the SHX route runs. It finds
        // no text, and the run fails with no candidates.
        var alone = await RecognizeAsync(client, "doc-shx", create: false, shx: true, ocr: false, operation: "doc-shx-alone");
        Assert.Equal(("failed", "worker_recognition_no_candidates"), (alone.Run.Status, alone.Run.ErrorCode));
    }

    [Fact]
    public async Task Text_correction_runs_live_and_replayed_and_a_suggestion_is_adopted()
    {
        var client = await install.MainAsync();
        var (run, _) = await RecognizeAsync(client, "doc-text");
        // The same key that ProviderStandIn was constructed with.
        await client.SetCredentialAsync("deepseek.api_key", "sk-recognition", Ct);
        var review = await client.GetRecognitionReviewAsync("doc-text", run.RegionId, run.MappingId, Ct);
        // ExpectedReviewRevision ties the correction to the review state read just above.
        var request = new CorrectRecognitionTextRequestDto { SourceRunId = run.RunId, ExpectedReviewRevision = review.ReviewRevision, DomainHint = "cad" };
        var live = await client.CorrectRecognitionTextAsync("doc-text", review.Document.Revision, "doc-text-live", request, Ct);
        Assert.Equal(("text_correction", "completed"), (live.Stage, live.Status));
        var suggestions = await client.GetRecognitionTextCorrectionAsync("doc-text", live.RunId, Ct);
        // A live run makes exactly one model request.
        Assert.Equal(("live", 1), (suggestions.ExecutionKind, suggestions.ModelRequestCount));
        Assert.True(suggestions.PromptTokens > 0);
        Assert.Equal(ProviderStandIn.PseudoTranslate("25 E", "en", []), suggestions.Lines[0].ProposedSourceText);

        // The replay package as the plug-in saves it: the request's hash and the recorded response.
        var package = JsonSerializer.Serialize(new
        {
            request_hash = HostRun.Sha(Encoding.UTF8.GetString(await client.DownloadRecognitionRunArtifactAsync("doc-text", live, "request.json", Ct))),
            response = JsonDocument.Parse(await client.DownloadRecognitionRunArtifactAsync("doc-text", live, "response.json", Ct)).RootElement
        });
        // Setting ReplayResponseJson on the same request makes the next run replay the recorded
        // response instead of calling the provider.
        request.ReplayResponseJson = package;
        var replay = await client.CorrectRecognitionTextAsync("doc-text", review.Document.Revision, "doc-text-replay", request, Ct);
        var replayed = await client.GetRecognitionTextCorrectionAsync("doc-text", replay.RunId, Ct);
        // A replay makes no model request and yields the same proposal as the live run.
        Assert.Equal(("replay", 0, suggestions.Lines[0].ProposedSourceText), (replayed.ExecutionKind, replayed.ModelRequestCount, replayed.Lines[0].ProposedSourceText));

        // Adopts the live run's suggestion for the first line.
        var adopted = await client.ApplyRecognitionTextCorrectionAsync("doc-text", review.Document.Revision, "doc-text-adopt", new ApplyRecognitionTextCorrectionRequestDto
        {
            RunId = live.RunId, LineId = "line-1", ExpectedReviewRevision = review.ReviewRevision, ChangedAt = DateTimeOffset.UtcNow
        }, Ct);
        Assert.Equal("written", adopted.Status);
        var after = await client.GetRecognitionReviewAsync("doc-text", run.RegionId, run.MappingId, Ct);
        // The review line now holds the proposed text and records the correction run it came from.
        Assert.Equal((suggestions.Lines[0].ProposedSourceText, live.RunId), (after.Lines[0].SourceText, after.Lines[0].AdoptedTextCorrectionRunId));

        // The adopted line changed the frozen input, so the old package no longer fits the request.
        request.ExpectedReviewRevision = after.ReviewRevision;
        // The request still carries the old package, so this run fails with a request mismatch.
        var stale = await client.CorrectRecognitionTextAsync("doc-text", after.Document.Revision, "doc-text-stale", request, Ct);
        Assert.Equal(("failed", "worker_text_replay_request_mismatch"), (stale.Status, stale.ErrorCode));
    }

    [Fact]
    public async Task A_run_is_canceled_midway_and_another_stops_at_its_deadline()
    {
        // A listener that accepts but never answers, as the provider for a separate host, so the
        // text correction blocks on its model call.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // A separate host is needed because the main host points at ProviderStandIn.
        var client = await install.StartAsync($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
        var (run, _) = await RecognizeAsync(client, "doc-cancel");
        await client.SetCredentialAsync("deepseek.api_key", "sk-recognition", Ct);
        var review = await client.GetRecognitionReviewAsync("doc-cancel", run.RegionId, run.MappingId, Ct);
        var request = new CorrectRecognitionTextRequestDto { SourceRunId = run.RunId, ExpectedReviewRevision = review.ReviewRevision };

        var waiting = client.CorrectRecognitionTextAsync("doc-cancel", review.Document.Revision, "doc-cancel-text", request, Ct);
        // An accepted connection shows the correction has reached its provider call; the TcpClient
        // is disposed when the block ends.
        using (await silent.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(60)))
        {
            Assert.Equal("running", (await client.GetRecognitionRunAsync("doc-cancel", new GetRecognitionRunRequestDto { OperationId = "doc-cancel-text" }, Ct)).Status);
            Assert.True(await client.CancelRecognitionAsync("doc-cancel", "doc-cancel-text", Ct));
            // The canceled run comes back as a result with status canceled, not as an exception.
            var canceled = await waiting.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(("canceled", "operation_canceled"), (canceled.Status, canceled.ErrorCode));
        }

        // With a 1-second limit, the run against the silent provider ends as timed_out.
        request.TimeoutSeconds = 1;
        var late = await client.CorrectRecognitionTextAsync("doc-cancel", review.Document.Revision, "doc-cancel-late", request, Ct);
        Assert.Equal(("timed_out", "worker_timed_out"), (late.Status, late.ErrorCode));
        // Three runs in all: the OCR run, the canceled correction and the timed-out one.
        Assert.Equal(3, (await client.ListRecognitionRunsAsync("doc-cancel", Ct)).Items.Count);
    }

    [Fact]
    public async Task A_changed_or_missing_bundle_is_refused_before_any_run()
    {
        // Verifies the untouched bundle directly, with a staging folder under the install root.
        var identity = await new RecognitionWorkerSupervisor(install.Bundle, Path.Combine(install.Root, "staging")).VerifyAsync(Ct);
        // BuildId must be 64 lowercase hex characters, the shape of a SHA-256.
        Assert.Matches("^[a-f0-9]{64}$", identity.BuildId);
        Assert.Equal(HostRun.Sha256File(Path.Combine(install.Bundle, "worker-manifest.json")), identity.ManifestSha256);
        // Each case changes a copy of the bundle in one way and expects InvalidDataException whose
        // message is the matching refusal code. The changes are an extra file, an edited deps
        // file, an older format string in the manifest, and the worker dll replaced by a symbolic
        // link.
        foreach (var (change, code) in new (Action<string>, string)[]
        {
            (copy => File.WriteAllText(Path.Combine(copy, "extra.txt"), "x"), "recognition_bundle_file_set"),
            (copy => File.AppendAllText(Path.Combine(copy, "Pelrenor.RecognitionWorker.deps.json"), " "), "recognition_bundle_digest"),
            (copy => File.WriteAllText(Path.Combine(copy, "worker-manifest.json"), File.ReadAllText(Path.Combine(copy, "worker-manifest.json")).Replace("worker.v2", "worker.v1")), "recognition_bundle_format"),
            (copy => { File.Delete(Path.Combine(copy, "Pelrenor.RecognitionWorker.dll")); File.CreateSymbolicLink(Path.Combine(copy, "Pelrenor.RecognitionWorker.dll"), Path.Combine(install.Bundle, "Pelrenor.RecognitionWorker.dll")); }, "recognition_reparse_point"),
        })
        {
            // A new copy per case keeps each change from stacking on the earlier ones.
            var copy = Path.Combine(install.Root, "bundle-" + Guid.NewGuid().ToString("N"));
            RecognitionInstall.Copy(install.Bundle, copy);
            change(copy);
            Assert.Equal(code, (await Assert.ThrowsAsync<InvalidDataException>(() => new RecognitionWorkerSupervisor(copy, Path.Combine(install.Root, "staging")).VerifyAsync(Ct))).Message);
        }

        // Through the host: a changed file is the run's own refusal, a missing bundle is unavailable;
        // neither records a run.
        var client = await install.MainAsync();
        // The installed deps file gets one extra byte, and its original bytes are written back
        // once the run has been refused.
        var deps = Path.Combine(install.Bundle, "Pelrenor.RecognitionWorker.deps.json");
        var original = File.ReadAllBytes(deps);
        File.AppendAllText(deps, " ");
        var changed = await Assert.ThrowsAsync<LocalRemoteException>(() => RecognizeAsync(client, "doc-bundle"));
        File.WriteAllBytes(deps, original);
        // Moving the bundle away makes it missing, and it is moved back afterwards so later tests
        // find it.
        Directory.Move(install.Bundle, install.Bundle + "-away");
        // create is false because doc-bundle already exists from the first attempt.
        var missing = await Assert.ThrowsAsync<LocalRemoteException>(() => RecognizeAsync(client, "doc-bundle", create: false));
        Directory.Move(install.Bundle + "-away", install.Bundle);
        Assert.Equal(("recognition.review_invalid", "recognition.unavailable"), (changed.Code, missing.Code));
        // Neither refusal leaves a run record.
        Assert.Empty((await client.ListRecognitionRunsAsync("doc-bundle", Ct)).Items);
    }

    /// <summary>
    /// Creates the document (unless told not to), uploads the capture and runs recognition on it
    /// under the operation "&lt;document&gt;-run"; with shx, the snapshot drawing of the same members
    /// goes with it.
    /// </summary>
    private static async Task<(RecognitionRunDto Run, CadRecognitionCaptureDto Capture)> RecognizeAsync(LocalClient client, string documentId, bool create = true, bool shx = false, bool ocr = true, string? operation = null)
    {
        var capture = Capture();
        if (create) await client.CreateRecognitionDocumentAsync(documentId, Drawing, Ct);
        // Reuses the first capture artifact already stored for the document, so a second call on
        // the same document uploads nothing.
        var stored = (await client.ListRecognitionCaptureArtifactsAsync(documentId, Ct)).Items.FirstOrDefault() is { } known
            ? new RecognitionCaptureArtifactStatusDto { ArtifactId = known.ArtifactId, Sha256 = known.Sha256 }
            : await client.UploadRecognitionCaptureAsync(documentId, 0, documentId + "-capture", capture, Ct);
        var document = await client.GetRecognitionDocumentAsync(documentId, Ct);
        // Each run is bounded to 120 seconds, and EnableOcr false leaves only the SHX route.
        var request = new RunRecognitionRequestDto { CaptureArtifactId = stored.ArtifactId, ConfigurationJson = RecognitionRunDefaults.ConfigurationJson, TimeoutSeconds = 120, EnableOcr = ocr };
        if (shx)
        {
            // The drawing bytes are an "AC1032" line followed by JSON listing one Line object per
            // member, with the member's handle and its two end points.
            var dwg = Encoding.UTF8.GetBytes("AC1032\n" + JsonSerializer.Serialize(new
            {
                format = "acad-standin-drawing",
                version = 1,
                objects = capture.Members.Select(member => new
                {
                    type = "Line",
                    handle = member.ObjectHandle,
                    startPoint = new[] { member.Geometry.Vertices[0].Point.X, member.Geometry.Vertices[0].Point.Y, 0 },
                    endPoint = new[] { member.Geometry.Vertices[1].Point.X, member.Geometry.Vertices[1].Point.Y, 0 }
                })
            }));
            // The SHX input ties the drawing to the stored capture by hash and maps each member to
            // the same handle in both source and snapshot.
            request.ShxInput = new RecognitionShxInputDto
            {
                DwgBase64 = Convert.ToBase64String(dwg), DwgSha256 = RecognitionShxValidation.Hash(dwg), CaptureSha256 = stored.Sha256,
                Members = capture.Members.Select(member => new RecognitionShxMemberDto { MemberId = member.MemberId, SourceHandle = member.ObjectHandle, SnapshotHandle = member.ObjectHandle, GeometrySha256 = member.GeometryFingerprint }).ToList()
            };
        }

        return (await client.RunRecognitionAsync(documentId, document.Revision, operation ?? documentId + "-run", request, Ct), capture);
    }

    /// <summary>
    /// The glyphs' segments as Line members (a top, b/c right, d bottom, e/f left, g middle), with
    /// the ids and fingerprints the plug-in derives.
    /// </summary>
    private static CadRecognitionCaptureDto Capture()
    {
        var members = new List<CadRecognitionCaptureMemberDto>();
        foreach (var (x, y, segments) in Glyphs)
        {
            foreach (var segment in segments)
            {
                // Segment end points in the 4 by 8 cell at (x, y); any letter outside a to f draws
                // the middle bar g. For the "7" at (0, -20), segment a runs from (0, -12) to (4,
                // -12).
                var (x1, y1, x2, y2) = segment switch
                {
                    'a' => (x, y + 8, x + 4, y + 8), 'b' => (x + 4, y + 4, x + 4, y + 8), 'c' => (x + 4, y, x + 4, y + 4),
                    'd' => (x, y, x + 4, y), 'e' => (x, y, x, y + 4), 'f' => (x, y + 4, x, y + 8), _ => (x, y + 4, x + 4, y + 4)
                };
                // Handles count up in hex from 0x100 in member order. The 18 segments get handles
                // "100" to "111".
                var handle = (0x100 + members.Count).ToString("X");
                var member = new CadRecognitionCaptureMemberDto
                {
                    MemberId = CadRecognitionCaptureValidation.MemberId(Drawing, handle), ObjectHandle = handle, ObjectType = "Line", OwnerHandle = "1F",
                    LayerName = "0", LayerVisible = true, Visible = true, LinetypeName = "Continuous", LayerLinetypeName = "Continuous", LinetypeScale = 1,
                    Bounds = Box(x1, y1, x2, y2),
                    Geometry = new CadRecognitionGeometryDto
                    {
                        Kind = "line", Normal = new CadVector3Dto { Z = 1 },
                        Vertices = [new CadRecognitionVertexDto { Point = new CadVector3Dto { X = x1, Y = y1 } }, new CadRecognitionVertexDto { Point = new CadVector3Dto { X = x2, Y = y2 } }]
                    }
                };
                // The fingerprint is taken from the finished member, so it is computed only after
                // every other field is set.
                member.GeometryFingerprint = CadRecognitionCaptureValidation.MemberFingerprint(member);
                members.Add(member);
            }
        }

        // The window spans x -2 to 30 and y -22 to 10, which encloses the glyphs at x 0 to 24 and
        // y -20 to 8.
        var capture = new CadRecognitionCaptureDto
        {
            ToolSha256 = HostRun.Sha("tool"), CaptureId = "capture-run", RegionId = "region-run", DrawingIdentity = Drawing, DrawingInstanceId = "instance-run",
            OwnerHandle = "1F", Window = Box(-2, -22, 30, 10), Members = members, CapturedAt = DateTimeOffset.UtcNow
        };
        // SourceFingerprint is computed last, once the members and every other field are in place.
        capture.SourceFingerprint = CadRecognitionCaptureValidation.SourceFingerprint(capture);
        return capture;
    }

    private static CadBounds3Dto Box(double minX, double minY, double maxX, double maxY) => new()
    {
        Min = new CadVector3Dto { X = minX, Y = minY },
        Max = new CadVector3Dto { X = maxX, Y = maxY }
    };
}
