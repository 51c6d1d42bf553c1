/*
 * Builds envelopes that carry the current protocol version and the message type matching each
 * method, so those checks in PipeEnvelope.Validate pass. A blank request id or command still fails
 * validation. Each payload object is serialized at once into a JsonElement through
 * PipeJson.ToElement, so later changes to that object do not reach the envelope. The timestamp
 * falls back to UtcNow when none is given.
 */
using System;
using System.Text.Json;

namespace Pelrenor.Contracts.Pipe;

public static class PipeEnvelopeFactory
{
    /// <summary>
    /// Here command comes before requestId, while the other factory methods take requestId first.
    /// Callers passing positional strings must keep the order straight.
    /// </summary>
    public static PipeEnvelope CreateRequest(
        string command,
        PipeSource source,
        object? payload,
        string requestId,
        DateTimeOffset? timestamp = null)
        => new()
        {
            ProtocolVersion = PipeProtocol.Version,
            MessageType = PipeMessageType.Request,
            RequestId = requestId,
            Command = command,
            Timestamp = timestamp ?? DateTimeOffset.UtcNow,
            Source = source,
            Payload = PipeJson.ToElement(payload),
            Error = null
        };

    public static PipeEnvelope CreateResponse(
        string requestId,
        string command,
        PipeSource source,
        object? payload,
        DateTimeOffset? timestamp = null)
        => new()
        {
            ProtocolVersion = PipeProtocol.Version,
            MessageType = PipeMessageType.Response,
            RequestId = requestId,
            Command = command,
            Timestamp = timestamp ?? DateTimeOffset.UtcNow,
            Source = source,
            Payload = PipeJson.ToElement(payload),
            Error = null
        };

    public static PipeEnvelope CreateEvent(
        string requestId,
        string command,
        PipeSource source,
        object? payload,
        DateTimeOffset? timestamp = null)
        => new()
        {
            ProtocolVersion = PipeProtocol.Version,
            MessageType = PipeMessageType.Event,
            RequestId = requestId,
            Command = command,
            Timestamp = timestamp ?? DateTimeOffset.UtcNow,
            Source = source,
            Payload = PipeJson.ToElement(payload),
            Error = null
        };

    /// <summary>
    /// The payload is always the empty object, and the failure details travel only in Error. This
    /// satisfies Validate's rule that Error messages carry an error.
    /// </summary>
    public static PipeEnvelope CreateErrorEnvelope(
        string requestId,
        string command,
        PipeSource source,
        PipeError error,
        DateTimeOffset? timestamp = null)
        => new()
        {
            ProtocolVersion = PipeProtocol.Version,
            MessageType = PipeMessageType.Error,
            RequestId = requestId,
            Command = command,
            Timestamp = timestamp ?? DateTimeOffset.UtcNow,
            Source = source,
            Payload = PipeJson.EmptyObject(),
            Error = error
        };

    /// <summary>
    /// A null details argument stays null rather than going through ToElement, which would return
    /// {}. Since null properties are not written, the details field is then left out of the JSON.
    /// </summary>
    public static PipeError CreatePipeError(string code, string message, bool retryable, object? details = null)
        => new()
        {
            Code = code,
            Message = message,
            Retryable = retryable,
            Details = details is null ? null : PipeJson.ToElement(details)
        };
}
