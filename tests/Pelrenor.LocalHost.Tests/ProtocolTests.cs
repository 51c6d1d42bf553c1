using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost.Tests;

/// <summary>
/// What the pipe refuses: a session that does not start with hello, a hello of another revision,
/// build or major version, frames that cannot be read, and requests whose envelope is malformed.
/// </summary>
public sealed class ProtocolTests
{
    private static readonly LengthPrefixedJsonFrameCodec Codec = new(LocalProtocol.MaxFrameBytes);

    [Fact]
    public async Task Handshake_refuses_a_missing_or_incompatible_hello()
    {
        await using var host = HostRun.Create();
        var client = await host.StartAsync();
        Assert.Equal(LocalContractErrorCodes.HandshakeRequired, await FirstErrorAsync(host, Request(LocalCommands.GetSettings, LocalRequestScopeDto.Global(LocalLogicalScopes.Settings), new EmptyLocalRequestDto())));
        Assert.Equal(LocalContractErrorCodes.CompatibilityMismatch, await FirstErrorAsync(host, Hello(29, "1.0.0")));
        Assert.Equal(LocalContractErrorCodes.BuildInvalid, await FirstErrorAsync(host, Hello(30, "build")));
        var major = await Assert.ThrowsAsync<LocalClientException>(() => host.Client("2.0.0").ConnectAsync(CancellationToken.None));
        Assert.Equal(LocalContractErrorCodes.CompatibilityMismatch, major.Code);
        var scope = await Assert.ThrowsAsync<LocalRemoteException>(() => client.ExecuteAsync<EmptyLocalRequestDto, GetSettingsResultDto>(
            new LocalExecutionRequest<EmptyLocalRequestDto> { Command = LocalCommands.GetSettings, OperationId = "operation_scope", Scope = LocalRequestScopeDto.Global(LocalLogicalScopes.Knowledge), Payload = new() }, null, CancellationToken.None));
        Assert.Equal(LocalContractErrorCodes.IdentityMismatch, scope.Code);
        var payload = await Assert.ThrowsAsync<LocalRemoteException>(() => client.ExecuteAsync<object, GetSettingsResultDto>(
            new LocalExecutionRequest<object> { Command = LocalCommands.GetSettings, OperationId = "operation_payload", Scope = LocalRequestScopeDto.Global(LocalLogicalScopes.Settings), Payload = new { unexpected = 1 } }, null, CancellationToken.None));
        Assert.Equal(LocalContractErrorCodes.RequestInvalid, payload.Code);
    }

    [Fact]
    public async Task Unreadable_frames_are_answered_and_end_the_session()
    {
        await using var host = HostRun.Create();
        await host.StartAsync();
        var oversized = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(oversized, LocalProtocol.MaxFrameBytes + 1u);
        Assert.Equal(LocalContractErrorCodes.FrameTooLarge, await RawErrorAsync(host, oversized));
        var json = Encoding.UTF8.GetBytes("{not json");
        var broken = new byte[4 + json.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(broken, (uint)json.Length);
        json.CopyTo(broken, 4);
        Assert.Equal(LocalContractErrorCodes.InvalidJson, await RawErrorAsync(host, broken));
        Assert.Equal(LocalContractErrorCodes.InvalidFrame, await RawErrorAsync(host, new byte[4]));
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

    private static async Task<string> RawErrorAsync(HostRun host, byte[] bytes)
    {
        await using var pipe = await ConnectAsync(host);
        await pipe.WriteAsync(bytes);
        await pipe.FlushAsync();
        var reply = await Codec.ReadAsync<LocalResponseEnvelope>(pipe, CancellationToken.None);
        Assert.Equal((LocalEnvelopeKinds.Error, string.Empty), (reply!.Kind, reply.RequestId));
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
