/*
 * Shared contract values for both pipe peers: the protocol version, message-type and source enums,
 * command names, error codes, and two payload records. Enum members are written as snake_case
 * names by the converter in PipeJson. Each enum's zero member, Unspecified, is what
 * PipeEnvelope.Validate rejects as missing. The payload records pin their wire names with
 * JsonPropertyName, which takes precedence over the naming policy.
 */
using System.Reflection;
using System.Text.Json.Serialization;

namespace Pelrenor.Contracts.Pipe;

public static class PipeProtocol
{
    /// <summary>
    /// Validate compares against this value, so both peers must be built with the same string.
    /// </summary>
    public const string Version = "tw-pipe.v2";
}

[Obfuscation(Exclude = true, Feature = "renaming")]
public enum PipeMessageType
{
    /// <summary>
    /// Zero is the default, so a message_type absent from incoming JSON lands here and fails
    /// validation.
    /// </summary>
    Unspecified = 0,
    Request = 1,
    Response = 2,
    Event = 3,
    Error = 4,
    /// <summary>
    /// PipeEnvelopeFactory has no method that builds this type, so it must be set on the envelope
    /// directly.
    /// </summary>
    Command = 5
}

[Obfuscation(Exclude = true, Feature = "renaming")]
public enum PipeSource
{
    /// <summary>
    /// Like the message type, a missing source stays at zero and is rejected by Validate.
    /// </summary>
    Unspecified = 0,
    Plugin = 1,
    Sidecar = 2
}

/// <summary>
/// These values go into PipeEnvelope.Command. Validate only requires it to be non-blank and does
/// not check it against this list.
/// </summary>
public static class PipeCommandNames
{
    public const string Handshake = "handshake";
    public const string HandshakeResult = "handshake_result";
    public const string Ping = "ping";
    public const string Pong = "pong";
    public const string ExtractRequest = "extract_request";
    public const string ExtractResult = "extract_result";
    public const string ExtractResultAck = "extract_result_ack";
    public const string FocusEntity = "focus_entity";
    public const string SelectionChanged = "selection_changed";
    public const string PreviewRequest = "preview_request";
    public const string TranslateRequest = "translate_request";
    public const string TranslateAck = "translate_ack";
    public const string TranslateProgress = "translate_progress";
    public const string TranslateResult = "translate_result";
    public const string WritebackRequest = "writeback_request";
    public const string WritebackResult = "writeback_result";
    public const string WritebackResultAck = "writeback_result_ack";
    public const string ReportRequest = "report_request";
    public const string ReportResult = "report_result";
    public const string SettingsChanged = "settings_changed";
    public const string CancelRequest = "cancel_request";
    public const string CancelAck = "cancel_ack";
    public const string TranslateError = "translate_error";
}

/// <summary>
/// These are matched as plain strings in PipeError.Code, so changing a value breaks peers that
/// still send the old one.
/// </summary>
public static class PipeErrorCodes
{
    public const string ProtocolMismatch = "TW_PIPE_PROTOCOL_MISMATCH";
    public const string Timeout = "TW_PIPE_TIMEOUT";
    public const string Disconnected = "TW_PIPE_DISCONNECTED";
    public const string BadMessage = "TW_PIPE_BAD_MESSAGE";
    public const string AutoCadBusy = "TW_AUTOCAD_BUSY";
    public const string ExtractFailed = "TW_EXTRACT_FAILED";
    public const string TranslateFailed = "TW_TRANSLATE_FAILED";
    public const string WritebackFailed = "TW_WRITEBACK_FAILED";
    public const string EntityNotFound = "TW_ENTITY_NOT_FOUND";
}

/// <summary>
/// The defaults for Stage and Status mean callers only need to fill in the session, code, messages
/// and retry flag.
/// </summary>
[Obfuscation(Exclude = true, Feature = "renaming")]
public sealed record TranslateErrorPayload
{
    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = string.Empty;

    [JsonPropertyName("stage")]
    public string Stage { get; set; } = "translation";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "error";

    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("technical_message")]
    public string TechnicalMessage { get; set; } = string.Empty;

    [JsonPropertyName("retryable")]
    public bool Retryable { get; set; }
}

/// <summary>
/// Payload naming the session that a cancel request targets. An empty string is its default.
/// </summary>
[Obfuscation(Exclude = true, Feature = "renaming")]
public sealed record CancelRequestPayload
{
    [JsonPropertyName("target_session_id")]
    public string TargetSessionId { get; set; } = string.Empty;
}
