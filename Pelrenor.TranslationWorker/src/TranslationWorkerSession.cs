/*
 * Runs the worker's side of a line-based message exchange: it reads framed messages from input and
 * writes replies and events to the output stream given at construction. The read loop applies
 * initialize inline, starts each translate request as a task and routes cancel messages to the
 * running request by id. Translate requests wait on a single gate, then validate, translate by
 * glossary, reuse or provider batches, quality-check the results and report a result, failure or
 * cancellation. All writers share one write gate so concurrent tasks never interleave lines.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Pelrenor.Contracts.TranslationWorker;

namespace Pelrenor.TranslationWorker;

/// <summary>
/// The worker's NDJSON conversation with its host. Every line is one message of protocol
/// pelrenor-translation-worker.v1 version 3; a line that breaks the framing, the schema or the
/// protocol ends the session with WorkerProtocolException. initialize is answered at once;
/// translate requests run one at a time in arrival order while cancel messages are still read.
/// </summary>
internal sealed class TranslationWorkerSession(Stream output, bool allowFixtureProvider)
{
    /// <summary>
    /// Serializes output, because translate tasks and the read loop (through initialize or
    /// duplicate-id failures) can write at the same time.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Admits one translate request at a time; later requests queue here in arrival order.
    /// </summary>
    private readonly SemaphoreSlim _translateGate = new(1, 1);
    /// <summary>
    /// Requests accepted and not yet finished, keyed by request id; cancel messages look up their
    /// target here.
    /// </summary>
    private readonly ConcurrentDictionary<string, RunningRequest> _running = new(StringComparer.Ordinal);
    private readonly TranslationKnowledgeLoader _knowledge = new();
    /// <summary>
    /// Replaced by each initialize; null before the first one, or after an initialize that failed.
    /// </summary>
    private ActiveProvider? _provider;

    internal async Task RunAsync(Stream input, CancellationToken cancellationToken)
    {
        var reader = new WorkerNdjsonReader();
        var translations = new List<Task>();
        try
        {
            // The reader yields null at end of input, which ends the loop normally.
            while (await reader.ReadLineAsync(input, cancellationToken).ConfigureAwait(false) is { } line)
            {
                try
                {
                    var identity = WorkerJson.ReadIdentity(line);
                    if (identity.Protocol != WorkerProtocol.Name || identity.ProtocolVersion != WorkerProtocol.Version)
                    {
                        throw new WorkerProtocolException("Worker NDJSON protocol or version is not supported.");
                    }

                    switch (identity.Kind)
                    {
                        case WorkerMessageKinds.Initialize:
                            // Awaited inline, so lines after an initialize are handled only once
                            // its reply is written.
                            await InitializeAsync(WorkerJson.Deserialize<WorkerInitializationRequest>(line)).ConfigureAwait(false);
                            break;
                        case WorkerMessageKinds.Translate:
                            // Registered before the next line is read, so a cancel right behind
                            // the request finds it.
                            var request = WorkerJson.Deserialize<WorkerTranslateRequest>(line);
                            var registered = new RunningRequest();
                            // Finished tasks are dropped so the list holds only work still in
                            // flight.
                            translations.RemoveAll(task => task.IsCompleted);
                            // A request id already in flight cannot be registered twice; that
                            // request gets an immediate non-retryable invalid-request failure
                            // instead.
                            translations.Add(_running.TryAdd(request.RequestId, registered)
                                ? TranslateAsync(request, registered)
                                : WriteFailedAsync(request, "worker.request_invalid", false));
                            break;
                        case WorkerMessageKinds.Cancel:
                            var cancel = WorkerJson.Deserialize<WorkerCancelRequest>(line);
                            // A cancel for an unknown or already finished id is ignored.
                            if (_running.TryGetValue(cancel.RequestId, out var running))
                            {
                                running.Cancel(string.IsNullOrWhiteSpace(cancel.Reason) ? "canceled" : cancel.Reason);
                            }

                            break;
                        default:
                            throw new WorkerProtocolException($"Worker NDJSON kind '{identity.Kind}' is not supported.");
                    }
                }
                finally
                {
                    // An initialize line holds credentials.
                    CryptographicOperations.ZeroMemory(line);
                }
            }
        }
        catch
        {
            // A broken stream or protocol: the conversation is over, so nothing still running is
            // wanted.
            foreach (var running in _running.Values)
            {
                // Each in-flight request ends with a canceled event carrying this reason before
                // the exception is rethrown.
                running.Cancel("protocol_error");
            }

            await Task.WhenAll(translations).ConfigureAwait(false);
            throw;
        }

        // A clean end of input lets the accepted requests finish and answer.
        await Task.WhenAll(translations).ConfigureAwait(false);
    }

    private async Task InitializeAsync(WorkerInitializationRequest request)
    {
        // Cleared first, so a failed re-initialization leaves no provider behind and later
        // requests answer worker.not_initialized.
        _provider = null;
        try
        {
            // A WorkerInitializationException from here, such as provider.endpoint_invalid from a
            // bad origin variable, becomes an initialization_failed reply. Other exceptions
            // propagate and end the session.
            var provider = TranslationProviderFactory.Create(request.Settings, request.Credentials, allowFixtureProvider);
            _provider = new ActiveProvider(provider, request.Settings);
            await WriteAsync(new WorkerInitializedEvent
            {
                Kind = WorkerMessageKinds.Initialized,
                InitializationId = request.InitializationId,
                WorkerBuild = typeof(TranslationWorkerSession).Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0",
            }).ConfigureAwait(false);
        }
        catch (WorkerInitializationException exception)
        {
            await WriteAsync(new WorkerInitializationFailedEvent
            {
                Kind = WorkerMessageKinds.InitializationFailed,
                InitializationId = request.InitializationId,
                ErrorCode = exception.Code,
            }).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success and on failure alike, so the credentials are cleared after every
            // initialize.
            request.Credentials.Clear();
        }
    }

    private async Task TranslateAsync(WorkerTranslateRequest request, RunningRequest running)
    {
        // Yields first so the read loop goes on (and can take a cancel) while this request runs.
        await Task.Yield();
        var entered = false;
        try
        {
            // Waiting with the request's token lets a request still queued here be canceled before
            // it starts.
            await _translateGate.WaitAsync(running.Token).ConfigureAwait(false);
            // Records that the gate was taken, so the finally block releases it only in that case.
            entered = true;
            var error = Validate(request);
            if (error is not null)
            {
                await WriteFailedAsync(request, error, false).ConfigureAwait(false);
                return;
            }

            // The provider is captured once, so a re-initialize during translation does not change
            // the provider this request uses.
            if (_provider is not { } active)
            {
                await WriteFailedAsync(request, "worker.not_initialized", true).ConfigureAwait(false);
                return;
            }

            // A deadline further off than a timer can hold (about 49 days) is as good as none.
            var remaining = request.DeadlineUtc - DateTimeOffset.UtcNow;
            // A default deadline means none. CancelAfter rejects delays above about 49.7 days. A
            // deadline already past becomes a zero delay, so the request cancels at once and
            // reports worker.timed_out.
            if (request.DeadlineUtc != default && remaining < TimeSpan.FromDays(49))
            {
                running.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
            }

            await WriteEventAsync(new WorkerStartedEvent(), request, WorkerMessageKinds.Started).ConfigureAwait(false);
            var result = await TranslateUnitsAsync(request, active, running.Token).ConfigureAwait(false);
            await WriteEventAsync(result, request, WorkerMessageKinds.Result).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (running.Token.IsCancellationRequested)
        {
            // A reason comes only from a cancel message or a protocol error; a cancellation
            // without one must be the deadline timer.
            if (running.Reason is { } reason)
            {
                await WriteEventAsync(new WorkerCanceledEvent { Reason = reason }, request, WorkerMessageKinds.Canceled).ConfigureAwait(false);
            }
            else
            {
                await WriteFailedAsync(request, "worker.timed_out", true).ConfigureAwait(false);
            }
        }
        catch (KnowledgeLoadException exception)
        {
            // The loader's message goes only to standard error; the reply carries just its code.
            await Console.Error.WriteLineAsync(exception.Message).ConfigureAwait(false);
            await WriteFailedAsync(request, exception.Code, false).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not WorkerProtocolException and not IOException)
        {
            // Only the exception's type name is logged; the request gets a non-retryable internal
            // error. Protocol and I/O exceptions fault the task instead, and RunAsync awaits those
            // tasks.
            await Console.Error.WriteLineAsync($"Translate request failed: {exception.GetType().Name}").ConfigureAwait(false);
            await WriteFailedAsync(request, "worker.internal_error", false).ConfigureAwait(false);
        }
        finally
        {
            // Removal happens before disposal, so later cancel messages no longer find this
            // request.
            _running.TryRemove(request.RequestId, out _);
            running.Dispose();
            if (entered)
            {
                _translateGate.Release();
            }
        }
    }

    private static string? Validate(WorkerTranslateRequest request)
    {
        // Checked first so that an oversized request gets its own code instead of the general
        // invalid one.
        if (request.Units.Count > WorkerProtocol.MaxRequestUnits)
        {
            return "worker.request_too_large";
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Checks that units are present, the id and target language are set, and the intent is
        // known. Each unit needs a unique non-blank id, non-blank source text and non-empty
        // protected tokens.
        var valid = request.Units.Count > 0 &&
            !string.IsNullOrWhiteSpace(request.RequestId) &&
            !string.IsNullOrWhiteSpace(request.TargetLanguage) &&
            request.Intent is WorkerTranslationIntents.Translate or WorkerTranslationIntents.ShortenForLayout &&
            request.Units.All(unit =>
                !string.IsNullOrWhiteSpace(unit.UnitId) &&
                ids.Add(unit.UnitId) &&
                !string.IsNullOrWhiteSpace(unit.SourceText) &&
                unit.ProtectedRuns.All(run => !string.IsNullOrEmpty(run.Token)));
        return valid ? null : "worker.request_invalid";
    }

    /// <summary>
    /// A unit whose whole text is a glossary term takes the term's target (source "glossary_exact");
    /// a unit that repeats an earlier unit's text, protected runs and shortening constraint reuses
    /// that unit's translation (finding translation.request_reused); the rest go to the provider in
    /// batches of MaxBatchSize. The first provider failure stops the run with outcome
    /// provider_failed, keeping the candidates made so far.
    /// </summary>
    private async Task<WorkerResultEvent> TranslateUnitsAsync(
        WorkerTranslateRequest request,
        ActiveProvider active,
        CancellationToken cancellationToken)
    {
        // Measures the whole run, including knowledge loading and quality checks.
        var stopwatch = Stopwatch.StartNew();
        var knowledge = await _knowledge.LoadAsync(request, cancellationToken).ConfigureAwait(false);
        var glossary = GlossaryMatcher.Select(knowledge.Glossary, request.SourceLanguage, request.TargetLanguage, request.Domain);
        var targets = new Dictionary<string, (string Text, string Source, double? Confidence)>(StringComparer.Ordinal);
        var firstByKey = new Dictionary<string, WorkerTranslationUnitDto>(StringComparer.Ordinal);
        var reused = new Dictionary<string, string>(StringComparer.Ordinal);
        var pending = new List<WorkerTranslationUnitDto>();
        foreach (var unit in request.Units)
        {
            // Exact glossary hits apply only to plain translation; for shortening, every unit goes
            // through reuse or the provider.
            if (request.Intent == WorkerTranslationIntents.Translate && GlossaryMatcher.Exact(glossary, unit.SourceText) is { } exact)
            {
                // A do-not-translate term keeps the unit's own source text, and no confidence is
                // given.
                targets[unit.UnitId] = (exact.Rule.DoNotTranslate ? unit.SourceText : exact.Rule.TargetText, "glossary_exact", null);
            }
            else if (firstByKey.TryGetValue(ReuseKey(unit), out var first))
            {
                // Only the mapping to the first unit is stored; the candidate is built from that
                // unit's target later.
                reused[unit.UnitId] = first.UnitId;
            }
            else
            {
                firstByKey[ReuseKey(unit)] = unit;
                pending.Add(unit);
            }
        }

        var metrics = new WorkerMetricsDto { InputUnitCount = request.Units.Count, ActualModel = active.Provider.Model };
        WorkerProviderFailureDto? failure = null;
        // A configured size of zero or less still sends one unit per batch.
        var batchSize = Math.Max(1, active.Settings.MaxBatchSize);
        var done = 0;
        foreach (var batch in pending.Chunk(batchSize))
        {
            var batchResult = await active.Provider.TranslateAsync(
                new ProviderBatchRequest(
                    request.SourceLanguage,
                    request.TargetLanguage,
                    request.Domain,
                    request.Intent,
                    batch,
                    KnowledgeText(knowledge, glossary, batch)),
                cancellationToken).ConfigureAwait(false);
            // Metrics from a failed batch are counted before the loop stops.
            AddMetrics(metrics, batchResult);
            if (batchResult.Failure is { } batchFailure)
            {
                failure = new WorkerProviderFailureDto
                {
                    Category = batchFailure.Category,
                    Retryable = batchFailure.Retryable,
                    HttpStatus = batchFailure.HttpStatus,
                };
                break;
            }

            foreach (var translation in batchResult.Translations)
            {
                // Providers may return fewer translations than requested; units left without one
                // get no candidate.
                targets[translation.UnitId] = (translation.TargetText, active.Provider.ProviderId, translation.Confidence);
            }

            done += batch.Length;
            // Example: 5 pending units in batches of 2 report 40, 80 and 100 percent. With nothing
            // pending, the loop and this division never run.
            await WriteEventAsync(
                new WorkerProgressEvent { Stage = "translating", Percent = done * 100 / pending.Count },
                request,
                WorkerMessageKinds.Progress).ConfigureAwait(false);
        }

        var result = new WorkerResultEvent { Metrics = metrics, ProviderFailure = failure };
        foreach (var unit in request.Units)
        {
            // A reused unit reads the first unit's target, keeping its source and confidence, but
            // is checked against its own unit.
            var fromUnit = reused.TryGetValue(unit.UnitId, out var firstId) ? firstId : unit.UnitId;
            if (!targets.TryGetValue(fromUnit, out var target))
            {
                continue;
            }

            var findings = TranslationQualityChecks.Check(unit, target.Text, GlossaryMatcher.In(glossary, unit.SourceText));
            if (fromUnit != unit.UnitId)
            {
                findings.Add(TranslationQualityChecks.Finding("translation.request_reused", WorkerQaSeverities.Info, $"Reuses the translation of unit {fromUnit} in this request."));
            }

            result.Candidates.Add(new WorkerCandidatePatchDto
            {
                UnitId = unit.UnitId,
                SourceFingerprint = unit.SourceFingerprint,
                TargetText = target.Text,
                Source = target.Source,
                Confidence = target.Confidence,
                QaFindings = findings,
            });
        }

        metrics.OutputUnitCount = result.Candidates.Count;
        // Clamped so the total is never reported below the time spent in provider calls.
        metrics.TotalElapsedMs = Math.Max(stopwatch.ElapsedMilliseconds, metrics.ProviderElapsedMs);
        // Provider failure takes precedence; otherwise any warning or blocker needs review, and
        // info findings alone still pass.
        result.Outcome = failure is not null
            ? WorkerOutcomes.ProviderFailed
            : result.Candidates.Any(candidate => candidate.QaFindings.Any(finding => finding.Severity != WorkerQaSeverities.Info))
                ? WorkerOutcomes.NeedsReview
                : WorkerOutcomes.Passed;
        return result;
    }

    /// <summary>
    /// Joins the fields with control-character separators. A unit without a shortening constraint
    /// adds an empty last field, and protected runs keep their order and include their kind.
    /// </summary>
    private static string ReuseKey(WorkerTranslationUnitDto unit) => string.Join(
        '\0',
        unit.SourceText,
        string.Join('\u0001', unit.ProtectedRuns.Select(run => run.Token + '\u0002' + run.Kind)),
        unit.ShorteningConstraint is { } constraint
            ? $"{constraint.ReferenceTargetText}\u0001{constraint.MaxLengthRatio}\u0001{constraint.MaxLineCount}"
            : string.Empty);

    private static string KnowledgeText(
        LoadedTranslationKnowledge knowledge,
        IReadOnlyList<GlossaryMatch> glossary,
        IReadOnlyList<WorkerTranslationUnitDto> batch)
    {
        // Glossary lines are limited to terms whose source appears, ignoring case, in some unit of
        // this batch.
        var terms = glossary.Where(match => batch.Any(unit => unit.SourceText.Contains(match.Rule.SourceText, StringComparison.OrdinalIgnoreCase))).ToArray();
        var builder = new StringBuilder();
        if (terms.Length > 0)
        {
            builder.Append("Glossary (use these target terms):\n");
            foreach (var match in terms)
            {
                builder.Append(match.Rule.SourceText).Append(" => ")
                    .Append(match.Rule.DoNotTranslate ? "(keep unchanged)" : match.Rule.TargetText).Append('\n');
            }
        }

        if (knowledge.PromptText.Length > 0)
        {
            builder.Append('\n').Append(knowledge.PromptText);
        }

        // Trimming removes the leading newline when there is no glossary section; with no terms
        // and no prompt text the result is empty.
        return builder.ToString().Trim();
    }

    private static void AddMetrics(WorkerMetricsDto metrics, ProviderBatchResult batch)
    {
        // A missing value keeps the running total, so a count stays null until some batch reports
        // it: null plus 5 gives 5, and 5 plus null stays 5.
        static long? Sum(long? total, long? value) => value is null ? total : (total ?? 0) + value;
        metrics.ProviderElapsedMs += batch.ElapsedMs;
        metrics.PromptCharacters += batch.PromptCharacters;
        metrics.ResponseCharacters += batch.ResponseCharacters;
        // A batch that gives no request count adds zero.
        metrics.ProviderRequestCount = (metrics.ProviderRequestCount ?? 0) + (batch.RequestCount ?? 0);
        if (batch.TokenUsage is { } usage)
        {
            metrics.PromptTokens = Sum(metrics.PromptTokens, usage.PromptTokens);
            metrics.CompletionTokens = Sum(metrics.CompletionTokens, usage.CompletionTokens);
            metrics.CacheHitTokens = Sum(metrics.CacheHitTokens, usage.CacheHitTokens);
            metrics.CacheMissTokens = Sum(metrics.CacheMissTokens, usage.CacheMissTokens);
            metrics.ReasoningTokens = Sum(metrics.ReasoningTokens, usage.ReasoningTokens);
        }
    }

    private Task WriteFailedAsync(WorkerTranslateRequest request, string code, bool retryable) =>
        WriteEventAsync(new WorkerFailedEvent { ErrorCode = code, Retryable = retryable }, request, WorkerMessageKinds.Failed);

    private Task WriteEventAsync<T>(T value, WorkerTranslateRequest request, string kind)
        where T : WorkerRequestEvent
    {
        value.Kind = kind;
        value.RequestId = request.RequestId;
        value.OperationId = request.OperationId;
        return WriteAsync(value);
    }

    private async Task WriteAsync<T>(T value)
        where T : WorkerMessageIdentity
    {
        value.Protocol = WorkerProtocol.Name;
        value.ProtocolVersion = WorkerProtocol.Version;
        // Waits without a token and writes with CancellationToken.None, so a reply for a canceled
        // request is still written in full.
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await WorkerNdjsonWriter.WriteAsync(output, value, false, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private sealed record ActiveProvider(ITranslationProvider Provider, WorkerRuntimeSettingsDto Settings);

    /// <summary>
    /// Reason is set by a cancel message (or the end of input); a cancellation without one is the
    /// request's deadline.
    /// </summary>
    private sealed class RunningRequest : IDisposable
    {
        private readonly CancellationTokenSource _source = new();

        internal CancellationToken Token => _source.Token;

        internal string? Reason { get; private set; }

        internal void Cancel(string reason)
        {
            // The first reason wins; a later cancel does not overwrite it.
            Reason ??= reason;
            try
            {
                // Disposal can race with a cancel arriving, so a cancel after disposal is ignored.
                _source.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Sets no reason, which is how a deadline cancellation is told apart from a cancel
        /// message.
        /// </summary>
        internal void CancelAfter(TimeSpan delay) => _source.CancelAfter(delay);

        public void Dispose() => _source.Dispose();
    }
}
