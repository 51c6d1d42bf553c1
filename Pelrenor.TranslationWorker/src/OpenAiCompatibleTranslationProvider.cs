using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelrenor.Contracts.TranslationWorker;

namespace Pelrenor.TranslationWorker;

/// <summary>
/// Chat-completions client for DeepSeek and Composia. The units go out as one JSON user message and
/// the model must answer with {"translations":[{"id","text"}]} naming every unit once.
/// </summary>
internal sealed class OpenAiCompatibleTranslationProvider : ITranslationProvider
{
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly string _model;
    private readonly string _apiKey;
    private readonly WorkerRuntimeSettingsDto _settings;

    internal OpenAiCompatibleTranslationProvider(
        string providerId,
        Uri endpoint,
        string model,
        string apiKey,
        WorkerRuntimeSettingsDto settings)
    {
        ProviderId = providerId;
        _endpoint = ProviderEndpoints.Resolve(endpoint);
        _model = model;
        _apiKey = apiKey;
        _settings = settings;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(settings.RequestTimeoutSeconds) };
    }

    public string ProviderId { get; }

    public string? Model => _model;

    public async Task<ProviderBatchResult> TranslateAsync(ProviderBatchRequest request, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var userContent = BuildUserContent(request);
        // The budget counts characters as tokens: MaxInputTokens 8000 with 5,000 characters of
        // user content leaves 3,000 characters of knowledge text.
        var systemContent = BuildSystemContent(request, _settings.MaxInputTokens - userContent.Length);
        var body = new JsonObject
        {
            ["model"] = _model,
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = systemContent },
                new JsonObject { ["role"] = "user", ["content"] = userContent }),
            ["max_tokens"] = _settings.MaxOutputTokens,
            ["response_format"] = new JsonObject { ["type"] = "json_object" },
            ["stream"] = false,
        };
        // The thinking block goes only to DeepSeek; any mode other than "disabled" is also sent
        // verbatim as reasoning_effort.
        if (ProviderId == WorkerProviderIds.DeepSeek)
        {
            body["thinking"] = new JsonObject
            {
                ["type"] = _settings.DeepSeekThinkingMode == "disabled" ? "disabled" : "enabled",
            };
            if (_settings.DeepSeekThinkingMode != "disabled")
            {
                body["reasoning_effort"] = _settings.DeepSeekThinkingMode;
            }
        }

        // Counts only the two message texts, not the surrounding JSON request body.
        var promptCharacters = systemContent.Length + userContent.Length;
        using var message = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        string responseText;
        try
        {
            using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
            responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return ProviderBatchResult.Failed(
                    ProviderEndpoints.HttpFailure((int)response.StatusCode),
                    stopwatch.ElapsedMilliseconds,
                    promptCharacters,
                    responseText.Length,
                    requestCount: 1);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient.Timeout surfaces as a cancellation that the caller did not ask for.
            return ProviderBatchResult.Failed(new ProviderFailure("timeout", true), stopwatch.ElapsedMilliseconds, promptCharacters, requestCount: 1);
        }
        catch (HttpRequestException)
        {
            return ProviderBatchResult.Failed(new ProviderFailure("network", true), stopwatch.ElapsedMilliseconds, promptCharacters, requestCount: 1);
        }

        // Parsing runs only after a success status; its JSON and type errors are caught inside
        // ParseResponse.
        var (translations, content, usage) = ParseResponse(responseText, request);
        if (translations is null)
        {
            // Reported response size is the model's message content, which is empty when the outer
            // JSON itself could not be parsed.
            return ProviderBatchResult.Failed(
                new ProviderFailure("invalid_response", true, 200),
                stopwatch.ElapsedMilliseconds,
                promptCharacters,
                content.Length,
                usage,
                1);
        }

        return new ProviderBatchResult(
            translations,
            null,
            stopwatch.ElapsedMilliseconds,
            promptCharacters,
            content.Length,
            usage,
            1);
    }

    private static string BuildUserContent(ProviderBatchRequest request)
    {
        var units = new JsonArray();
        foreach (var unit in request.Units)
        {
            var item = new JsonObject
            {
                ["id"] = unit.UnitId,
                ["text"] = unit.SourceText,
                ["protected_tokens"] = new JsonArray(unit.ProtectedRuns.Select(run => (JsonNode?)run.Token).ToArray()),
            };
            // Context keys are left out entirely when absent rather than sent as null.
            if (unit.Context.PreviousText is { } previous)
            {
                item["previous_text"] = previous;
            }

            if (unit.Context.NextText is { } next)
            {
                item["next_text"] = next;
            }

            if (unit.ShorteningConstraint is { } constraint)
            {
                item["reference_translation"] = constraint.ReferenceTargetText;
                // Rounds down: a 23-character reference with ratio 0.8 gives max_length 18.
                item["max_length"] = (int)Math.Floor(constraint.ReferenceTargetText.Length * constraint.MaxLengthRatio);
                item["max_lines"] = constraint.MaxLineCount;
            }

            units.Add(item);
        }

        return new JsonObject
        {
            ["source_language"] = request.SourceLanguage,
            ["target_language"] = request.TargetLanguage,
            ["domain"] = request.Domain,
            ["intent"] = request.Intent,
            ["units"] = units,
        }.ToJsonString();
    }

    /// <summary>
    /// Knowledge text is cut to the room MaxInputTokens leaves after the units, counting one token
    /// per character.
    /// </summary>
    private static string BuildSystemContent(ProviderBatchRequest request, int knowledgeBudget)
    {
        var builder = new StringBuilder()
            .Append("You translate CAD drawing text from ").Append(request.SourceLanguage)
            .Append(" to ").Append(request.TargetLanguage)
            .Append(" for the domain \"").Append(request.Domain).Append("\".\n")
            .Append("Answer with one JSON object {\"translations\":[{\"id\":\"<unit id>\",\"text\":\"<translation>\"}]} ")
            .Append("that names every unit id exactly once.\n")
            .Append("Copy every token in protected_tokens into the translation exactly once and unchanged. ")
            .Append("Keep the line breaks of the source text. previous_text and next_text are context only.\n");
        if (request.Intent == WorkerTranslationIntents.ShortenForLayout)
        {
            builder.Append("Shorten reference_translation so it keeps its meaning within max_length characters and max_lines lines.\n");
        }

        var knowledge = request.KnowledgeText;
        // A negative budget (user content already over MaxInputTokens) clamps to 0 and drops all
        // knowledge text; slicing with a negative bound would throw.
        if (knowledge.Length > Math.Max(0, knowledgeBudget))
        {
            knowledge = knowledge[..Math.Max(0, knowledgeBudget)];
        }

        if (knowledge.Length > 0)
        {
            builder.Append('\n').Append(knowledge);
        }

        return builder.ToString();
    }

    private static (IReadOnlyList<ProviderTranslation>? Translations, string Content, ProviderTokenUsage? Usage) ParseResponse(
        string responseText,
        ProviderBatchRequest request)
    {
        try
        {
            var root = JsonNode.Parse(responseText);
            var usage = ReadUsage(root?["usage"]);
            // Missing content becomes an empty string, which JsonNode.Parse rejects, so the batch
            // fails as invalid_response without usage.
            var content = root?["choices"]?[0]?["message"]?["content"]?.GetValue<string>() ?? string.Empty;
            var items = JsonNode.Parse(content)?["translations"]?.AsArray();
            if (items is null)
            {
                return (null, content, usage);
            }

            var texts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                var id = item?["id"]?.GetValue<string>();
                var text = item?["text"]?.GetValue<string>();
                // A missing id or text, a non-string value or a repeated id fails the whole batch
                // rather than keeping a partial answer.
                if (id is null || text is null || !texts.TryAdd(id, text))
                {
                    return (null, content, usage);
                }
            }

            // Every unit must come back, and nothing else.
            if (texts.Count != request.Units.Count || request.Units.Any(unit => !texts.ContainsKey(unit.UnitId)))
            {
                return (null, content, usage);
            }

            // Results follow the request's unit order, not the order the model answered in.
            return (request.Units.Select(unit => new ProviderTranslation(unit.UnitId, texts[unit.UnitId])).ToArray(), content, usage);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            return (null, string.Empty, null);
        }
    }

    /// <summary>
    /// DeepSeek reports prompt_cache_hit_tokens / prompt_cache_miss_tokens; OpenAI-style services
    /// report prompt_tokens_details.cached_tokens, from which the miss count follows.
    /// </summary>
    private static ProviderTokenUsage? ReadUsage(JsonNode? usage)
    {
        if (usage is null)
        {
            return null;
        }

        // Non-numeric or absent values read as null instead of throwing.
        long? Read(JsonNode? node) => node is JsonValue value && value.TryGetValue<long>(out var number) ? number : null;
        var prompt = Read(usage["prompt_tokens"]);
        var hit = Read(usage["prompt_cache_hit_tokens"]) ?? Read(usage["prompt_tokens_details"]?["cached_tokens"]);
        // With prompt_tokens 1200 and cached_tokens 1000 the miss count is 200; without both
        // numbers it stays null.
        var miss = Read(usage["prompt_cache_miss_tokens"]) ?? (hit is not null && prompt is not null ? prompt - hit : null);
        return new ProviderTokenUsage(
            prompt,
            Read(usage["completion_tokens"]),
            hit,
            miss,
            Read(usage["completion_tokens_details"]?["reasoning_tokens"]));
    }
}
