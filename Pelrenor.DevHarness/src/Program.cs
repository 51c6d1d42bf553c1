/*
 * Development harness for the Pelrenor sidecar: with --server it only hosts the pipe server, and
 * otherwise it starts the server in-process, connects a client to it and walks the plugin side of
 * the protocol. The plugin-side steps run in order: handshake, ping, extract import, translate,
 * report, answering the pushed writeback_request, and then a session save and reload that does not
 * use the pipe. Both modes build their router through CreateRouterAsync, which reads the TW_*
 * environment variables and an optional project profile. The demo's client calls share one
 * 10-second timeout token, and the session id returned by the handshake is reused by every later
 * request.
 */
using System.Text;
using System.Text.Json;
using Serilog;
using Serilog.Events;
using Pelrenor.Contracts.Pipe;
using Pelrenor.Core.Infrastructure;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;
using Pelrenor.Sidecar.Infrastructure;
using Pelrenor.Sidecar.Runtime;

// RequestId is used only by the handshake, and later requests pass literal ids. SessionId is both
// the id of the sidecar's session state and the fallback when the handshake reports a null
// sidecar_session_id.
const string RequestId = "req_dev_000001";
const string SessionId = "tw_session_0001";

await RunAsync(args);

static async Task RunAsync(string[] args)
{
    // Logging starts before any other step so that pipe resolution and router setup can log, and
    // the finally block flushes the log even when a step throws.
    LoggingConfig.Initialize("Pelrenor.DevHarness", LogEventLevel.Debug, true);
    try
    {
        var pipeName = ResolvePipeName(args);
        // The --server flag may appear anywhere in args and is matched case-insensitively; without
        // it the process runs the self-contained demo.
        if (args.Contains("--server", StringComparer.OrdinalIgnoreCase))
        {
            await RunServerAsync(pipeName);
            return;
        }

        await RunDemoAsync(pipeName);
    }
    finally
    {
        Log.CloseAndFlush();
    }
}

static string ResolvePipeName(string[] args)
{
    // Only the first --pipe= argument counts, and the prefix match ignores case, so "--PIPE=abc"
    // yields "abc". With no such argument, a fresh GUID in N format (32 hex digits) gives each run
    // its own pipe name.
    var arg = args.FirstOrDefault(static item => item.StartsWith("--pipe=", StringComparison.OrdinalIgnoreCase));
    return arg is null
        ? $"pelrenor-p1-dev-{Guid.NewGuid():N}"
        : arg["--pipe=".Length..];
}

static async Task RunServerAsync(string pipeName)
{
    Log.Information("Pipe server listening on {PipeName}", pipeName);

    using var cts = new CancellationTokenSource();
    // Setting Cancel to true keeps the process alive on Ctrl+C, so shutdown goes through the token
    // and the server's RunAsync can return, letting the log flush in RunAsync's finally block.
    Console.CancelKeyPress += (_, eventArgs) =>
    {
        eventArgs.Cancel = true;
        cts.Cancel();
    };

    Console.WriteLine($"Pelrenor Sidecar pipe server listening on '{pipeName}'. Press Ctrl+C to stop.");
    // The listening message is printed before the router and server exist, so profile loading
    // still happens after it appears.
    var router = await CreateRouterAsync();
    var server = new PelrenorPipeServer(pipeName, router);
    await server.RunAsync(cts.Token);
}

static async Task RunDemoAsync(string pipeName)
{
    Log.Information("Demo starting on pipe {PipeName}", pipeName);

    // The 10-second budget covers connecting and every request and reply. The server token is
    // linked to it, so the server stops either on timeout or when it is cancelled explicitly at
    // the end.
    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
    using var serverCts = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
    var router = await CreateRouterAsync();
    var server = new PelrenorPipeServer(pipeName, router);
    // The server task is not awaited here; it keeps running while the client connects on the local
    // machine (".") and exchanges frames.
    var serverTask = server.RunAsync(serverCts.Token);

    await using var client = await PelrenorPipeConnection.ConnectAsync(pipeName, ".", timeout.Token);

    var handshake = PipeEnvelopeFactory.CreateRequest(
        "handshake",
        PipeSource.Plugin,
        new
        {
            plugin_name = "Pelrenor AutoCAD Plugin DevHarness",
            plugin_version = "0.1.0",
            host = "autocad",
            host_version = "dev",
            supported_features = new[]
            {
                "extract.dbtext",
                "extract.mtext",
                "extract.block_attribute",
                "writeback.clone_to_layer"
            }
        },
        requestId: RequestId);

    await client.SendAsync(handshake, timeout.Token);
    // ReceiveAsync yields null when the server closes the pipe, and that is turned into an
    // exception naming the step.
    var handshakeResult = await client.ReceiveAsync(timeout.Token)
        ?? throw new InvalidOperationException("Pipe server closed before handshake result.");

    // GetProperty throws if sidecar_session_id is absent; the fallback to SessionId covers only a
    // JSON null value.
    var sessionIdFromHandshake = handshakeResult.Payload.GetProperty("sidecar_session_id").GetString()
        ?? SessionId;

    Console.WriteLine($"{handshakeResult.Command}: {handshakeResult.Payload}");
    Log.Debug("{Step} completed", "handshake");

    // Step 2: ping
    var ping = PipeEnvelopeFactory.CreateRequest(
        "ping",
        PipeSource.Plugin,
        new { session_id = sessionIdFromHandshake },
        requestId: "req_dev_000002");
    // Ping reads the very next frame as the pong, unlike the later steps, which skip pushed
    // events.
    await client.SendAsync(ping, timeout.Token);
    var pong = await client.ReceiveAsync(timeout.Token)
        ?? throw new InvalidOperationException("Pipe server closed before pong.");

    Console.WriteLine($"{pong.Command}: {pong.Payload}");
    Log.Debug("{Step} completed", "ping");

    // The pipeline demo uses the open connection. The library demo works only on files and the
    // Core types, under the same timeout.
    await RunCorePipelineDemoAsync(client, sessionIdFromHandshake, timeout.Token);
    await RunCoreLibraryDemoAsync(timeout.Token);

    // Stopping the server waits at most one second; cancellation and timeout are swallowed so that
    // a slow shutdown does not fail the demo, while any other server exception still propagates.
    serverCts.Cancel();
    try
    {
        await serverTask.WaitAsync(TimeSpan.FromSeconds(1));
    }
    catch (OperationCanceledException)
    {
    }
    catch (TimeoutException)
    {
    }
}

static async Task<PelrenorPipeRouter> CreateRouterAsync()
{
    // An unset TW_REPORT_DIR is passed on as null.
    var reportDir = Environment.GetEnvironmentVariable("TW_REPORT_DIR");
    var state = new SidecarSessionState(SessionId, null, reportDir);

    // Load translator config from P1 config (config/pelrenor.p1.json is copied beside the program)
    var configPath = Environment.GetEnvironmentVariable("TW_CONFIG")
        ?? Path.Combine(AppContext.BaseDirectory, "config", "pelrenor.p1.json");
    Log.Information("Loading translator config from {Path}", configPath);
    // TW_CONFIG replaces the default config path beside the binary.
    var translatorConfig = TranslatorConfig.LoadFromP1Config(configPath);

    // Override with TW_TRANSLATOR if specified (allows runtime switching)
    var translatorOverride = Environment.GetEnvironmentVariable("TW_TRANSLATOR");
    // A blank or whitespace-only TW_TRANSLATOR leaves the configured translator in place.
    if (!string.IsNullOrWhiteSpace(translatorOverride))
    {
        translatorConfig = translatorConfig.WithTranslator(translatorOverride);
    }

    var profilePath = Environment.GetEnvironmentVariable("TW_PROJECT_PROFILE");
    // With no profile, or a path that does not exist, the router gets a null knowledge base; the
    // warning is logged only when a path was set but the file is missing.
    if (string.IsNullOrWhiteSpace(profilePath) || !File.Exists(profilePath))
    {
        if (!string.IsNullOrWhiteSpace(profilePath))
            Log.Warning("TW_PROJECT_PROFILE file not found: {Path}", profilePath);
        return new PelrenorPipeRouter(state, null, translatorConfig);
    }

    try
    {
        Log.Information("TW_PROJECT_PROFILE loading: {Path}", profilePath);
        var profileJson = await File.ReadAllTextAsync(profilePath);
        // If the profile JSON is the literal null, profile is null and the router still gets a
        // knowledge base, built from the three empty stores.
        var profile = JsonSerializer.Deserialize<ProjectProfile>(profileJson);
        var glossary = Glossary.Empty;
        var tm = TranslationMemory.Empty;
        var cm = CorrectionMemory.Empty;
        if (profile is not null)
        {
            // Relative paths resolve against the profile's folder, so a profile at /proj/p.json
            // with GlossaryPath "gl.csv" reads /proj/gl.csv. A null directory becomes an empty
            // base, which leaves the path relative to the current directory.
            var baseDir = Path.GetDirectoryName(profilePath) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(profile.GlossaryPath))
            {
                var glPath = Path.IsPathRooted(profile.GlossaryPath) ? profile.GlossaryPath : Path.Combine(baseDir, profile.GlossaryPath);
                // Only a missing glossary is reported, on the console; a missing translation or
                // correction memory file just leaves that store empty.
                if (File.Exists(glPath)) { glossary = await CsvGlossaryLoader.LoadAsync(glPath); Log.Information("Glossary loaded: {Count} entries from {Path}", glossary.Entries.Count, glPath); }
                else Console.WriteLine($"[TW_PROJECT_PROFILE] Glossary file not found: {glPath}");
            }
            if (!string.IsNullOrWhiteSpace(profile.TranslationMemoryPath))
            {
                var tmPath = Path.IsPathRooted(profile.TranslationMemoryPath) ? profile.TranslationMemoryPath : Path.Combine(baseDir, profile.TranslationMemoryPath);
                if (File.Exists(tmPath)) { tm = await JsonTranslationMemoryLoader.LoadAsync(tmPath); Log.Information("TM loaded: {Count} entries from {Path}", tm.Entries.Count, tmPath); }
            }
            if (!string.IsNullOrWhiteSpace(profile.CorrectionMemoryPath))
            {
                var cmPath = Path.IsPathRooted(profile.CorrectionMemoryPath) ? profile.CorrectionMemoryPath : Path.Combine(baseDir, profile.CorrectionMemoryPath);
                if (File.Exists(cmPath)) { cm = await JsonCorrectionMemoryLoader.LoadAsync(cmPath); }
            }
        }
        var kb = new TranslationKnowledgeBase(glossary, tm, cm);
        return new PelrenorPipeRouter(state, kb, translatorConfig);
    }
    catch (Exception ex)
    {
        // Any read, parse or load failure degrades to a router without a knowledge base, so a
        // broken profile never stops startup.
        Log.Warning(ex, "Failed to load TW_PROJECT_PROFILE");
        return new PelrenorPipeRouter(state, null, translatorConfig);
    }
}

static async Task RunCorePipelineDemoAsync(
    PelrenorPipeConnection client,
    string sessionId,
    CancellationToken cancellationToken = default)
{
    // Step 3: extract → extract_result_ack（Extract result import）
    var extractPath = Path.Combine(AppContext.BaseDirectory, "fixtures", "extract_result.json");
    // The fixture beside the binary is sent unchanged as a complete envelope, so its own command
    // and session data drive the import.
    var extractBytes = await File.ReadAllBytesAsync(extractPath, cancellationToken);
    var extractEnv = PipeJson.Deserialize(extractBytes);
    await client.SendAsync(extractEnv, cancellationToken);
    var extractAck = await client.ReceiveAsync(cancellationToken)
        ?? throw new InvalidOperationException("Pipe server closed before extract_result_ack.");

    Console.WriteLine($"{extractAck.Command}: {extractAck.Payload}");
    Log.Debug("{Step} completed", "extract");

    // Step 4: translate_request
    var translateRequest = PipeEnvelopeFactory.CreateRequest(
        "translate_request",
        PipeSource.Plugin,
        new
        {
            session_id = sessionId,
            source_language = "zh-CN",
            target_language = "en-US",
            translator = "mock",
            use_glossary = true,
            use_memory = true
        },
        requestId: "req_dev_000004");

    Log.Debug("Core pipeline demo: translate request sent");

    await client.SendAsync(translateRequest, cancellationToken);
    // The router acknowledges at once and pushes progress and the result later as events.
    var translateAck = await ReceiveUntilAsync(client, "translate_ack", cancellationToken);
    Console.WriteLine($"{translateAck.Command}: {translateAck.Payload}");
    var translateResult = await ReceiveUntilAsync(client, "translate_result", cancellationToken);

    Console.WriteLine($"{translateResult.Command}: {translateResult.Payload.GetProperty("summary")}");
    Log.Information(
        "Core pipeline demo: translate result summary={Summary}",
        translateResult.Payload.GetProperty("summary"));

    // Step 5: report_request → report_result
    var reportRequest = PipeEnvelopeFactory.CreateRequest(
        "report_request",
        PipeSource.Plugin,
        new
        {
            session_id = sessionId,
            formats = new[] { "json", "csv" },
            include_review_items = true,
            include_applied_decisions = true
        },
        requestId: "req_dev_000005");

    await client.SendAsync(reportRequest, cancellationToken);
    var reportResult = await ReceiveUntilAsync(client, "report_result", cancellationToken);

    // The reply must hold a reports array and a nested report.summary.total_units, because
    // GetProperty throws when either is absent.
    var reportCount = reportResult.Payload.GetProperty("reports").GetArrayLength();
    Console.WriteLine($"{reportResult.Command}: reports={reportCount}, total_units={reportResult.Payload.GetProperty("report").GetProperty("summary").GetProperty("total_units").GetInt32()}");
    Log.Information("Core pipeline demo: report generated, {Count} reports", reportCount);
    Log.Debug("{Step} completed", "report");

    // Step 6: writeback_request → writeback_result
    var writebackFromPipeline = await ReceiveUntilAsync(client, "writeback_request", cancellationToken);

    // operation_count is echoed back as both requested and written, with failed set to zero.
    var writebackRequested = writebackFromPipeline.Payload.GetProperty("summary").GetProperty("operation_count").GetInt32();
    Console.WriteLine($"{writebackFromPipeline.Command}: requested={writebackRequested}, blocked={writebackFromPipeline.Payload.GetProperty("summary").GetProperty("blocked_unit_count").GetInt32()}");

    // 模拟 AutoCAD 写入版本成功
    var writebackResult = PipeEnvelopeFactory.CreateRequest(
        "writeback_result",
        PipeSource.Plugin,
        new
        {
            session_id = sessionId,
            results = writebackFromPipeline.Payload.GetProperty("operations").EnumerateArray().Select(unit => new
            {
                unit_id = unit.GetProperty("unit_id").GetString()!,
                status = "written"
            }).ToArray(),
            summary = new
            {
                requested = writebackRequested,
                written = writebackRequested,
                failed = 0
            }
        },
        requestId: "req_dev_000006");

    // The reply carries one "written" result for each entry in operations, each entry needing a
    // string unit_id.
    await client.SendAsync(writebackResult, cancellationToken);
    var writebackAck = await ReceiveUntilAsync(client, "writeback_result_ack", cancellationToken);

    Console.WriteLine($"{writebackAck.Command}: {writebackAck.Payload}");
    Log.Debug("{Step} completed", "writeback");
}

// Reads frames until the named reply; events pushed meanwhile (translate_progress ...) are printed
// and skipped, and an error reply or translate_error ends the demo.
static async Task<PipeEnvelope> ReceiveUntilAsync(PelrenorPipeConnection client, string command, CancellationToken cancellationToken)
{
    while (true)
    {
        var envelope = await client.ReceiveAsync(cancellationToken)
            ?? throw new InvalidOperationException($"Pipe server closed before {command}.");
        // A frame with the awaited command but flagged as an error does not return; it falls
        // through to the next check and throws.
        if (envelope.Command == command && !envelope.IsError)
            return envelope;
        // translate_error ends the demo even when not flagged as an error; the message prefers
        // Error.Message and otherwise shows the raw payload.
        if (envelope.IsError || envelope.Command == "translate_error")
            throw new InvalidOperationException($"{envelope.Command} failed: {envelope.Error?.Message ?? envelope.Payload.ToString()}");
        // Any other frame is printed and the loop goes on, bounded only by the cancellation token.
        Console.WriteLine($"{envelope.Command}: {envelope.Payload}");
    }
}

static async Task RunCoreLibraryDemoAsync(CancellationToken cancellationToken)
{
    var extractPath = Path.Combine(AppContext.BaseDirectory, "fixtures", "extract_result.json");
    var extractBytes = await File.ReadAllBytesAsync(extractPath, cancellationToken);
    var extractEnv = PipeJson.Deserialize(extractBytes);
    // Importing the same fixture directly gives a session without the pipe or router.
    var session = ExtractResultImporter.Import(extractEnv);

    // 模拟 translate 完成，直接用 host-local mock target 填充
    var draftSession = session with
    {
        Units = session.Units
            .Select(unit => unit with { TargetText = $"[mock] {unit.SourceText}", Status = TranslationUnitStatus.Drafted })
            .ToArray()
    };

    // A GUID folder under the temp path keeps each run's session files apart.
    var sessionDir = Path.Combine(Path.GetTempPath(), "pelrenor-devharness", Guid.NewGuid().ToString("N"));
    var store = new SessionJsonStore(sessionDir);
    await store.SaveAsync(draftSession, cancellationToken);

    // Every unit was set to Drafted before saving, so if the store round-trips status, the printed
    // draft count equals units.
    var loaded = await store.LoadAsync(draftSession.SessionId, cancellationToken);
    var draftCount = loaded.Units.Count(unit => unit.Status == TranslationUnitStatus.Drafted);
    var sessionPath = store.GetSessionPath(loaded.SessionId);

    Log.Information("Session saved: {Path}", sessionPath);
    Console.WriteLine($"session_saved: {sessionPath}");
    Log.Information("Session reloaded: {SessionId}, {Count} units, {DraftCount} drafts", loaded.SessionId, loaded.Units.Count, draftCount);
    Console.WriteLine($"session_reloaded: {loaded.SessionId}, units={loaded.Units.Count}, draft={draftCount}");
}
