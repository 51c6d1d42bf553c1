// Stand-in for the translation provider HTTP services, which cannot be reached here: DeepSeek and
// Composia chat completions (POST /chat/completions, /v1/chat/completions, OpenAI style) and Baidu
// AI Cloud machine translation (POST /oauth/2.0/token, POST /rpc/2.0/mt/texttrans/v1). It is not the
// real service: it answers each request from its content with a deterministic pseudo-translation
// ("[<target>] " plus each word reversed, every protected token such as ⟨F1⟩ kept as is), checks the
// keys it was started with and answers bad requests with the services' error shapes.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Pelrenor.Stubs.ProviderServer;

public sealed class ProviderStandIn : IDisposable
{
    private static readonly Regex CadToken = new(@"⟨[A-Z]\d+⟩", RegexOptions.CultureInvariant);
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _baiduTokens = new(StringComparer.Ordinal);
    private readonly string _apiKey;
    private readonly string _baiduApiKey;
    private readonly string _baiduSecretKey;
    private readonly Task _loop;

    public ProviderStandIn(int port, string apiKey, string baiduApiKey, string baiduSecretKey)
    {
        _apiKey = apiKey;
        _baiduApiKey = baiduApiKey;
        _baiduSecretKey = baiduSecretKey;
        Origin = new Uri($"http://127.0.0.1:{port}");
        _listener.Prefixes.Add(Origin.ToString());
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    public Uri Origin { get; }

    /// <summary>
    /// A stand-in on a free 127.0.0.1 port that takes <paramref name="key"/> as its chat and both
    /// Baidu keys.
    /// </summary>
    public static ProviderStandIn OnFreePort(string key)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new ProviderStandIn(port, key, key, key);
    }

    /// <summary>
    /// Seconds a Baidu access token lives.
    /// </summary>
    private const long BaiduTokenLifetimeSeconds = 2_592_000;

    public Action<string>? Log { get; set; }

    public void Dispose()
    {
        _listener.Close();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        int status;
        JsonNode body;
        try
        {
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                text = await reader.ReadToEndAsync();
            }

            var path = request.Url!.AbsolutePath;
            (status, body) = request.HttpMethod != "POST"
                ? (404, OpenAiError("Not found.", "not_found"))
                : path is "/chat/completions" or "/v1/chat/completions"
                    ? ChatCompletions(request.Headers["Authorization"], text)
                    : path == "/oauth/2.0/token"
                        ? BaiduToken(request.QueryString["grant_type"], request.QueryString["client_id"], request.QueryString["client_secret"])
                        : path == "/rpc/2.0/mt/texttrans/v1"
                            ? BaiduTranslate(request.QueryString["access_token"], text)
                            : (404, OpenAiError("Not found.", "not_found"));
        }
        catch (Exception exception)
        {
            (status, body) = (500, OpenAiError(exception.GetType().Name, "server_error"));
        }

        Log?.Invoke($"{request.HttpMethod} {request.Url!.AbsolutePath} {status}");
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        try
        {
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
        catch (Exception exception) when (exception is HttpListenerException or IOException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// The last user message is either the worker's or the agent workflow repairer's JSON ({"target_language",
    /// "units":[{"id","text","protected_tokens"}]}), answered with {"translations":[{"id","text"}]}, Core's JSON
    /// with "units" keyed by id, answered with {"translations":{"id":"text"}}, or plain text,
    /// answered with its pseudo-translation line by line. Usage counts one token per character.
    /// </summary>
    private (int, JsonNode) ChatCompletions(string? authorization, string text)
    {
        if (authorization != "Bearer " + _apiKey)
        {
            return (401, OpenAiError("Incorrect API key provided.", "invalid_api_key"));
        }

        JsonNode? request;
        try
        {
            request = JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return (400, OpenAiError("The request body is not valid JSON.", "invalid_request_error"));
        }

        // Any non-blank model name is accepted and echoed back, whereas DeepSeek rejects a model
        // it does not serve. Other request fields such as stream, temperature or max_tokens are
        // ignored here, so the answer is always one JSON body with finish_reason "stop". It is
        // never a server-sent event stream and is never cut short at a token limit.
        var model = request?["model"] is JsonValue modelValue && modelValue.TryGetValue<string>(out var m) ? m : null;
        var messages = request?["messages"] as JsonArray;
        if (string.IsNullOrWhiteSpace(model) || messages is null || messages.Count == 0)
        {
            return (400, OpenAiError("model and a non-empty messages array are required.", "invalid_request_error"));
        }

        var contents = new List<(string Role, string Content)>();
        foreach (var message in messages)
        {
            var role = message?["role"] is JsonValue r && r.TryGetValue<string>(out var roleText) ? roleText : null;
            var content = message?["content"] switch
            {
                JsonValue value when value.TryGetValue<string>(out var plain) => plain,
                JsonArray parts => string.Concat(parts.Select(part => part?["text"]?.GetValue<string>() ?? string.Empty)),
                _ => null,
            };
            if (role is null || content is null)
            {
                return (400, OpenAiError("Every message needs a role and a content.", "invalid_request_error"));
            }

            contents.Add((role, content));
        }

        var user = contents.LastOrDefault(message => message.Role == "user").Content;
        if (user is null)
        {
            return (400, OpenAiError("No user message.", "invalid_request_error"));
        }

        string answer;
        JsonNode? units = null;
        try
        {
            units = JsonNode.Parse(user)?["units"];
        }
        catch (JsonException)
        {
        }

        if (units is JsonArray unitArray)
        {
            var target = JsonNode.Parse(user)?["target_language"]?.GetValue<string>() ?? "en";
            var translations = new JsonArray();
            foreach (var unit in unitArray)
            {
                var tokens = (unit?["protected_tokens"] as JsonArray)?.Select(token => token!.GetValue<string>()).ToArray() ?? [];
                translations.Add(new JsonObject
                {
                    ["id"] = unit?["id"]?.GetValue<string>(),
                    ["text"] = PseudoTranslate(unit?["text"]?.GetValue<string>() ?? string.Empty, target, tokens),
                });
            }

            answer = new JsonObject { ["translations"] = translations }.ToJsonString();
        }
        else if (units is JsonObject unitMap)
        {
            // Core's sidecar translator sends {"units": {"<id>": "<text>"}} and reads the same shape back.
            var target = JsonNode.Parse(user)?["target_language"]?.GetValue<string>() ?? "en";
            var translations = new JsonObject();
            foreach (var (id, unitText) in unitMap)
            {
                translations[id] = PseudoTranslate(unitText?.GetValue<string>() ?? string.Empty, target, []);
            }

            answer = new JsonObject { ["translations"] = translations }.ToJsonString();
        }
        else
        {
            answer = PseudoTranslate(user, "en", []);
        }

        var promptTokens = contents.Sum(message => message.Content.Length);
        // DeepSeek gives each completion a fresh id and reports prompt tokens served from its
        // context cache. Here the id is the first 24 hex digits of the request body's SHA-256, so
        // identical requests get identical ids. prompt_cache_hit_tokens is always 0, with every
        // prompt character counted as a miss.
        return (200, new JsonObject
        {
            ["id"] = "chatcmpl-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..24].ToLowerInvariant(),
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
                ["finish_reason"] = "stop",
            }),
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = promptTokens,
                ["completion_tokens"] = answer.Length,
                ["total_tokens"] = promptTokens + answer.Length,
                ["prompt_cache_hit_tokens"] = 0,
                ["prompt_cache_miss_tokens"] = promptTokens,
            },
        });
    }

    private (int, JsonNode) BaiduToken(string? grantType, string? clientId, string? clientSecret)
    {
        if (grantType != "client_credentials")
        {
            return (400, new JsonObject { ["error"] = "unsupported_grant_type", ["error_description"] = "The authorization grant type is not supported" });
        }

        if (clientId != _baiduApiKey)
        {
            return (401, new JsonObject { ["error"] = "invalid_client", ["error_description"] = "unknown client id" });
        }

        if (clientSecret != _baiduSecretKey)
        {
            return (401, new JsonObject { ["error"] = "invalid_client", ["error_description"] = "Client authentication failed" });
        }

        var token = "24." + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _baiduTokens[token] = DateTimeOffset.UtcNow.AddSeconds(BaiduTokenLifetimeSeconds);
        return (200, new JsonObject
        {
            ["access_token"] = token,
            ["expires_in"] = BaiduTokenLifetimeSeconds,
            ["scope"] = "brain_mt",
        });
    }

    /// <summary>
    /// Like the real API, errors come back with HTTP 200 and error_code/error_msg; each non-blank
    /// line of q gives one trans_result item.
    /// </summary>
    private (int, JsonNode) BaiduTranslate(string? accessToken, string text)
    {
        if (accessToken is null || !_baiduTokens.TryGetValue(accessToken, out var expiresAt) || expiresAt <= DateTimeOffset.UtcNow)
        {
            return (200, BaiduError(110, "Access token invalid or no longer valid"));
        }

        JsonNode? request;
        try
        {
            request = JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return (200, BaiduError(282004, "invalid parameter(s)"));
        }

        // from is echoed exactly as sent. Given "auto", the Baidu service reports the detected
        // source language in result.from, which this stub never does.
        var from = request?["from"] is JsonValue f && f.TryGetValue<string>(out var fromText) ? fromText : null;
        var to = request?["to"] is JsonValue t && t.TryGetValue<string>(out var toText) ? toText : null;
        var q = request?["q"] is JsonValue qv && qv.TryGetValue<string>(out var qText) ? qText : null;
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to) || string.IsNullOrWhiteSpace(q) || q.Length > 6_000)
        {
            return (200, BaiduError(282004, "invalid parameter(s)"));
        }

        var results = new JsonArray();
        foreach (var line in q.Split('\n').Where(line => !string.IsNullOrWhiteSpace(line)))
        {
            results.Add(new JsonObject { ["src"] = line, ["dst"] = PseudoTranslate(line, to, []) });
        }

        return (200, new JsonObject
        {
            ["log_id"] = BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(q)), 0) & long.MaxValue,
            ["result"] = new JsonObject { ["from"] = from, ["to"] = to, ["trans_result"] = results },
        });
    }

    /// <summary>
    /// Each non-blank line becomes "[target] " plus its words with their characters reversed; the
    /// given protected tokens and CAD tokens (⟨F1⟩, ⟨G2⟩ …) stay untouched.
    /// </summary>
    public static string PseudoTranslate(string text, string target, IReadOnlyCollection<string> protectedTokens)
    {
        var pattern = string.Join('|', protectedTokens.Where(token => token.Length > 0).Select(Regex.Escape).Append(CadToken.ToString()));
        return string.Join('\n', text.Split('\n').Select(line => string.IsNullOrWhiteSpace(line)
            ? line
            : $"[{target}] " + string.Concat(Regex.Split(line, "(" + pattern + ")").Select((part, index) => index % 2 == 1
                ? part
                : Regex.Replace(part, @"[^\s]+", word => new string(word.Value.Reverse().ToArray()))))));
    }

    private static JsonObject OpenAiError(string message, string code) => new()
    {
        ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error", ["code"] = code },
    };

    private static JsonObject BaiduError(int code, string message) => new()
    {
        ["error_code"] = code,
        ["error_msg"] = message,
    };
}
