/*
 * Routes request envelopes from a drawing-host client to handlers that import extracted sessions,
 * start or cancel background translations, build QA reports and apply writeback results. Route
 * checks the protocol version and message type, then dispatches on the command name and returns
 * one synchronous response envelope. Sessions, per-session target languages and an outbound queue
 * are shared state guarded by one lock. Background translation tasks and writeback requests report
 * through that queue: each message is enqueued, the OutboundMessageEnqueued event is raised, and a
 * consumer calls DrainOutboundMessages. A translation saves its result only if the stored session
 * is still the one it started from.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Serilog;

using Pelrenor.Contracts.Pipe;
using Pelrenor.Core.Documents;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Qa;
using Pelrenor.Core.Reports;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Translation;
using Pelrenor.Core.Writeback;

namespace Pelrenor.Sidecar.Runtime;

public sealed class PelrenorPipeRouter
{
    /// <summary>
    /// One logger tagged with this type, shared by every instance.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<PelrenorPipeRouter>();

    /// <summary>
    /// Supplies the sidecar session id, the capability list returned by the handshake, and the
    /// optional directory that reports are written to.
    /// </summary>
    private readonly SidecarSessionState _state;
    private readonly TranslationKnowledgeBase _knowledgeBase;
    private readonly TranslatorConfig _translatorConfig;
    /// <summary>
    /// Guards _sessions, _targetLanguages and _outbound, and makes replacing and removing
    /// translation task entries happen as single steps.
    /// </summary>
    private readonly object _sessionLock = new();
    /// <summary>
    /// Holds the latest stored session record per session id; handlers replace whole records
    /// instead of changing them in place.
    /// </summary>
    private readonly Dictionary<string, TranslationSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Target language saved after each successful translation, used by TryGetTargetLanguage when
    /// the session record has none.
    /// </summary>
    private readonly Dictionary<string, string> _targetLanguages = new(StringComparer.Ordinal);
    /// <summary>
    /// Events and sidecar-initiated requests wait here in order until DrainOutboundMessages takes
    /// them.
    /// </summary>
    private readonly Queue<PipeEnvelope> _outbound = new();
    /// <summary>
    /// Holds at most one cancellation source per session id, the one belonging to the most recently
    /// started translation of that session.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _translationTasks = new(StringComparer.Ordinal);
    /// <summary>
    /// Writeback mode and layer consolidation flag from the last EnqueueWriteback call for each
    /// session.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Mode, bool ConsolidateTargetLayer)> _writebackConfigs = new();
    /// <summary>
    /// Volatile, so a write from a disconnect on one thread is seen by Route on another thread.
    /// </summary>
    private volatile bool _isClientConnected;

    /// <summary>
    /// A null argument is replaced by the matching default, so a router can be built with no
    /// arguments.
    /// </summary>
    public PelrenorPipeRouter(
        SidecarSessionState? state = null,
        TranslationKnowledgeBase? knowledgeBase = null,
        TranslatorConfig? translatorConfig = null)
    {
        _state = state ?? SidecarSessionState.CreateDefault();
        _knowledgeBase = knowledgeBase ?? TranslationKnowledgeBase.Empty;
        _translatorConfig = translatorConfig ?? TranslatorConfig.Default;
    }

    /// <summary>
    /// Always returns an envelope: protocol, message type and unknown-command failures become error
    /// envelopes instead of exceptions. Long-running work is started here but reported later
    /// through the outbound queue.
    /// </summary>
    public PipeEnvelope Route(PipeEnvelope request)
    {
        Log.Debug("Route: command={Command}, requestId={RequestId}", request.Command, request.RequestId);

        // The first request after construction or after CancelAllSessions raises
        // ConnectionChanged(true), even if that request then fails validation.
        if (!_isClientConnected)
        {
            _isClientConnected = true;
            ConnectionChanged?.Invoke(true);
        }

        // The comparison is ordinal, so any other version string, including a different letter
        // case, is rejected as not retryable.
        if (!string.Equals(request.ProtocolVersion, "tw-pipe.v2", StringComparison.Ordinal))
        {
            Log.Warning("Protocol version mismatch: client={ClientVersion}, server={ServerVersion}",
                request.ProtocolVersion, "tw-pipe.v2");
            return CreateError(
                request,
                "TW_PIPE_PROTOCOL_MISMATCH",
                $"Unsupported protocol version: {request.ProtocolVersion}",
                false);
        }

        // Only Request and Command messages are handled; responses or events sent to the sidecar
        // are rejected.
        if (request.MessageType != PipeMessageType.Request && request.MessageType != PipeMessageType.Command)
        {
            Log.Warning("Unsupported message type: {MessageType}", request.MessageType);
            return CreateError(
                request,
                "TW_PIPE_BAD_MESSAGE",
                $"Unsupported message type: {request.MessageType}",
                false);
        }

        // Command names are matched exactly and are case-sensitive; anything else falls through to
        // HandleUnknownCommand.
        return request.Command switch
        {
            "handshake" => CreateHandshakeResult(request),
            "ping" => CreatePong(request),
            "extract_result" => CreateExtractResultAck(request),
            "translate_request" => CreateTranslateAckAndStartTask(request),
            "cancel_request" => CreateCancelAckAndCancelTask(request),
            "report_request" => CreateReportResult(request),
            "writeback_result" => CreateWritebackResultAck(request),
            _ => HandleUnknownCommand(request)
        };
    }

    /// <summary>
    /// Reuses the TW_PIPE_BAD_MESSAGE code, so clients cannot tell an unknown command apart from a
    /// malformed payload by code alone.
    /// </summary>
    private static PipeEnvelope HandleUnknownCommand(PipeEnvelope request)
    {
        Log.Warning("Unsupported command: {Command}", request.Command);
        return CreateError(
            request,
            "TW_PIPE_BAD_MESSAGE",
            $"Unsupported command: {request.Command}",
            false);
    }

    /// <summary>
    /// Raised after the message is queued and the lock is released, so a handler may call
    /// DrainOutboundMessages right away.
    /// </summary>
    public event EventHandler<PipeEnvelope>? OutboundMessageEnqueued;

    /// <summary>
    /// Raised after an extract_result import has been stored, so GetSession already returns the new
    /// session inside the handler.
    /// </summary>
    public event Action<string, TranslationSession>? SessionImported;

    /// <summary>
    /// Receives true on the first routed request and false from CancelAllSessions when a client was
    /// marked connected.
    /// </summary>
    public event Action<bool>? ConnectionChanged;

    /// <summary>
    /// Arguments are the session id and the numbers of distinct units reported written and failed.
    /// </summary>
    public event Action<string, int, int>? WritebackCompleted;

    /// <summary>
    /// Returns the current stored record, or null when no session has that id.
    /// </summary>
    public TranslationSession? GetSession(string sessionId)
    {
        return TryGetSession(sessionId);
    }

    /// <summary>
    /// Overwrites the stored record without a revision check, so an in-flight translation that
    /// started from the older record will fail to save its result.
    /// </summary>
    public void UpdateSession(TranslationSession session)
    {
        SaveSession(session);
    }

    /// <summary>
    /// Builds a strict writeback plan for the chosen units, queues it as a writeback_request, and
    /// returns the plan's operation and blocked-unit counts.
    /// </summary>
    public (int OperationCount, int BlockedCount) EnqueueWriteback(
        string sessionId,
        IReadOnlyCollection<string> scopedUnitIds,
        string targetLanguage,
        string writebackMode = "clone_to_layer",
        bool consolidateTargetLayer = false,
        string translationColorMode = "preserve_source",
        WritebackLayerSettings? layerSettings = null,
        WritebackStyleSettings? styleSettings = null)
    {
        // The session is looked up before the null check on scopedUnitIds, so a missing session is
        // reported first.
        var session = TryGetSession(sessionId) ?? throw new InvalidOperationException("Session not found: " + sessionId);

        if (scopedUnitIds is null)
        {
            throw new ArgumentNullException(nameof(scopedUnitIds));
        }

        // Duplicate ids in the scope collapse here. An empty scope yields a plan with no units.
        var scopedIdSet = new HashSet<string>(scopedUnitIds, StringComparer.Ordinal);
        var knownIdSet = new HashSet<string>(
            session.Units.Select(static unit => unit.UnitId),
            StringComparer.Ordinal);
        // Ids not present in the session are only logged and then ignored, not treated as an
        // error.
        var unknownUnitIds = scopedIdSet.Where(unitId => !knownIdSet.Contains(unitId)).ToArray();
        if (unknownUnitIds.Length > 0)
        {
            Log.Warning(
                "Writeback scope for session {SessionId} ignored {UnknownCount} unknown unit IDs: {UnknownUnitIds}",
                sessionId,
                unknownUnitIds.Length,
                string.Join(",", unknownUnitIds));
        }

        // Filtering the session's own units keeps their session order, whatever order the scope
        // ids came in.
        var scopedSession = session with
        {
            Units = session.Units.Where(unit => scopedIdSet.Contains(unit.UnitId)).ToArray()
        };

        // The normalized mode is used for the plan, the stored config and the queued request, so
        // all three agree.
        var normalizedWritebackMode = WritebackModes.NormalizeOrDefault(writebackMode);
        var plan = new WritebackPlanBuilder().Build(
            scopedSession, targetLanguage,
            normalizedWritebackMode,
            consolidateTargetLayer,
            WritebackValidationProfile.Strict,
            translationColorMode, layerSettings, styleSettings);
        // Stored before the request is queued.
        _writebackConfigs[sessionId] = (normalizedWritebackMode, consolidateTargetLayer);
        // Returns only after the request is queued and OutboundMessageEnqueued has been raised.
        EnqueueWritebackRequest(plan, normalizedWritebackMode, layerSettings, styleSettings);
        return (plan.Operations.Count, plan.BlockedUnits.Count);
    }

    /// <summary>
    /// Takes a snapshot and empties the queue in one locked step, so no message is returned twice
    /// or lost between the copy and the clear. Messages come back in the order they were queued.
    /// </summary>
    public IReadOnlyList<PipeEnvelope> DrainOutboundMessages()
    {
        lock (_sessionLock)
        {
            var messages = _outbound.ToArray();
            _outbound.Clear();
            return messages;
        }
    }

    /// <summary>
    /// Every outbound message passes through here, so queue order is the order in which callers
    /// reached this lock.
    /// </summary>
    private void EnqueueOutbound(PipeEnvelope message)
    {
        lock (_sessionLock)
        {
            _outbound.Enqueue(message);
        }
        // Raised outside the lock so handler code never runs while other threads wait on session
        // state.
        OutboundMessageEnqueued?.Invoke(this, message);
    }

    /// <summary>
    /// Reads the optional plugin.host and plugin.version fields only for logging, and answers with
    /// the sidecar's identity, session id and capabilities.
    /// </summary>
    private PipeEnvelope CreateHandshakeResult(PipeEnvelope request)
    {
        var host = "AutoCAD";
        var version = "unknown";
        // Defaults stay in place when the payload is not an object, when plugin is missing or not
        // an object, or when a field is JSON null.
        if (request.Payload.ValueKind == JsonValueKind.Object)
        {
            if (request.Payload.TryGetProperty("plugin", out var plugin) &&
                plugin.ValueKind == JsonValueKind.Object)
            {
                if (plugin.TryGetProperty("host", out var hostProp))
                {
                    host = hostProp.GetString() ?? "AutoCAD";
                }

                if (plugin.TryGetProperty("version", out var versionProp))
                {
                    version = versionProp.GetString() ?? "unknown";
                }
            }
        }

        Log.Information("Client connected: host={Host}, pluginVersion={Version}", host, version);

        // accepted is always true; the handshake content is never used to refuse a client.
        var payload = new
        {
            plugin = new
            {
                name = "Pelrenor Sidecar",
                version = "0.1.0"
            },
            accepted = true,
            sidecar_session_id = _state.SessionId,
            capabilities = _state.Capabilities
        };

        return PipeEnvelopeFactory.CreateResponse(request.RequestId, "handshake_result", PipeSource.Sidecar, payload);
    }

    /// <summary>
    /// Echoes the request's session_id when there is one, so the client can check which session the
    /// pong belongs to.
    /// </summary>
    private PipeEnvelope CreatePong(PipeEnvelope request)
    {
        // Falls back to the sidecar session id when the payload has no string session_id.
        var pongSessionId = TryReadSessionId(request.Payload) ?? _state.SessionId;
        var payload = new
        {
            session_id = pongSessionId,
            status = "ok"
        };

        return PipeEnvelopeFactory.CreateResponse(request.RequestId, "pong", PipeSource.Sidecar, payload);
    }

    /// <summary>
    /// Imports an extract result as a new session, stores it and acknowledges it with the unit
    /// count.
    /// </summary>
    private PipeEnvelope CreateExtractResultAck(PipeEnvelope request)
    {
        try
        {
            // A session with the same id replaces the stored one, which makes any translation
            // still running from the old record fail when it tries to save.
            var session = ExtractResultImporter.Import(request);
            SaveSession(session);
            var payload = new
            {
                session_id = session.SessionId,
                accepted = true,
                unit_count = session.Units.Count
            };

            // Raised before the response is returned, so handlers run on the routing thread.
            SessionImported?.Invoke(session.SessionId, session);

            return PipeEnvelopeFactory.CreateResponse(
                request.RequestId,
                "extract_result_ack",
                PipeSource.Sidecar,
                payload);
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidDataException or JsonException)
        {
            // Only argument, invalid-data and JSON errors become a bad-message response; any other
            // exception leaves Route uncaught.
            Log.Error(ex, "Extract result import failed: requestId={RequestId}",
                request.RequestId);
            return CreateError(request, "TW_PIPE_BAD_MESSAGE", ex.Message, false);
        }
    }

    /// <summary>
    /// Fields of a translate_request payload; missing fields stay empty strings and are replaced by
    /// defaults in the handler.
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true)]
    private sealed class TranslateRequestPayload
    {
        public string SessionId { get; set; } = string.Empty;

        public string SourceLanguage { get; set; } = string.Empty;

        public string TargetLanguage { get; set; } = string.Empty;

        public string Translator { get; set; } = string.Empty;

        public string Model { get; set; } = string.Empty;
    }

    /// <summary>
    /// Checks the request, creates the translator, starts the translation on the thread pool and
    /// returns translate_ack at once. Progress, result and errors then arrive as events carrying
    /// the same request id.
    /// </summary>
    private PipeEnvelope CreateTranslateAckAndStartTask(PipeEnvelope request)
    {
        var payload = DeserializePayload<TranslateRequestPayload>(request);
        if (payload is null || string.IsNullOrWhiteSpace(payload.SessionId))
        {
            return CreateError(request, "TW_PIPE_BAD_MESSAGE", "translate_request requires session_id.", false);
        }

        var session = TryGetSession(payload.SessionId);
        if (session is null)
        {
            return CreateError(
                request,
                "TW_PIPE_BAD_MESSAGE",
                $"Session not found: {payload.SessionId}",
                false);
        }

        // Reduces a code to its primary subtag, for example " zh-CN " becomes "zh"; an empty value
        // becomes "zh".
        var sourceLanguage = NormalizeLanguage(payload.SourceLanguage, "zh");
        var targetLanguage = string.IsNullOrWhiteSpace(payload.TargetLanguage)
            ? "en"
            : payload.TargetLanguage.Trim();
        // The trimmed, un-normalized targetLanguage is kept for the compatibility check below,
        // while the normalized form, for example "en" from "en-US", is what the translation and
        // the saved session use.
        var normalizedTargetLanguage = NormalizeLanguage(targetLanguage, "en");

        // 已有翻译且能确定 Session 目标语言时，
        // 使用该语言校验新翻译请求是否兼容。
        var hasExistingTranslation = session.Units.Any(
            static unit => !string.IsNullOrWhiteSpace(unit.TargetText));
        // Rejects reuse when existing target texts cannot be tied to a known language.
        if (hasExistingTranslation && string.IsNullOrWhiteSpace(session.TargetLanguage))
        {
            return CreateError(
                request,
                "TW_PIPE_BAD_MESSAGE",
                "translate_request cannot reuse existing translations whose session target language is unknown. " +
                "Clear or re-extract the session first.",
                false);
        }

        // Only sessions that already hold translations are checked; a session with none accepts
        // any target language.
        if (hasExistingTranslation &&
            !LanguageMatcher.IsMatch(targetLanguage, session.TargetLanguage))
        {
            return CreateError(
                request,
                "TW_PIPE_BAD_MESSAGE",
                $"translate_request target language '{targetLanguage}' does not match " +
                $"session language '{session.TargetLanguage}'. Clear or re-extract the session first.",
                false);
        }

        // The false argument is passed through unchanged to TranslationOptions.
        var options = new TranslationOptions(sourceLanguage, normalizedTargetLanguage, false);
        var knowledgeBase = _knowledgeBase;
        var defaultTranslatorConfig = _translatorConfig ?? TranslatorConfig.Default;
        var translator = string.IsNullOrWhiteSpace(payload.Translator)
            ? defaultTranslatorConfig.Translator
            : payload.Translator;
        // A translator named in the request overrides only the translator choice; other settings
        // come from the configured default.
        var translatorConfig = defaultTranslatorConfig.WithTranslator(translator);
        ITranslator fallbackTranslator;
        try
        {
            // A failure to build the translator is returned in the synchronous response, and no
            // background task is started.
            fallbackTranslator = TranslatorFactory.CreateFallback(translatorConfig);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to create configured translator {Translator}", translatorConfig.Translator);
            return CreateError(request, "TW_TRANSLATE_FAILED", ex.Message, false);
        }

        // Reports "mock" when the factory returned the mock translator, so the summary backend and
        // failure classification show what actually ran.
        var translatorSource = fallbackTranslator is MockTranslator ? "mock" : translatorConfig.Translator;
        Log.Information("Translator created: source={Source}, type={Type}",
            translatorSource, fallbackTranslator.GetType().Name);

        CancellationTokenSource cts;
        // Replacing the old source and starting the new task form one locked step, so two requests
        // for one session cannot both register.
        lock (_sessionLock)
        {
            // The older task is cancelled but not removed; its finally block sees that the entry
            // now holds a different source and leaves the new one alone.
            if (_translationTasks.TryGetValue(session.SessionId, out var existingCts))
            {
                existingCts.Cancel();
            }

            // The source is created here and disposed only by the task's finally block.
            cts = new CancellationTokenSource();
            _translationTasks[session.SessionId] = cts;
            // The started task is not awaited; DoTranslateAsync catches its own exceptions and
            // reports them as translate_error events.
            _ = Task.Run(async () =>
            {
                await DoTranslateAsync(request.RequestId, session, options, knowledgeBase, fallbackTranslator, translatorSource, cts);
            });
        }

        // The ack only says the task started, not that translation will succeed.
        var ackPayload = new
        {
            status = "accepted",
            message = "Translation task started in background."
        };

        return PipeEnvelopeFactory.CreateResponse(
            request.RequestId,
            "translate_ack",
            PipeSource.Sidecar,
            ackPayload);
    }

    /// <summary>
    /// Translates the pending units, merges them back into the full session, runs QA and saves the
    /// result if the session was not replaced in the meantime. It then queues exactly one final
    /// event: translate_result, or translate_error with stage translation or post_processing.
    /// </summary>
    private async Task DoTranslateAsync(
        string originalRequestId,
        TranslationSession session,
        TranslationOptions options,
        TranslationKnowledgeBase knowledgeBase,
        ITranslator fallbackTranslator,
        string translatorSource,
        CancellationTokenSource taskCancellation)
    {
        var sessionId = session.SessionId;
        var token = taskCancellation.Token;
        // Logs at most the first 12 characters of the id; a 5-character id is logged whole.
        Log.Information("Translation task started: sessionId={SessionId}", sessionId[..Math.Min(12, sessionId.Length)]);
        try
        {
            // These callbacks run inline, so every progress event is enqueued before the task
            // enqueues its result.
            var progress = new InlineProgress<TranslationProgress>(p =>
            {
                // Each progress report becomes a translate_progress event tied to the original
                // request id.
                var progressPayload = new
                {
                    session_id = session.SessionId,
                    total_units = p.TotalUnits,
                    translated_units = p.TranslatedUnits,
                    status = p.Status
                };

                var progressEnvelope = PipeEnvelopeFactory.CreateEvent(originalRequestId, "translate_progress", PipeSource.Sidecar, progressPayload);
                EnqueueOutbound(progressEnvelope);
            });

            // 仅翻译真正待翻译的条目。
            // 合成占位译文（Mock 产物）在此重置为未翻译。
            var unitsToTranslate = session.Units
                .Where(TranslationResultSafety.NeedsAutomaticTranslation)
                .Select(TranslationResultSafety.ResetSyntheticMock)
                .ToArray();
            // Preserved is the number of session units left out of this run, for example 10 units
            // with 3 pending logs pending=3 and preserved=7.
            Log.Information("Translation scope resolved: pending={Pending}, preserved={Preserved}",
                unitsToTranslate.Length, session.Units.Count - unitsToTranslate.Length);

            TranslationSession translatedSession;
            // With nothing pending, a single completed progress event with zero counts is still
            // sent, and the session is passed unchanged to QA.
            if (unitsToTranslate.Length == 0)
            {
                progress.Report(new TranslationProgress(0, 0, "completed"));
                translatedSession = session;
            }
            else
            {
                // Only pending units are sent to the translator; the glossary translator wraps the
                // chosen fallback.
                var pendingSession = session with { Units = unitsToTranslate };
                // The token is passed here, so cancellation during translation surfaces as
                // OperationCanceledException in the catch below.
                var glossaryTranslator = new GlossaryTranslator(fallbackTranslator);
                var resultSession = await glossaryTranslator.TranslateAsync(pendingSession, knowledgeBase, options, progress, token);

                // Duplicate unit ids in the translator output make ToDictionary throw, which is
                // reported through the general failure catch.
                var translatedById = resultSession.Units.ToDictionary(
                    static unit => unit.UnitId,
                    StringComparer.Ordinal);

                // Each original unit is replaced by its translated version when one exists, so
                // unit order and untouched units are kept from the original session.
                var finalUnits = session.Units.Select(unit =>
                    translatedById.TryGetValue(unit.UnitId, out var translated) ? translated : unit).ToArray();

                translatedSession = session with { Units = finalUnits };
            }

            // Stamps the normalized target language, which later reuse checks compare against.
            translatedSession = translatedSession with { TargetLanguage = options.TargetLanguage };

            TranslationSession qaSession;
            int translatedCount;
            int reviewCount;
            int failedCount;
            try
            {
                // Any exception from here until the counts are computed, cancellation included, is
                // reported as a post_processing error that cannot be retried.
                qaSession = new TranslationQaRunner().Validate(
                    translatedSession,
                    knowledgeBase,
                    options.SourceLanguage,
                    options.TargetLanguage);

                // Compares against the record this task started from. If an import, writeback
                // result or UpdateSession replaced it, the result is discarded instead of
                // overwriting newer data.
                if (!TrySaveSession(session, qaSession))
                {
                    throw new InvalidOperationException("Session changed during translation: " + sessionId);
                }
                // Saved only after the session itself was stored.
                SaveTargetLanguage(qaSession.SessionId, options.TargetLanguage);

                // Counts use the QA-validated units: any non-blank target text counts as
                // translated, any unit with findings as needing review.
                translatedCount = qaSession.Units.Count(unit => !string.IsNullOrWhiteSpace(unit.TargetText));
                reviewCount = qaSession.Units.Count(unit => unit.QaFindings.Count > 0);
                failedCount = qaSession.Units.Count(unit => unit.Status == TranslationUnitStatus.Failed);
                Log.Information("Translation task completed: translated={Translated}, needsReview={Review}, failed={Failed}",
                    translatedCount, reviewCount, failedCount);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Post-translation processing failed: sessionId={SessionId}",
                    sessionId[..Math.Min(12, sessionId.Length)]);

                // The classifier is used here only for its technical message; the code and user
                // message stay fixed for this stage.
                var failureInfo = TranslationFailureClassifier.Classify(ex, translatorSource);
                var errorPayload = new TranslateErrorPayload
                {
                    SessionId = session.SessionId,
                    Stage = "post_processing",
                    Status = "error",
                    Code = "translator.post_processing_failed",
                    Message = "翻译结果后处理或保存失败。请查看日志后重试。",
                    TechnicalMessage = failureInfo.TechnicalMessage,
                    Retryable = false
                };

                var errorEnvelope = PipeEnvelopeFactory.CreateEvent(originalRequestId, "translate_error", PipeSource.Sidecar, errorPayload);
                EnqueueOutbound(errorEnvelope);
                return;
            }

            // The full session is sent back, including units preserved from earlier runs, along
            // with summary counts and knowledge-base sizes.
            var resultPayload = new
            {
                session_id = qaSession.SessionId,
                target_language = qaSession.TargetLanguage,
                units = qaSession.Units.Select(static unit => new
                {
                    unit_id = unit.UnitId,
                    source_entity_id = unit.SourceEntity.EntityId,
                    source_handle = unit.SourceEntity.ObjectHandle,
                    source_text = unit.SourceText,
                    target_text = unit.TargetText,
                    status = unit.Status.ToString().ToLowerInvariant(),
                    translation_source = unit.TranslationSource,
                    confidence = unit.Confidence,
                    target_source_fingerprint = unit.TargetSourceFingerprint,
                    qa_findings = unit.QaFindings
                }).ToArray(),
                summary = new
                {
                    translated_count = translatedCount,
                    needs_review_count = reviewCount,
                    failed_count = failedCount,
                    backend = translatorSource,
                    glossary_entries = knowledgeBase.Glossary.Entries.Count,
                    tm_entries = knowledgeBase.TranslationMemory.Entries.Count
                }
            };

            // Queued after all progress events, since progress is reported inline on this same
            // flow.
            var resultEnvelope = PipeEnvelopeFactory.CreateEvent(originalRequestId, "translate_result", PipeSource.Sidecar, resultPayload);
            EnqueueOutbound(resultEnvelope);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as retryable, so the client may start the translation
            // again.
            Log.Warning("Translation task canceled: sessionId={SessionId}",
                sessionId[..Math.Min(12, sessionId.Length)]);
            var errorPayload = new TranslateErrorPayload
            {
                SessionId = session.SessionId,
                Stage = "translation",
                Status = "canceled",
                Code = "translator.canceled",
                Message = "翻译任务已由用户取消。",
                TechnicalMessage = string.Empty,
                Retryable = true
            };
            var errorEnvelope = PipeEnvelopeFactory.CreateEvent(originalRequestId, "translate_error", PipeSource.Sidecar, errorPayload);
            EnqueueOutbound(errorEnvelope);
        }
        catch (Exception ex)
        {
            // Other failures are mapped to a code, user message and retry flag that depend on the
            // exception and the translator source.
            var failureInfo = TranslationFailureClassifier.Classify(ex, translatorSource);
            Log.Error(ex, "Translation task failed: sessionId={SessionId}, code={Code}",
                sessionId[..Math.Min(12, sessionId.Length)], failureInfo.Code);

            var errorPayload = new TranslateErrorPayload
            {
                SessionId = session.SessionId,
                Stage = "translation",
                Status = "error",
                Code = failureInfo.Code,
                Message = failureInfo.UserMessage,
                TechnicalMessage = failureInfo.TechnicalMessage,
                Retryable = failureInfo.Retryable
            };

            var errorEnvelope = PipeEnvelopeFactory.CreateEvent(originalRequestId, "translate_error", PipeSource.Sidecar, errorPayload);
            EnqueueOutbound(errorEnvelope);
        }
        finally
        {
            // Removes the task entry only if it still holds this task's own source, so a newer
            // task's entry survives.
            lock (_sessionLock)
            {
                if (_translationTasks.TryGetValue(session.SessionId, out var currentCts) &&
                    currentCts == taskCancellation)
                {
                    _translationTasks.TryRemove(session.SessionId, out _);
                }
            }
            // Disposed after the entry is removed or replaced, so later cancel lookups no longer
            // find it.
            taskCancellation.Dispose();
        }
    }

    /// <summary>
    /// Cancels the running translation for target_session_id and reports whether one was
    /// registered.
    /// </summary>
    private PipeEnvelope CreateCancelAckAndCancelTask(PipeEnvelope request)
    {
        var requestPayload = DeserializePayload<CancelRequestPayload>(request);
        if (requestPayload is null || string.IsNullOrWhiteSpace(requestPayload.TargetSessionId))
        {
            return CreateError(request, "TW_PIPE_BAD_MESSAGE", "cancel_request requires target_session_id.", false);
        }

        var targetSessionId = requestPayload.TargetSessionId;
        // not_found covers sessions that never translated and tasks that have already finished and
        // removed their entry.
        var found = false;
        // The lookup is not locked; the concurrent dictionary keeps the read itself consistent.
        if (_translationTasks.TryGetValue(targetSessionId, out var cts))
        {
            cts.Cancel();
            found = true;
        }

        var payload = new
        {
            status = found ? "canceled" : "not_found",
            target_session_id = targetSessionId
        };

        return PipeEnvelopeFactory.CreateResponse(
            request.RequestId,
            "cancel_ack",
            PipeSource.Sidecar,
            payload);
    }

    /// <summary>
    /// Builds a QA report for a stored session in each requested format, and also queues a
    /// writeback request for the whole session.
    /// </summary>
    private PipeEnvelope CreateReportResult(PipeEnvelope request)
    {
        var payload = DeserializePayload<ReportRequestPayload>(request);
        if (payload is null || string.IsNullOrWhiteSpace(payload.SessionId))
        {
            return CreateError(request, "TW_PIPE_BAD_MESSAGE", "report_request requires session_id.", false);
        }

        var session = TryGetSession(payload.SessionId);
        if (session is null)
        {
            return CreateError(
                request,
                "TW_PIPE_BAD_MESSAGE",
                $"Session not found: {payload.SessionId}",
                false);
        }

        // The report is built from the stored session as it is now, including any earlier
        // writeback statuses.
        var report = new QaReportBuilder().Build(session);
        // Uses the session's own target language, then the saved one, then "en" when neither
        // exists.
        var targetLanguage = TryGetTargetLanguage(session.SessionId) ?? "en";
        // This plan uses the fixed mode clone_to_layer without consolidation, unlike
        // EnqueueWriteback, which takes caller settings.
        var plan = new WritebackPlanBuilder().Build(session, targetLanguage, "clone_to_layer", false);
        // Queued before the report response is returned.
        EnqueueWritebackRequest(plan);
        // No formats means JSON only; unknown formats produce null and are dropped, so
        // ["csv","pdf"] yields one csv report.
        var reportPayloads = (payload.Formats.Count > 0 ? payload.Formats : new List<string> { "json" })
            .Select(format => CreateReportPayload(format, report, session, payload))
            .Where(static reportPayload => reportPayload is not null)
            .Cast<ReportPayload>()
            .ToArray();

        var resultPayload = new
        {
            session_id = session.SessionId,
            report,
            reports = reportPayloads
        };

        return PipeEnvelopeFactory.CreateResponse(request.RequestId, "report_result", PipeSource.Sidecar, resultPayload);
    }

    /// <summary>
    /// Applies per-unit written or failed statuses from the client to the stored session and
    /// acknowledges them, echoing the client's summary.
    /// </summary>
    private PipeEnvelope CreateWritebackResultAck(PipeEnvelope request)
    {
        var payload = DeserializePayload<WritebackResultPayload>(request);
        if (payload is null || string.IsNullOrWhiteSpace(payload.SessionId))
        {
            return CreateError(request, "TW_PIPE_BAD_MESSAGE", "writeback_result requires session_id.", false);
        }

        // The same unit id reported twice keeps its last status.
        var resultStatuses = new Dictionary<string, TranslationUnitStatus>(StringComparer.Ordinal);
        // A missing results list counts as empty; the acknowledgement is still sent and the event
        // still fires with zero counts.
        foreach (var item in payload.Results ?? [])
        {
            // One malformed item rejects the whole message before any state changes.
            if (item is null ||
                string.IsNullOrWhiteSpace(item.UnitId) ||
                !TryParseWritebackStatus(item.Status, out var status))
            {
                return CreateError(
                    request,
                    "TW_PIPE_BAD_MESSAGE",
                    "writeback_result items require unit_id and status written|failed.",
                    false);
            }

            resultStatuses[item.UnitId] = status;
        }

        // Counts come from the distinct reported ids, including ids the session does not contain
        // or ids for a session that no longer exists. For example, a written, b failed, a failed
        // gives 0 written and 2 failed.
        var writtenCount = resultStatuses.Values.Count(static status => status == TranslationUnitStatus.Written);
        var failedCount = resultStatuses.Values.Count(static status => status == TranslationUnitStatus.Failed);

        // An unknown session is not an error; nothing is stored, but the acknowledgement is still
        // sent.
        var session = TryGetSession(payload.SessionId);
        if (session is not null && resultStatuses.Count > 0)
        {
            var matched = false;
            var wroteAnyUnit = false;
            // Updates statuses in the session's unit order; written units are also marked as
            // having a current target.
            var updatedUnits = session.Units.Select(unit =>
            {
                if (!resultStatuses.TryGetValue(unit.UnitId, out var status))
                {
                    return unit;
                }

                matched = true;
                wroteAnyUnit |= status == TranslationUnitStatus.Written;
                var updated = unit with { Status = status };
                return status == TranslationUnitStatus.Written
                    ? TranslationResultSafety.MarkTargetCurrent(updated)
                    : updated;
            }).ToArray();

            // Revision goes up whenever any reported unit matched, even if every match failed, so
            // an in-flight translation from the older record will not save over this update.
            if (matched)
            {
                // 仅在至少一个单元写回成功时递增写回版本。
                SaveSession(session with
                {
                    Units = updatedUnits,
                    WritebackVersion = wroteAnyUnit
                        ? session.WritebackVersion + 1
                        : session.WritebackVersion,
                    Revision = session.Revision + 1
                });
            }
        }

        // Raised whether or not the session was found or changed.
        WritebackCompleted?.Invoke(
            payload.SessionId,
            writtenCount,
            failedCount);

        var responsePayload = new
        {
            session_id = payload.SessionId,
            accepted = true,
            summary = payload.Summary
        };

        return PipeEnvelopeFactory.CreateResponse(
            request.RequestId,
            "writeback_result_ack",
            PipeSource.Sidecar,
            responsePayload);
    }

    /// <summary>
    /// Fields of a report_request payload; the two flags control what the JSON report adds beyond
    /// the base QA report.
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true)]
    private sealed class ReportRequestPayload
    {
        public string SessionId { get; set; } = string.Empty;

        public List<string> Formats { get; set; } = [];

        public bool IncludeEntities { get; set; }

        public bool IncludeQaFindings { get; set; }
    }

    /// <summary>
    /// A report is returned either inline as Content with a null Path, or as a written file Path
    /// with a null Content.
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true)]
    private sealed record ReportPayload(string Format, string? Content, string? Path);

    /// <summary>Reports on the caller's thread, unlike Progress&lt;T&gt;, which posts to the thread pool.</summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Runs the callback synchronously on the reporting thread.
        /// </summary>
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// Parsed writeback_result payload; Summary is kept as raw JSON and echoed back unchanged.
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true)]
    private sealed class WritebackResultPayload
    {
        public string SessionId { get; set; } = string.Empty;

        public JsonElement? Summary { get; set; }

        public List<WritebackUnitResult>? Results { get; set; }
    }

    /// <summary>
    /// EntityId, TargetLayer and Reason are parsed but not read by this router.
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true)]
    private sealed class WritebackUnitResult
    {
        public string UnitId { get; set; } = string.Empty;

        public string EntityId { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public string TargetLayer { get; set; } = string.Empty;

        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Accepts only "written" or "failed" in any letter case; any other value, null included,
    /// returns false.
    /// </summary>
    private static bool TryParseWritebackStatus(string value, out TranslationUnitStatus status)
    {
        if (string.Equals(value, "written", StringComparison.OrdinalIgnoreCase))
        {
            status = TranslationUnitStatus.Written;
            return true;
        }

        if (string.Equals(value, "failed", StringComparison.OrdinalIgnoreCase))
        {
            status = TranslationUnitStatus.Failed;
            return true;
        }

        status = default;
        return false;
    }

    /// <summary>
    /// Replaces the stored record unconditionally under the lock.
    /// </summary>
    private void SaveSession(TranslationSession session)
    {
        lock (_sessionLock)
        {
            _sessions[session.SessionId] = session;
        }
    }

    /// <summary>
    /// Compare-and-swap by reference: stores session only if the current record is exactly
    /// expected, the same object, not just an equal one.
    /// </summary>
    private bool TrySaveSession(TranslationSession expected, TranslationSession session)
    {
        lock (_sessionLock)
        {
            // A missing session gives null, which never matches a real expected record, so a
            // deleted session cannot be recreated here.
            if (!ReferenceEquals(_sessions.GetValueOrDefault(session.SessionId), expected))
            {
                return false;
            }

            _sessions[session.SessionId] = session;
            return true;
        }
    }

    /// <summary>
    /// Kept apart from the session record so a target language remains available after the record
    /// is replaced.
    /// </summary>
    private void SaveTargetLanguage(string sessionId, string targetLanguage)
    {
        lock (_sessionLock)
        {
            _targetLanguages[sessionId] = targetLanguage;
        }
    }

    /// <summary>
    /// Prefers the language stamped on the session, and falls back to the saved map when it is null
    /// or empty.
    /// </summary>
    private string? TryGetTargetLanguage(string sessionId)
    {
        // Read outside the lock through TryGetSession, which takes the lock itself.
        var session = TryGetSession(sessionId);
        if (!string.IsNullOrEmpty(session?.TargetLanguage))
        {
            return session.TargetLanguage;
        }

        // Returns null when neither source has a language for this session.
        lock (_sessionLock)
        {
            return _targetLanguages.GetValueOrDefault(sessionId);
        }
    }

    /// <summary>
    /// Turns a plan into a writeback_request message and queues it; the sidecar starts this request
    /// rather than answering one.
    /// </summary>
    private void EnqueueWritebackRequest(
        WritebackPlan plan,
        string writebackMode = "clone_to_layer",
        WritebackLayerSettings? layerSettings = null,
        WritebackStyleSettings? styleSettings = null)
    {
        // The request id is a fresh GUID in N format, 32 hex digits without hyphens, so the
        // client's writeback_result cannot be matched to it by id alone, only by session_id.
        var request = PipeEnvelopeFactory.CreateRequest(
            "writeback_request",
            PipeSource.Sidecar,
            new
            {
                session_id = plan.SessionId,
                drawing = new
                {
                    file_name = plan.Drawing.FileName,
                    file_path_hash = plan.Drawing.FilePathHash,
                    host = plan.Drawing.Host,
                    layout = plan.Drawing.Layout
                },
                writeback_mode = WritebackModes.NormalizeOrDefault(writebackMode),
                target_language = plan.TargetLanguage,
                translation_color_mode = plan.TranslationColorMode,
                consolidate_target_layer = plan.ConsolidateTargetLayer,
                layer_settings = layerSettings ?? new WritebackLayerSettings(),
                style_settings = styleSettings ?? new WritebackStyleSettings(),
                operations = plan.Operations.Select(operation => new
                {
                    unit_id = operation.UnitId,
                    source_entity_id = operation.SourceEntityId,
                    source_handle = operation.SourceHandle,
                    target_text = operation.TargetText,
                    target_source_fingerprint = operation.TargetSourceFingerprint,
                    source_object_type = operation.SourceObjectType,
                    writeback_mode = operation.WritebackMode,
                    target_layer = operation.TargetLayer,
                    anchor = operation.Anchor,
                    style = operation.Style,
                    style_override = operation.StyleOverride
                }).ToArray(),
                blocked_units = plan.BlockedUnits,
                summary = new
                {
                    operation_count = plan.Operations.Count,
                    blocked_unit_count = plan.BlockedUnits.Count
                }
            },
            requestId: $"req_sidecar_writeback_{Guid.NewGuid():N}");

        EnqueueOutbound(request);
    }

    /// <summary>
    /// Cancels every running translation, drops all queued outbound messages and marks the client
    /// disconnected, for example when the pipe client goes away.
    /// </summary>
    public void CancelAllSessions()
    {
        lock (_sessionLock)
        {
            // Cancellation happens under the session lock, so no task can register or remove an
            // entry mid-loop.
            foreach (var cts in _translationTasks.Values)
            {
                try { cts.Cancel(); }
                catch (ObjectDisposedException) { }
            }
            // Clearing the entries means the tasks' finally blocks find nothing to remove; they
            // still dispose their own sources.
            _translationTasks.Clear();
            _outbound.Clear();
        }
        // The event fires only on a change from connected, so repeated calls raise at most one
        // false.
        if (_isClientConnected)
        {
            _isClientConnected = false;
            ConnectionChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Every session read goes through this lock so readers never see a dictionary during an
    /// update.
    /// </summary>
    private TranslationSession? TryGetSession(string sessionId)
    {
        lock (_sessionLock)
        {
            return _sessions.GetValueOrDefault(sessionId);
        }
    }

    /// <summary>
    /// Produces one report in the given format, returning null for unsupported formats so the
    /// caller can drop them.
    /// </summary>
    private ReportPayload? CreateReportPayload(
        string format,
        QaReport report,
        TranslationSession session,
        ReportRequestPayload request)
    {
        // Format names are case-insensitive; the lowercase form names the file and the payload.
        var normalized = format.ToLowerInvariant();
        var content = normalized switch
        {
            "json" => CreateJsonReportContent(report, session, request.IncludeEntities, request.IncludeQaFindings),
            "csv" => QaReportExporter.ToCsv(report),
            _ => null
        };

        // Unknown formats skip the file write entirely.
        if (content is null)
        {
            return null;
        }

        // Without a report directory, the content is returned inline instead of written to disk.
        if (string.IsNullOrWhiteSpace(_state.ReportDirectory))
        {
            return new ReportPayload(normalized, content, null);
        }

        // The directory is created on demand; file write errors are not caught and leave Route as
        // exceptions.
        Directory.CreateDirectory(_state.ReportDirectory);
        // Name pattern: sanitized session id, report time to the millisecond, then .qa and the
        // format, for example session "a/b" gives "a_b.<time>.qa.csv".
        var fileName = $"{SanitizeFileName(report.SessionId)}.{report.GeneratedAt:yyyyMMdd-HHmmssfff}.qa.{normalized}";
        var filePath = Path.Combine(_state.ReportDirectory, fileName);
        File.WriteAllText(filePath, content);
        return new ReportPayload(normalized, null, filePath);
    }

    /// <summary>
    /// Replaces each character this platform forbids in file names with an underscore and keeps the
    /// length unchanged.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
    }

    /// <summary>
    /// Returns the plain exported report unless entities or QA findings were requested, in which
    /// case it wraps the report with drawing data and per-unit details.
    /// </summary>
    private static string CreateJsonReportContent(
        QaReport report,
        TranslationSession session,
        bool includeEntities,
        bool includeQaFindings)
    {
        // With neither flag set, the output matches QaReportExporter.ToJson exactly.
        if (!includeEntities && !includeQaFindings)
        {
            return QaReportExporter.ToJson(report);
        }

        // Each unit always includes ids, texts and status; entity and qa_findings are null when
        // their flag is off.
        var reportElement = new
        {
            report,
            drawing = session.Drawing,
            units = session.Units.Select(unit => new
            {
                unit_id = unit.UnitId,
                source_text = unit.SourceText,
                target_text = unit.TargetText,
                status = unit.Status,
                entity = includeEntities
                    ? new
                    {
                        entity_id = unit.SourceEntity.EntityId,
                        object_handle = unit.SourceEntity.ObjectHandle,
                        object_type = unit.SourceEntity.ObjectType,
                        space = unit.SourceEntity.Space,
                        layout_name = unit.SourceEntity.LayoutName,
                        layer = unit.SourceEntity.Layer,
                        anchor = unit.SourceEntity.Anchor,
                        bounding_box = unit.SourceEntity.BoundingBox,
                        style = unit.SourceEntity.Style,
                        placeholders = unit.SourceEntity.Placeholders
                    }
                    : null,
                qa_findings = includeQaFindings ? unit.QaFindings : null
            }).ToArray()
        };

        return JsonSerializer.Serialize(reportElement, PipeJson.Options);
    }

    /// <summary>
    /// Turns the envelope payload into T and gives default on a JSON error, which callers treat as
    /// a missing payload.
    /// </summary>
    private static T? DeserializePayload<T>(PipeEnvelope request)
    {
        try
        {
            // Uses the shared pipe serializer options, so property naming matches the rest of the
            // pipe messages.
            return request.Payload.Deserialize<T>(PipeJson.Options);
        }
        catch (JsonException ex)
        {
            Log.Warning(ex, "Payload deserialization failed for type {Type}", typeof(T).Name);
            return default;
        }
    }

    /// <summary>
    /// Returns the string session_id of an object payload, or null for any other shape or value
    /// type.
    /// </summary>
    private static string? TryReadSessionId(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!payload.TryGetProperty("session_id", out var property))
        {
            return null;
        }

        if (property.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return property.GetString();
    }

    /// <summary>
    /// Trims the value and keeps the part before the first hyphen or underscore, lowercased; for
    /// example "EN_us" gives "en".
    /// </summary>
    private static string NormalizeLanguage(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var normalized = value.Trim();
        // Both separator styles are accepted, so "pt-BR" and "pt_BR" give the same result.
        var separatorIndex = normalized.IndexOfAny(['-', '_']);
        // No separator, or one at the start such as "-x", keeps the whole trimmed value
        // lowercased.
        if (separatorIndex <= 0)
        {
            return normalized.ToLowerInvariant();
        }

        // Only the primary subtag is kept, so regional variants compare as one language.
        return normalized[..separatorIndex].ToLowerInvariant();
    }

    /// <summary>
    /// Builds an error envelope from a code, message and retry flag.
    /// </summary>
    private static PipeEnvelope CreateError(
        PipeEnvelope request,
        string code,
        string message,
        bool retryable)
    {
        var error = PipeEnvelopeFactory.CreatePipeError(code, message, retryable);
        // Echoes the request id and command so the client can match the error to the failed
        // request.
        return PipeEnvelopeFactory.CreateErrorEnvelope(request.RequestId, request.Command, PipeSource.Sidecar, error);
    }
}
