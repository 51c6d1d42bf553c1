using System.IO.Pipes;
using Pelrenor.Contracts.Local;
using Xunit;

namespace Pelrenor.Client.Local.Tests;

/// <summary>
/// Each test serves a named pipe with a few lines of host code built on the contracts' codec: it answers
/// hello, checks every request with the host validator, then lets the test script the events.
/// </summary>
public sealed class LocalClientTests
{
    private static readonly LengthPrefixedJsonFrameCodec Codec = new(LocalProtocol.MaxFrameBytes);

    [Fact]
    public async Task ExecuteReportsProgressThenReturnsTheResult()
    {
        var name = "pelrenor-test-" + Guid.NewGuid().ToString("N");
        var requests = new List<LocalRequestEnvelope>();
        using var host = Serve(name, async (stream, request) =>
        {
            requests.Add(request);
            await Codec.WriteAsync(stream, LocalEnvelopeFactory.Accepted(request), default);
            await Codec.WriteAsync(stream, LocalEnvelopeFactory.Progress(request, "translate", 40), default);
            await Codec.WriteAsync(stream, LocalEnvelopeFactory.Result(request, new TranslateScopeResultDto { Revision = 5, Outcome = "passed" }), default);
        });
        var client = new LocalClient(Options(name));
        var progress = new Recorder();

        var hello = await client.ConnectAsync(default);
        var result = await client.TranslateScopeAsync("operation_1", "workspace_1", 4, new TranslateScopeRequestDto(), progress, default);

        Assert.Equal("host_1", hello.HostInstanceId);
        Assert.Equal((5L, "passed"), (result.Revision, result.Outcome));
        Assert.Equal(("operation_1", "translate", (int?)40), (progress.Events.Single().OperationId, progress.Events.Single().Stage, progress.Events.Single().Percent));
        var sent = requests.Single();
        Assert.Equal(("translate_scope", "workspace", "workspace_1", 4L), (sent.Command, sent.Scope.Kind, sent.Scope.Id, sent.ExpectedRevision));
    }

    [Fact]
    public async Task RemoteErrorsCancelsAndBrokenSequencesSurfaceAsClientExceptions()
    {
        var name = "pelrenor-test-" + Guid.NewGuid().ToString("N");
        using var host = Serve(name, async (stream, request) =>
        {
            await Codec.WriteAsync(stream, LocalEnvelopeFactory.Accepted(request), default);
            var reply = request.OperationId switch
            {
                "conflict" => LocalEnvelopeFactory.Error(request, "recognition.revision_conflict", "stale", false, 9),
                "canceled" => LocalEnvelopeFactory.Canceled(request),
                "foreign" => LocalEnvelopeFactory.Result(new LocalRequestEnvelope { RequestId = "other", OperationId = request.OperationId, Command = request.Command }, new CancelOperationResultDto()),
                _ => null
            };
            if (reply is not null) await Codec.WriteAsync(stream, reply, default);
        });
        var client = new LocalClient(Options(name));

        var conflict = await Assert.ThrowsAsync<LocalRemoteException>(() => client.CancelAsync("conflict", "w", 1, "", default));
        Assert.Equal(("recognition.revision_conflict", 9L, true), (conflict.Code, conflict.CurrentRevision, conflict.RequestAccepted));
        await Assert.ThrowsAsync<LocalOperationCanceledException>(() => client.RunRecognitionAsync("doc", 1, "canceled", new RunRecognitionRequestDto(), default));
        var foreign = await Assert.ThrowsAsync<LocalClientException>(() => client.CancelAsync("foreign", "w", 1, "", default));
        Assert.Equal(LocalClientErrorCodes.EventSequenceInvalid, foreign.Code);
        var dropped = await Assert.ThrowsAsync<LocalClientException>(() => client.CancelAsync("dropped", "w", 1, "", default));
        Assert.Equal((LocalClientErrorCodes.TransportDisconnected, true), (dropped.Code, dropped.RequestAccepted));
    }

    [Fact]
    public async Task CancelingTheWaitReportsWhetherTheHostAccepted()
    {
        var name = "pelrenor-test-" + Guid.NewGuid().ToString("N");
        using var hold = new CancellationTokenSource();
        using var host = Serve(name, async (stream, request) =>
        {
            await Codec.WriteAsync(stream, LocalEnvelopeFactory.Accepted(request), default);
            await Task.Delay(Timeout.Infinite, hold.Token);
        });
        var client = new LocalClient(Options(name));
        using var wait = new CancellationTokenSource();
        var call = client.GetStatusAsync("operation_1", "w", 0, wait.Token);
        await Task.Delay(300);
        wait.Cancel();

        var canceled = await Assert.ThrowsAsync<LocalWaitCanceledException>(() => call);
        Assert.True(canceled.RequestAccepted);
        hold.Cancel();
    }

    [Fact]
    public async Task FactoryReachesADevelopmentHostThroughThePipeOverride()
    {
        var name = LocalEndpointNames.FromSid(Environment.UserName + "|development|" + Guid.NewGuid().ToString("N")).PipeName;
        Assert.NotEqual(LocalEndpointNames.FromSid(Environment.UserName).PipeName, name);
        using var host = Serve(name, (_, _) => Task.CompletedTask);
        Environment.SetEnvironmentVariable("PELRENOR_DEV_LOCALHOST_PIPE", name);
        try
        {
            Assert.Equal("host_1", (await LocalClientFactory.CreateForCurrentUser().ConnectAsync(default)).HostInstanceId);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PELRENOR_DEV_LOCALHOST_PIPE", null);
        }
    }

    private static LocalClientOptions Options(string pipeName) => new() { PipeName = pipeName, ClientBuild = "1.0.0", LaunchRetryCount = 0 };

    /// <summary>
    /// Accepts sessions until disposed. Each session answers hello, then hands every valid request
    /// to the script; an invalid request fails the test through an error reply.
    /// </summary>
    private static Server Serve(string name, Func<Stream, LocalRequestEnvelope, Task> script)
    {
        var server = new Server();
        _ = Task.Run(async () =>
        {
            while (!server.Token.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try { await pipe.WaitForConnectionAsync(server.Token); }
                catch (OperationCanceledException) { pipe.Dispose(); return; }
                _ = Task.Run(async () =>
                {
                    using (pipe)
                    {
                        try
                        {
                            while (await Codec.ReadAsync<LocalRequestEnvelope>(pipe, server.Token) is { } request)
                            {
                                if (!LocalProtocolValidator.TryValidateRequest(request, out var code, out var message))
                                    await Codec.WriteAsync(pipe, LocalEnvelopeFactory.Error(request, code, message), default);
                                else if (request.Command == LocalCommands.Hello)
                                    await Codec.WriteAsync(pipe, LocalEnvelopeFactory.Result(request, new HelloResultDto { CompatibilityRevision = LocalProtocol.CompatibilityRevision, HostBuild = "1.0.0", HostInstanceId = "host_1", MaxFrameBytes = LocalProtocol.MaxFrameBytes }), default);
                                else
                                    await script(pipe, request);
                                if (request.Command != LocalCommands.Hello) break;
                            }
                        }
                        catch (Exception exception) when (exception is OperationCanceledException or IOException) { }
                    }
                });
            }
        });
        return server;
    }

    private sealed class Server : IDisposable
    {
        private readonly CancellationTokenSource _stop = new();
        public CancellationToken Token => _stop.Token;
        public void Dispose() => _stop.Cancel();
    }

    private sealed class Recorder : IProgress<LocalProgressEvent>
    {
        public List<LocalProgressEvent> Events { get; } = new();
        public void Report(LocalProgressEvent value) => Events.Add(value);
    }
}
