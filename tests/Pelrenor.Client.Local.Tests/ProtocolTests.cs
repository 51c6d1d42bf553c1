using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Pelrenor.Contracts.Local;
using Xunit;

namespace Pelrenor.Client.Local.Tests;

public sealed class ProtocolTests
{
    private static readonly LengthPrefixedJsonFrameCodec Codec = new(64);

    [Theory]
    [InlineData(65u, "", LocalContractErrorCodes.FrameTooLarge)]
    [InlineData(0u, "", LocalContractErrorCodes.InvalidFrame)]
    [InlineData(10u, "{\"a\"", LocalContractErrorCodes.InvalidFrame)]
    [InlineData(4u, "{\"a\"", LocalContractErrorCodes.InvalidJson)]
    [InlineData(4u, "null", LocalContractErrorCodes.InvalidJson)]
    public async Task ReadRejectsBadFrames(uint length, string body, string code)
    {
        var bytes = new byte[4 + Encoding.UTF8.GetByteCount(body)];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, length);
        Encoding.UTF8.GetBytes(body, bytes.AsSpan(4));
        var error = await Assert.ThrowsAsync<LocalProtocolException>(() => Codec.ReadAsync<LocalResponseEnvelope>(new MemoryStream(bytes), default));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task FramesRoundTripEndCleanlyAndOversizedWritesSendNothing()
    {
        var stream = new MemoryStream();
        await Codec.WriteAsync(stream, new CancelOperationRequestDto { Reason = "x" }, default);
        var tooLarge = await Assert.ThrowsAsync<LocalProtocolException>(() => Codec.WriteAsync(stream, new CancelOperationRequestDto { Reason = new string('x', 64) }, default));
        Assert.Equal(LocalContractErrorCodes.FrameTooLarge, tooLarge.Code);
        stream.Position = 0;
        Assert.Equal("x", (await Codec.ReadAsync<CancelOperationRequestDto>(stream, default))!.Reason);
        Assert.Null(await Codec.ReadAsync<CancelOperationRequestDto>(stream, default));
    }

    [Theory]
    [InlineData("protocol", LocalContractErrorCodes.VersionUnsupported)]
    [InlineData("kind", LocalContractErrorCodes.KindInvalid)]
    [InlineData("operation", LocalContractErrorCodes.IdentityMissing)]
    [InlineData("command", LocalContractErrorCodes.CommandUnknown)]
    [InlineData("hello_scope", LocalContractErrorCodes.IdentityMismatch)]
    [InlineData("catalog_scope", LocalContractErrorCodes.IdentityMismatch)]
    [InlineData("data_scope", LocalContractErrorCodes.IdentityMismatch)]
    [InlineData("revision", LocalContractErrorCodes.RequestInvalid)]
    [InlineData("payload", LocalContractErrorCodes.RequestInvalid)]
    public void ValidatorRejectsMalformedRequests(string fault, string code)
    {
        var request = LocalEnvelopeFactory.ScopedRequest("get_settings", "request_1", "cad-attach-1", "client_1", LocalRequestScopeDto.Global("settings"), 0, new EmptyLocalRequestDto());
        Assert.True(LocalProtocolValidator.TryValidateRequest(request, out _, out _));
        switch (fault)
        {
            case "protocol": request.ProtocolVersion = 2; break;
            case "kind": request.Kind = "result"; break;
            case "operation": request.OperationId = " "; break;
            case "command": request.Command = "drop_everything"; break;
            case "hello_scope": request.Command = "hello"; request.Scope = LocalRequestScopeDto.Workspace("w"); break;
            case "catalog_scope": request.Command = "list_recognition_documents"; request.Scope = LocalRequestScopeDto.Recognition("doc"); break;
            case "data_scope": request.Scope = LocalRequestScopeDto.Global("credentials"); break;
            case "revision": request.ExpectedRevision = -1; break;
            case "payload": request.Payload = JsonSerializer.SerializeToElement(new[] { 1 }); break;
        }
        Assert.False(LocalProtocolValidator.TryValidateRequest(request, out var actual, out _));
        Assert.Equal(code, actual);
    }

    [Theory]
    [InlineData("1.0.0+8c1f0a", "1.9", true)]
    [InlineData("2.0.0", "1.0.0", false)]
    [InlineData("v1", "1.0", false)]
    public void BuildsAreCompatibleOnTheSameMajor(string client, string host, bool compatible) =>
        Assert.Equal(compatible, LocalBuildCompatibility.AreCompatible(client, host));
}
