/*
 * Test harness code. SidecarHarness starts a PelrenorPipeRouter behind a real PelrenorPipeServer
 * on a fresh pipe name, connects a client, and offers request and receive helpers that discard
 * frames they are not waiting for. ChatCompletionsStandIn is a local HTTP listener that plays a
 * remote chat completions provider and records each Authorization header. One 20-second token
 * bounds the server loop and every send and receive, so a stuck exchange fails the test instead of
 * hanging it. Disposal closes the client before it cancels and awaits the server task.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Pelrenor.Contracts.Pipe;
using Pelrenor.Core.Translation;
using Pelrenor.Sidecar.Infrastructure;
using Pelrenor.Sidecar.Runtime;

namespace Pelrenor.Sidecar.Tests;

/// <summary>
/// A router behind the real pipe server, and a client connection to it.
/// </summary>
internal sealed class SidecarHarness : IAsyncDisposable
{
    /// <summary>
    /// This one timeout covers the whole life of a harness, not each call.
    /// </summary>
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(20));
    /// <summary>
    /// Starts as a completed task so DisposeAsync can await it even if StartAsync never assigned
    /// the server task.
    /// </summary>
    private Task _serverTask = Task.CompletedTask;

    public PelrenorPipeRouter Router { get; private set; } = null!;
    public PelrenorPipeConnection Client { get; private set; } = null!;
    public CancellationToken Token => _cts.Token;

    public static async Task<SidecarHarness> StartAsync(TranslatorConfig? config = null, string? reportDirectory = null)
    {
        var harness = new SidecarHarness();
        // A GUID in the pipe name keeps harnesses running in parallel from connecting to each
        // other's server.
        var pipeName = $"tw-test-{Guid.NewGuid():N}";
        harness.Router = new PelrenorPipeRouter(new SidecarSessionState("tw_session_0001", null, reportDirectory), null, config);
        // RunAsync is started without awaiting it; the task is kept so DisposeAsync can wait for
        // the server to stop.
        harness._serverTask = new PelrenorPipeServer(pipeName, harness.Router).RunAsync(harness.Token);
        // Connects on the local machine (".") only after the server task has been started.
        harness.Client = await PelrenorPipeConnection.ConnectAsync(pipeName, ".", harness.Token);
        return harness;
    }

    public async Task<PipeEnvelope> RequestAsync(string command, object payload, int number = 1)
    {
        // Request ids come from the number padded to three digits, so 7 gives req_test_007; tests
        // pass distinct numbers for distinct requests.
        await Client.SendAsync(PipeEnvelopeFactory.CreateRequest(command, PipeSource.Plugin, payload, $"req_test_{number:000}"), Token);
        // The reply is taken as the first non-event frame; any event frames that arrive first are
        // dropped.
        return await ReceiveUntilAsync(envelope => envelope.MessageType != PipeMessageType.Event);
    }

    /// <summary>
    /// Skips other frames until the named message arrives. Progress events are posted by the
    /// router's Progress&lt;T&gt;, so one may still arrive after translate_result.
    /// </summary>
    public Task<PipeEnvelope> ReceiveUntilAsync(string command) => ReceiveUntilAsync(envelope => envelope.Command == command);

    /// <summary>
    /// Frames that do not match are thrown away, not buffered, so a later wait cannot see them. A
    /// null receive, meaning the stream closed, becomes EndOfStreamException.
    /// </summary>
    private async Task<PipeEnvelope> ReceiveUntilAsync(Func<PipeEnvelope, bool> match)
    {
        while (true)
        {
            var envelope = await Client.ReceiveAsync(Token) ?? throw new EndOfStreamException();
            if (match(envelope))
            {
                return envelope;
            }
        }
    }

    public async Task<PipeEnvelope> ImportFixtureAsync()
    {
        // The fixture file is read from the test output directory and sent unchanged, so its own
        // command, ids and payload are used.
        var fixture = PipeJson.Deserialize(await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "fixtures", "extract_result.json"), Token));
        await Client.SendAsync(fixture, Token);
        return await ReceiveUntilAsync(envelope => envelope.MessageType != PipeMessageType.Event);
    }

    public async Task<PipeEnvelope> TranslateAsync(string targetLanguage = "en-US")
    {
        var ack = await RequestAsync("translate_request", new { session_id = "tw_session_0001", source_language = "zh-CN", target_language = targetLanguage }, 4);
        // Checking the ack here makes a refused translation fail at once, instead of waiting for a
        // translate_result that would only end when the token expires.
        Assert.Equal("translate_ack", ack.Command);
        return await ReceiveUntilAsync("translate_result");
    }

    public async ValueTask DisposeAsync()
    {
        // The client is closed first, then the token is canceled and the server task awaited, so
        // any exception from the server surfaces during disposal.
        await Client.DisposeAsync();
        _cts.Cancel();
        await _serverTask;
        _cts.Dispose();
    }
}

/// <summary>
/// Stand-in for an OpenAI-compatible chat completions provider on 127.0.0.1. It answers each
/// request with {"translations": {id: "EN:" + text}} built from the request's units, or, when
/// hanging, never answers.
/// </summary>
internal sealed class ChatCompletionsStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    public ChatCompletionsStandIn(bool hang)
    {
        // Binding port 0 lets the OS choose a free loopback port. The probe is then stopped so
        // that HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Endpoint = $"http://127.0.0.1:{port}/chat/completions";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The serve loop runs without being awaited; it ends when Dispose closes the listener.
        _ = ServeAsync(hang);
    }

    public string Endpoint { get; }

    /// <summary>
    /// Holds the Authorization header of every request, or an empty string when it is absent. It is
    /// filled in both modes before any answer is given.
    /// </summary>
    public List<string> Authorizations { get; } = new();

    private async Task ServeAsync(bool hang)
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            Authorizations.Add(context.Request.Headers["Authorization"] ?? string.Empty);
            if (hang)
            {
                // In hang mode the request is never answered or closed, so the caller waits until
                // it gives up.
                continue;
            }

            using var request = JsonDocument.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            // messages[1] is read as the user message. Its content is itself JSON, with a units
            // object that maps unit ids to source text.
            using var user = JsonDocument.Parse(request.RootElement.GetProperty("messages")[1].GetProperty("content").GetString()!);
            // For example, units {"u1":"x"} become translations {"u1":"EN:x"}.
            var translations = user.RootElement.GetProperty("units").EnumerateObject()
                .ToDictionary(unit => unit.Name, unit => "EN:" + unit.Value.GetString());
            var content = JsonSerializer.Serialize(new { translations });
            // The translations JSON is nested as a string in choices[0].message.content, so the
            // body is JSON inside JSON.
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content } } } }));
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            // Closing the response ends it, so the client can finish reading the body.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
