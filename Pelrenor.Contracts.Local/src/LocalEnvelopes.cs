using System.Text.Json;

namespace Pelrenor.Contracts.Local;

/// <summary>
/// Kinds of frame on the local pipe. A client sends "request"; the host answers with at most one
/// "accepted", any number of "progress" after it, and exactly one terminal "result", "error" or
/// "canceled".
/// </summary>
public static class LocalEnvelopeKinds
{
    public const string Request = "request";
    public const string Accepted = "accepted";
    public const string Progress = "progress";
    public const string Result = "result";
    public const string Error = "error";
    public const string Canceled = "canceled";

    public static bool IsTerminal(string? kind) => kind is Result or Error or Canceled;
}

/// <summary>
/// Where a request applies. Workspace and recognition scopes carry the workspace or document id,
/// a global scope carries one of LocalLogicalScopes, and the system scope (hello) has no id.
/// </summary>
public sealed class LocalRequestScopeDto
{
    public string Kind { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;

    public static LocalRequestScopeDto Workspace(string workspaceId) => new() { Kind = LocalScopeKinds.Workspace, Id = workspaceId };

    public static LocalRequestScopeDto Recognition(string documentId) => new() { Kind = LocalScopeKinds.Recognition, Id = documentId };

    public static LocalRequestScopeDto Global(string logicalScope) => new() { Kind = LocalScopeKinds.Global, Id = logicalScope };

    public static LocalRequestScopeDto System() => new() { Kind = LocalScopeKinds.System, Id = string.Empty };
}

/// <summary>
/// One request frame. RequestId is fresh per frame; OperationId names the piece of work and is
/// kept across retries, so the host can recognise a replay. Payload is the command's request DTO
/// as a JSON object.
/// </summary>
public sealed class LocalRequestEnvelope
{
    public string Protocol { get; set; } = LocalProtocol.Name;
    public int ProtocolVersion { get; set; } = LocalProtocol.Version;
    public string Kind { get; set; } = LocalEnvelopeKinds.Request;
    public string RequestId { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    public string ClientInstanceId { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public LocalRequestScopeDto Scope { get; set; } = new();
    public long ExpectedRevision { get; set; }
    public JsonElement Payload { get; set; }
}

/// <summary>
/// One event frame from the host. The ids repeat the request's, so the client can tell the answer
/// belongs to what it sent. Result is set only for "result", Error only for "error" and Progress
/// only for "progress".
/// </summary>
public sealed class LocalResponseEnvelope
{
    public string Protocol { get; set; } = LocalProtocol.Name;
    public int ProtocolVersion { get; set; } = LocalProtocol.Version;
    public string Kind { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public JsonElement? Result { get; set; }
    public LocalErrorDto? Error { get; set; }
    public LocalProgressDto? Progress { get; set; }
}

/// <summary>
/// CurrentRevision is set on revision conflicts so the caller can refresh before retrying.
/// </summary>
public sealed class LocalErrorDto
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool Retryable { get; set; }
    public long? CurrentRevision { get; set; }
}

/// <summary>
/// Percent is null when the stage has no measurable share, otherwise 0 to 100.
/// </summary>
public sealed class LocalProgressDto
{
    public string Stage { get; set; } = string.Empty;
    public int? Percent { get; set; }
}

/// <summary>
/// Builds request and event frames. Every event copies request id, operation id and command from
/// the request it answers.
/// </summary>
public static class LocalEnvelopeFactory
{
    public static LocalRequestEnvelope ScopedRequest<T>(
        string command,
        string requestId,
        string operationId,
        string clientInstanceId,
        LocalRequestScopeDto scope,
        long expectedRevision,
        T payload) => new()
    {
        Command = command,
        RequestId = requestId,
        OperationId = operationId,
        ClientInstanceId = clientInstanceId,
        Scope = scope ?? throw new ArgumentNullException(nameof(scope)),
        ExpectedRevision = expectedRevision,
        Payload = JsonSerializer.SerializeToElement(payload, LocalJson.Options)
    };

    public static LocalResponseEnvelope Accepted(LocalRequestEnvelope request) => Event(request, LocalEnvelopeKinds.Accepted);

    public static LocalResponseEnvelope Progress(LocalRequestEnvelope request, string stage, int? percent = null)
    {
        var response = Event(request, LocalEnvelopeKinds.Progress);
        response.Progress = new LocalProgressDto { Stage = stage, Percent = percent };
        return response;
    }

    public static LocalResponseEnvelope Result<T>(LocalRequestEnvelope request, T value)
    {
        var response = Event(request, LocalEnvelopeKinds.Result);
        response.Result = JsonSerializer.SerializeToElement(value, LocalJson.Options);
        return response;
    }

    public static LocalResponseEnvelope Error(LocalRequestEnvelope request, string code, string message, bool retryable = false, long? currentRevision = null)
    {
        var response = Event(request, LocalEnvelopeKinds.Error);
        response.Error = new LocalErrorDto { Code = code, Message = message, Retryable = retryable, CurrentRevision = currentRevision };
        return response;
    }

    public static LocalResponseEnvelope Canceled(LocalRequestEnvelope request) => Event(request, LocalEnvelopeKinds.Canceled);

    private static LocalResponseEnvelope Event(LocalRequestEnvelope request, string kind)
    {
        ArgumentNullException.ThrowIfNull(request);
        return new LocalResponseEnvelope
        {
            Kind = kind,
            RequestId = request.RequestId,
            OperationId = request.OperationId,
            Command = request.Command
        };
    }
}
