/*
 * Builds a chat client from translator settings and uses it for the repair step.
 * WorkflowChatClientFactory picks the endpoint, key and model. ChatRepairer turns a repair request
 * into one JSON user message, with each unit's glossary and protected tokens from
 * WorkflowChatProtocol's helpers. WorkflowChatProtocol.TranslateAsync sends that message and reads
 * the reply into an id-to-text map. Client failures come out as HttpRequestException, and a
 * malformed reply comes out as InvalidDataException.
 */
using System.ClientModel;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.AI;
using OpenAI;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Translation;

namespace Pelrenor.AgentWorkflow;

/// <summary>
/// The model the settings name: the translator of the "translation" node of pelrenor.p1.json picks
/// its OpenAI-compatible chat completions endpoint, key and model (composia_codex its composia_*
/// values, any other translator the DeepSeek ones).
/// </summary>
internal static class WorkflowChatClientFactory
{
    public static (IChatClient Client, string Model) Create(TranslatorConfig config)
    {
        // The match ignores case, and any other translator value, including null, selects the
        // non-composia endpoint, model and key.
        var composia = string.Equals(config.Translator, "composia_codex", StringComparison.OrdinalIgnoreCase);
        var endpoint = composia ? config.ComposiaEndpoint : config.Endpoint;
        var model = composia ? config.ComposiaModel : config.Model;
        var apiKey = composia ? config.ComposiaApiKey : config.ApiKey;
        // The key is checked before the endpoint is used, so a blank key fails here without
        // building a client.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("模型服务未配置 API Key，请在翻译设置中填写后重试。");
        }

        // The settings hold the full chat completions URL; the client appends that path itself.
        const string completionsPath = "/chat/completions";
        var baseUrl = endpoint.TrimEnd('/');
        // For example, "…/v1/chat/completions/" loses its trailing slash and then the suffix,
        // leaving "…/v1". An endpoint without that suffix is used unchanged as the base.
        if (baseUrl.EndsWith(completionsPath, StringComparison.OrdinalIgnoreCase))
        {
            baseUrl = baseUrl[..^completionsPath.Length];
        }

        var client = new OpenAI.Chat.ChatClient(
            model,
            new ApiKeyCredential(apiKey),
            new OpenAIClientOptions { Endpoint = new Uri(baseUrl) });
        // The model name is returned alongside the client so callers can report which model ran.
        return (client.AsIChatClient(), model);
    }
}

/// <summary>
/// Asks the chat model for a batch of units as {"translations":[{"id","text"}]}. Do-not-translate
/// glossary terms found in a unit go out as its protected_tokens.
/// </summary>
internal static class WorkflowChatProtocol
{
    public static async Task<IReadOnlyDictionary<string, string>> TranslateAsync(
        IChatClient chatClient,
        string systemPrompt,
        JsonObject request,
        CancellationToken cancellationToken)
    {
        ChatResponse response;
        try
        {
            // The request object becomes the only user message, after the system prompt. A low
            // temperature and the JSON response format ask for a parseable object.
            response = await chatClient.GetResponseAsync(
                [
                    new ChatMessage(ChatRole.System, systemPrompt),
                    new ChatMessage(ChatRole.User, request.ToJsonString())
                ],
                new ChatOptions { Temperature = 0.2f, ResponseFormat = ChatResponseFormat.Json },
                cancellationToken).ConfigureAwait(false);
        }
        catch (ClientResultException exception)
        {
            // Shown to TranslationFailureClassifier as the HTTP failure it is.
            throw new HttpRequestException(
                exception.Message,
                exception,
                exception.Status == 0 ? null : (HttpStatusCode)exception.Status);
        }
        catch (AggregateException exception) when (exception.InnerExceptions.All(static inner => inner is ClientResultException or HttpRequestException))
        {
            // The client's own retries ran out without reaching the service.
            throw new HttpRequestException(exception.InnerExceptions[^1].Message, exception);
        }

        var content = response.Text.Trim();
        // Models sometimes wrap the object in a ```json fence.
        if (content.StartsWith("```", StringComparison.Ordinal))
        {
            // For example, "```json\n{…}\n```" loses its backticks and outer whitespace to give
            // "json\n{…}", and the json tag is then cut. JsonNode.Parse accepts the leading
            // newline that remains.
            content = content.Trim('`').Trim();
            content = content.StartsWith("json", StringComparison.OrdinalIgnoreCase) ? content[4..] : content;
        }

        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        // A reply that is not a JSON object, or whose translations member is not an array, throws
        // here. Text that is not JSON throws from JsonNode.Parse.
        var items = (JsonNode.Parse(content) as JsonObject)?["translations"] as JsonArray
                    ?? throw new InvalidDataException("模型返回的结果缺少 translations 数组。");
        foreach (var item in items)
        {
            // Each entry needs string id and text values, so a numeric id, a null entry or a
            // missing field rejects the whole reply. A repeated id fails TryAdd and also throws.
            if (item?["id"] is not JsonValue idValue || !idValue.TryGetValue<string>(out var id)
                || item["text"] is not JsonValue textValue || !textValue.TryGetValue<string>(out var text)
                || !texts.TryAdd(id, text))
            {
                throw new InvalidDataException("模型返回的译文条目无效：" + item?.ToJsonString());
            }
        }

        return texts;
    }

    /// <summary>
    /// A term is included only when it is marked do-not-translate and its source text occurs in the
    /// unit text, matched case-sensitively.
    /// </summary>
    public static JsonArray ProtectedTokens(string text, IEnumerable<GlossaryEntry> terms)
        => new(terms
            .Where(term => term.DoNotTranslate && text.Contains(term.SourceText, StringComparison.Ordinal))
            .Select(term => (JsonNode?)term.SourceText)
            .Distinct()
            .ToArray());

    /// <summary>
    /// Every term is sent, including do-not-translate ones, with its flag and in input order.
    /// </summary>
    public static JsonArray Glossary(IEnumerable<GlossaryEntry> terms)
        => new(terms
            .Select(term => (JsonNode?)new JsonObject
            {
                ["source"] = term.SourceText,
                ["target"] = term.TargetText,
                ["do_not_translate"] = term.DoNotTranslate
            })
            .ToArray());
}

/// <summary>
/// Repair step: sends only the failing units with their current translation, the findings to fix
/// and their glossary terms. Missing or blank answers are left to the steps' response check.
/// </summary>
internal sealed class ChatRepairer : ITranslationRepairer
{
    /// <summary>
    /// The answer shape named here must match what TranslateAsync parses: a translations array of
    /// id and text strings.
    /// </summary>
    private const string SystemPrompt =
        "You correct translations of CAD drawing text that failed quality checks. For every unit, fix the issues " +
        "listed for its current_translation and change nothing else. Answer with one JSON object " +
        "{\"translations\":[{\"id\":\"<unit id>\",\"text\":\"<corrected translation>\"}]} that names every unit id exactly once. " +
        "Copy every token in protected_tokens and every CAD format token such as ⟨F1⟩ unchanged, " +
        "and use the glossary target for every glossary term.";

    private readonly IChatClient _chatClient;

    public ChatRepairer(IChatClient chatClient)
    {
        _chatClient = chatClient;
    }

    /// <summary>
    /// Repaired units get this label as their TranslationSource.
    /// </summary>
    public string SourceLabel => "agent_workflow_repair";

    public Task<IReadOnlyDictionary<string, string>> RepairAsync(
        TranslationRepairRequest request,
        CancellationToken cancellationToken = default)
    {
        // Units keep the order of request.Items, and repair_round is passed through unchanged.
        var message = new JsonObject
        {
            ["source_language"] = request.SourceLanguage,
            ["target_language"] = request.TargetLanguage,
            ["domain"] = request.Domain,
            ["repair_round"] = request.RepairRound,
            ["units"] = new JsonArray(request.Items.Select(item => (JsonNode?)new JsonObject
            {
                // The text field carries item.SourceText. Protected tokens are found in that same
                // text, so they match what the model sees.
                ["id"] = item.UnitId,
                ["text"] = item.SourceText,
                ["current_translation"] = item.CurrentTargetText,
                ["issues"] = new JsonArray(item.Findings.Select(finding => (JsonNode?)new JsonObject
                {
                    ["code"] = finding.Code,
                    ["severity"] = finding.Severity,
                    ["message"] = finding.Message
                }).ToArray()),
                ["glossary"] = WorkflowChatProtocol.Glossary(item.GlossaryTerms),
                ["protected_tokens"] = WorkflowChatProtocol.ProtectedTokens(item.SourceText, item.GlossaryTerms)
            }).ToArray())
        };
        // The task is returned without awaiting, so transport and parse failures surface to
        // whoever awaits it.
        return WorkflowChatProtocol.TranslateAsync(
            _chatClient,
            SystemPrompt,
            message,
            cancellationToken);
    }
}
