/*
 * Declares an asynchronous contract that takes a translation session, a knowledge base and
 * options, and yields a session. It also fixes a set of string tags for why a worker process was
 * retired; the tags have no behavior of their own.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;

namespace Pelrenor.Core.Translation;

public interface ITranslationWorkflowAgentClient
{
    /// <summary>
    /// Progress and cancellation are optional. A caller that omits them passes a null progress sink
    /// and the default token, which cannot be canceled, so implementations must accept a null
    /// progress.
    /// </summary>
    Task<TranslationSession> TranslateAsync(
        TranslationSession session,
        TranslationKnowledgeBase knowledgeBase,
        TranslationOptions options,
        IProgress<TranslationProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Each constant is a machine-readable tag for why a worker process was taken out of service, so
/// the values must stay stable.
/// </summary>
internal static class AgentWorkflowWorkerRetirementReason
{
    /// <summary>
    /// Each value is a lowercase snake_case literal, so ordinary string equality against these tags
    /// is exact and case-sensitive.
    /// </summary>
    internal const string StdinWriteFailure = "stdin_write_failure";
    internal const string StdoutClosed = "stdout_closed";
    internal const string StdoutReadFailure = "stdout_read_failure";
    internal const string StderrReadFailure = "stderr_read_failure";
    internal const string UnsolicitedOutput = "unsolicited_output";
    internal const string ProtocolDamage = "protocol_damage";
    internal const string ProcessExit = "process_exit";
    internal const string HostCancellation = "host_cancellation";
    internal const string WorkerCanceledRequest = "worker_canceled_request";
    internal const string ExplicitCancel = "explicit_cancel";
    internal const string ClientDisposed = "client_disposed";
}
