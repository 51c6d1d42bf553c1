using System.Buffers.Binary;
using System.Reflection;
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

    [Fact]
    public void FactoryBuildsValidRequestsAndEventsThatEchoThem()
    {
        var request = LocalEnvelopeFactory.ScopedRequest("read_recognition_capture_artifact", "request_1", "operation_1", "client_1",
            LocalRequestScopeDto.Recognition("doc"), 0, new ReadRecognitionCaptureArtifactRequestDto { ArtifactId = "a" });
        Assert.True(LocalProtocolValidator.TryValidateRequest(request, out _, out _));
        var wire = JsonSerializer.Serialize(request, LocalJson.Options);
        Assert.Contains("\"expected_revision\":0", wire);
        Assert.Contains("\"byte_count\":65536", wire);

        var result = LocalEnvelopeFactory.Result(request, new CancelOperationResultDto { CancellationRequested = true });
        var error = LocalEnvelopeFactory.Error(request, "recognition.revision_conflict", "stale", false, 7);
        foreach (var response in new[] { LocalEnvelopeFactory.Accepted(request), LocalEnvelopeFactory.Progress(request, "translate", 50), result, error, LocalEnvelopeFactory.Canceled(request) })
            Assert.Equal(("request_1", "operation_1", "read_recognition_capture_artifact"), (response.RequestId, response.OperationId, response.Command));
        Assert.True(result.Result!.Value.GetProperty("cancellation_requested").GetBoolean());
        Assert.Equal(7, error.Error!.CurrentRevision);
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

    [Fact]
    public void CommandGroupsCoverEveryCommandOnce()
    {
        var commands = typeof(LocalCommands).GetFields(BindingFlags.Public | BindingFlags.Static).Select(x => (string)x.GetRawConstantValue()!).ToArray();
        Assert.Equal(58, commands.Length);
        Assert.All(commands, command => Assert.True(LocalProtocolValidator.IsKnownCommand(command), command));
        Assert.Equal(31, commands.Count(LocalProtocolValidator.IsRecognitionCommand));
        Func<string, bool>[] groups =
        [
            LocalProtocolValidator.IsRecognitionTextCorrectionCommand, LocalProtocolValidator.IsRecognizedSourceGenerationCommand,
            LocalProtocolValidator.IsRecognizedSourcePreviewCommand, LocalProtocolValidator.IsRecognizedSourcePlanCommand,
            LocalProtocolValidator.IsRecognitionRunCommand, LocalProtocolValidator.IsRecognitionCaptureCommand
        ];
        Assert.All(commands, command => Assert.True(groups.Count(group => group(command)) <= 1, command));
        Assert.Equal([3, 5, 3, 3, 4, 6], groups.Select(group => commands.Count(group)));
        Assert.False(LocalProtocolValidator.IsRecognitionCaptureCommand("list_recognition_capture_artifacts"));
        Assert.False(LocalProtocolValidator.IsRecognitionCommand("cancel_operation"));
    }

    [Theory]
    [InlineData("1.0.0+8c1f0a", "1.9", true)]
    [InlineData("2.0.0", "1.0.0", false)]
    [InlineData("v1", "1.0", false)]
    public void BuildsAreCompatibleOnTheSameMajor(string client, string host, bool compatible) =>
        Assert.Equal(compatible, LocalBuildCompatibility.AreCompatible(client, host));
}
