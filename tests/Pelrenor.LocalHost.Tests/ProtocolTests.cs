using System.IO.Pipes;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost.Tests;

/// <summary>
/// What the pipe refuses: a session that does not start with hello, and a hello of another revision,
/// build or major version.
/// </summary>
public sealed class ProtocolTests
{
    private static readonly LengthPrefixedJsonFrameCodec Codec = new(LocalProtocol.MaxFrameBytes);

    [Fact]
    public async Task Handshake_refuses_a_missing_or_incompatible_hello()
    {
        await using var host = HostRun.Create();
        await host.StartAsync();
        Assert.Equal(LocalContractErrorCodes.HandshakeRequired, await FirstErrorAsync(host, Request(LocalCommands.GetSettings, LocalRequestScopeDto.Global(LocalLogicalScopes.Settings), new EmptyLocalRequestDto())));
        Assert.Equal(LocalContractErrorCodes.CompatibilityMismatch, await FirstErrorAsync(host, Hello(29, "1.0.0")));
        Assert.Equal(LocalContractErrorCodes.BuildInvalid, await FirstErrorAsync(host, Hello(30, "build")));
        var major = await Assert.ThrowsAsync<LocalClientException>(() => host.Client("2.0.0").ConnectAsync(CancellationToken.None));
        Assert.Equal(LocalContractErrorCodes.CompatibilityMismatch, major.Code);
    }

    private static LocalRequestEnvelope Hello(int revision, string build) =>
        Request(LocalCommands.Hello, LocalRequestScopeDto.System(), new HelloRequestDto { CompatibilityRevision = revision, ClientBuild = build });

    private static LocalRequestEnvelope Request<T>(string command, LocalRequestScopeDto scope, T payload) =>
        LocalEnvelopeFactory.ScopedRequest(command, "request_" + Guid.NewGuid().ToString("N"), "operation_" + Guid.NewGuid().ToString("N"), "client_test", scope, 0, payload);

    /// <summary>
    /// Sends one request as the first frame of a session and returns the error code of the reply;
    /// the host then closes the session.
    /// </summary>
    private static async Task<string> FirstErrorAsync(HostRun host, LocalRequestEnvelope request)
    {
        await using var pipe = await ConnectAsync(host);
        await Codec.WriteAsync(pipe, request, CancellationToken.None);
        var reply = await Codec.ReadAsync<LocalResponseEnvelope>(pipe, CancellationToken.None);
        Assert.Equal((LocalEnvelopeKinds.Error, request.RequestId), (reply!.Kind, reply.RequestId));
        Assert.Null(await Codec.ReadAsync<LocalResponseEnvelope>(pipe, CancellationToken.None));
        return reply.Error!.Code;
    }

    private static async Task<NamedPipeClientStream> ConnectAsync(HostRun host)
    {
        var pipe = new NamedPipeClientStream(".", host.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(2000);
        return pipe;
    }
}
