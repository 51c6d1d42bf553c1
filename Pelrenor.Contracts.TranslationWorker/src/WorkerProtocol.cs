/*
 * Shared constants for the worker protocol: its name and version, size limits, provider ids,
 * message kinds, QA severities, outcomes and translation intents. Also defines the exception type
 * the framing and JSON helpers throw for protocol errors.
 */
namespace Pelrenor.Contracts.TranslationWorker;

public static class WorkerProtocol
{
    public const string Name = "pelrenor-translation-worker.v1";
    public const int Version = 3;
    public const int MaxRequestUnits = 5000;
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes per line, not counting the \n. WorkerNdjsonReader and
    /// WorkerNdjsonWriter both check against it.
    /// </summary>
    public const int MaxLineBytes = 8 * 1024 * 1024;
}

public static class WorkerProviderIds
{
    public const string DeepSeek = "deepseek";
    public const string ComposiaCodex = "composia_codex";
    public const string Fixture = "fixture";
    public const string Baidu = "baidu";
}

public static class WorkerMessageKinds
{
    /// <summary>
    /// Values for the kind field, which is where WorkerMessageIdentity.Kind is serialized.
    /// </summary>
    public const string Initialize = "initialize";
    public const string Initialized = "initialized";
    public const string InitializationFailed = "initialization_failed";
    public const string Translate = "translate";
    public const string Started = "started";
    public const string Progress = "progress";
    public const string Result = "result";
    public const string Failed = "failed";
    public const string Canceled = "canceled";
    public const string Cancel = "cancel";
}

public static class WorkerQaSeverities
{
    public const string Info = "info";
    public const string Warning = "warning";
    public const string Blocker = "blocker";
}

public static class WorkerOutcomes
{
    public const string Passed = "passed";
    public const string NeedsReview = "needs_review";
    public const string ProviderFailed = "provider_failed";
}

public static class WorkerTranslationIntents
{
    public const string Translate = "translate";
    public const string ShortenForLayout = "shorten_for_layout";
}

/// <summary>
/// When WorkerJson throws this for bad JSON, the original JsonException is kept as InnerException.
/// </summary>
public sealed class WorkerProtocolException : Exception
{
    public WorkerProtocolException(string message)
        : base(message)
    {
    }

    public WorkerProtocolException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
