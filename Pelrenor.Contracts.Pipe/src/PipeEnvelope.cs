/*
 * Defines the message envelope sent over the pipe and its error body. Validate returns every rule
 * violation at once instead of stopping at the first one. Envelopes are built by
 * PipeEnvelopeFactory and turned into UTF-8 JSON and back by PipeJson. The snake_case names in the
 * validation messages match the names on the wire.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace Pelrenor.Contracts.Pipe;

[Obfuscation(Exclude = true, Feature = "renaming")]
public sealed class PipeEnvelope
{
    public string ProtocolVersion { get; set; } = string.Empty;

    public PipeMessageType MessageType { get; set; }

    public string RequestId { get; set; } = string.Empty;

    public string Command { get; set; } = string.Empty;

    public DateTimeOffset Timestamp { get; set; }

    public PipeSource Source { get; set; }

    /// <summary>
    /// Starts as the shared empty JSON object rather than a default JsonElement, whose kind is
    /// Undefined.
    /// </summary>
    public JsonElement Payload { get; set; } = PipeJson.EmptyObject();

    public PipeError? Error { get; set; }

    public bool IsError => MessageType == PipeMessageType.Error;

    /// <summary>
    /// An empty list means the envelope is valid, so callers test Count rather than catching
    /// exceptions.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> errors = new();

        if (string.IsNullOrWhiteSpace(ProtocolVersion))
        {
            errors.Add("protocol_version is required.");
        }
        else if (!string.Equals(ProtocolVersion, PipeProtocol.Version, System.StringComparison.Ordinal))
        {
            // The comparison is ordinal and exact, so a peer on any other version string fails
            // here.
            errors.Add($"protocol_version must be {PipeProtocol.Version}.");
        }

        if (MessageType == PipeMessageType.Unspecified)
        {
            errors.Add("message_type is required.");
        }

        if (Source == PipeSource.Unspecified)
        {
            errors.Add("source is required.");
        }

        if (string.IsNullOrWhiteSpace(RequestId))
        {
            errors.Add("request_id is required.");
        }

        if (string.IsNullOrWhiteSpace(Command))
        {
            errors.Add("command is required.");
        }

        // A timestamp missing from incoming JSON stays at default (DateTimeOffset.MinValue) and is
        // rejected here.
        if (Timestamp == default)
        {
            errors.Add("timestamp is required.");
        }

        // These two checks together tie Error to MessageType: Error messages must carry one, and
        // every other type must leave it null.
        if (MessageType == PipeMessageType.Error && Error is null)
        {
            errors.Add("error payload is required for error messages.");
        }

        if (MessageType != PipeMessageType.Error && Error is not null)
        {
            errors.Add("error must be null for non-error messages.");
        }

        return errors;
    }
}

/// <summary>
/// The error body of an Error envelope. PipeJson omits a null Details, so no details field is
/// written.
/// </summary>
[Obfuscation(Exclude = true, Feature = "renaming")]
public sealed class PipeError
{
    public string Code { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public JsonElement? Details { get; set; }

    public bool Retryable { get; set; }
}
