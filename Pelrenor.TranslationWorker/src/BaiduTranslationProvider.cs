using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelrenor.Contracts.TranslationWorker;

namespace Pelrenor.TranslationWorker;

/// <summary>
/// Baidu AI Cloud machine translation (texttrans v1). The API key and secret key buy an access
/// token from the OAuth endpoint; the units' lines go out newline-joined in "q" and come back as
/// one trans_result item per non-blank line.
/// </summary>
internal sealed class BaiduTranslationProvider : ITranslationProvider
{
    /// <summary>
    /// A single unit longer than this still goes out, alone in its own request, since Chunk only
    /// starts a new chunk when the current one is non-empty.
    /// </summary>
    private const int MaxQueryCharacters = 6_000;
    private static readonly Uri DefaultTokenEndpoint = new("https://aip.baidubce.com/oauth/2.0/token");
    private static readonly Uri DefaultTranslateEndpoint = new("https://aip.baidubce.com/rpc/2.0/mt/texttrans/v1");

    private readonly HttpClient _http;
    private readonly Uri _tokenEndpoint;
    private readonly Uri _translateEndpoint;
    private readonly string _apiKey;
    private readonly string _secretKey;
    private readonly int _maximumUnitsPerRequest;
    private string? _accessToken;
    private DateTimeOffset _accessTokenExpiresAt;

    internal BaiduTranslationProvider(string apiKey, string secretKey, int timeoutSeconds, int maximumUnitsPerRequest)
    {
        _apiKey = apiKey;
        _secretKey = secretKey;
        // Values below 1 become 1, so every request carries at least one unit.
        _maximumUnitsPerRequest = Math.Max(1, maximumUnitsPerRequest);
        _tokenEndpoint = ProviderEndpoints.Resolve(DefaultTokenEndpoint);
        _translateEndpoint = ProviderEndpoints.Resolve(DefaultTranslateEndpoint);
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
    }

    public string ProviderId => "baidu";

    public string? Model => null;

    public async Task<ProviderBatchResult> TranslateAsync(ProviderBatchRequest request, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var translations = new List<ProviderTranslation>(request.Units.Count);
        int promptCharacters = 0, responseCharacters = 0, requestCount = 0;
        foreach (var chunk in Chunk(request))
        {
            // Splitting on '\n' and dropping blank lines must stay the same as in the rebuild loop
            // below, or the results would be matched to the wrong lines.
            var lines = chunk.SelectMany(unit => unit.SourceText.Split('\n')).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
            var query = string.Join('\n', lines);
            promptCharacters += query.Length;
            var (results, failure, characters, calls) = await TranslateLinesAsync(request, query, cancellationToken).ConfigureAwait(false);
            responseCharacters += characters;
            requestCount += calls;
            // The count check keeps results[next++] below in range; a shorter or longer
            // trans_result fails the batch as a retryable invalid_response.
            if (failure is null && results!.Count != lines.Length)
            {
                failure = new ProviderFailure("invalid_response", true, 200);
            }

            if (failure is not null)
            {
                return ProviderBatchResult.Failed(failure, stopwatch.ElapsedMilliseconds, promptCharacters, responseCharacters, requestCount: requestCount);
            }

            // Lines come back in order; blank source lines were not sent and stay as they were.
            var next = 0;
            foreach (var unit in chunk)
            {
                // next runs on across all units of the chunk, because the whole chunk went out as
                // one newline-joined query.
                var target = unit.SourceText.Split('\n')
                    .Select(line => string.IsNullOrWhiteSpace(line) ? line : results![next++]);
                translations.Add(new ProviderTranslation(unit.UnitId, string.Join('\n', target)));
            }
        }

        return new ProviderBatchResult(translations, null, stopwatch.ElapsedMilliseconds, promptCharacters, responseCharacters, RequestCount: requestCount);
    }

    private IEnumerable<IReadOnlyList<WorkerTranslationUnitDto>> Chunk(ProviderBatchRequest request)
    {
        var chunk = new List<WorkerTranslationUnitDto>();
        var characters = 0;
        foreach (var unit in request.Units)
        {
            // Each unit counts its length plus one for the joining newline: three 1,999-character
            // units fill 6,000 exactly, so a fourth unit starts a new chunk.
            if (chunk.Count > 0 &&
                (chunk.Count == _maximumUnitsPerRequest || characters + unit.SourceText.Length + 1 > MaxQueryCharacters))
            {
                yield return chunk;
                chunk = [];
                characters = 0;
            }

            chunk.Add(unit);
            characters += unit.SourceText.Length + 1;
        }

        if (chunk.Count > 0)
        {
            yield return chunk;
        }
    }

    /// <summary>
    /// A rejected token (error 110/111) is dropped and bought again once.
    /// </summary>
    private async Task<(IReadOnlyList<string>? Results, ProviderFailure? Failure, int ResponseCharacters, int Calls)> TranslateLinesAsync(
        ProviderBatchRequest request,
        string query,
        CancellationToken cancellationToken)
    {
        var calls = 0;
        var responseCharacters = 0;
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                // A token refresh counts as a call, so requestCount includes token purchases.
                if (_accessToken is null || DateTimeOffset.UtcNow >= _accessTokenExpiresAt)
                {
                    calls++;
                    var tokenFailure = await RefreshTokenAsync(cancellationToken).ConfigureAwait(false);
                    if (tokenFailure is not null)
                    {
                        return (null, tokenFailure, responseCharacters, calls);
                    }
                }

                var body = new JsonObject
                {
                    ["from"] = ToBaiduLanguage(request.SourceLanguage),
                    ["to"] = ToBaiduLanguage(request.TargetLanguage),
                    ["q"] = query,
                };
                // The token travels in the query string and is escaped because it may hold
                // reserved characters.
                var uri = new UriBuilder(_translateEndpoint) { Query = "access_token=" + Uri.EscapeDataString(_accessToken!) }.Uri;
                calls++;
                using var response = await _http.PostAsync(
                    uri,
                    new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
                    cancellationToken).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                responseCharacters += text.Length;
                if (!response.IsSuccessStatusCode)
                {
                    return (null, ProviderEndpoints.HttpFailure((int)response.StatusCode), responseCharacters, calls);
                }

                var root = JsonNode.Parse(text);
                if (root?["error_code"] is { } errorCode)
                {
                    // error_code may arrive as a number or as a string; a non-numeric string makes
                    // long.Parse throw FormatException, which ends as invalid_response.
                    var code = errorCode.GetValueKind() == JsonValueKind.Number ? errorCode.GetValue<long>() : long.Parse(errorCode.GetValue<string>());
                    // Only the first attempt retries, so the loop runs at most twice; a second
                    // rejection falls through to "authentication".
                    if (code is 110 or 111 && attempt == 0)
                    {
                        // Clearing the token makes the next iteration buy a new one before posting
                        // again.
                        _accessToken = null;
                        continue;
                    }

                    return (null, code switch
                    {
                        110 or 111 or 6 or 14 => new ProviderFailure("authentication", false, 200),
                        4 or 18 or 17 => new ProviderFailure("rate_limited", true, 200),
                        1 or 2 or 282000 => new ProviderFailure("server_error", true, 200),
                        _ => new ProviderFailure("request_rejected", false, 200),
                    }, responseCharacters, calls);
                }

                var items = root?["result"]?["trans_result"]?.AsArray();
                if (items is null || items.Any(item => item?["dst"] is null))
                {
                    return (null, new ProviderFailure("invalid_response", true, 200), responseCharacters, calls);
                }

                return (items.Select(item => item!["dst"]!.GetValue<string>()).ToArray(), null, responseCharacters, calls);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (null, new ProviderFailure("timeout", true), responseCharacters, calls);
        }
        catch (HttpRequestException)
        {
            return (null, new ProviderFailure("network", true), responseCharacters, calls);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            return (null, new ProviderFailure("invalid_response", true, 200), responseCharacters, calls);
        }
    }

    private async Task<ProviderFailure?> RefreshTokenAsync(CancellationToken cancellationToken)
    {
        var uri = new UriBuilder(_tokenEndpoint)
        {
            Query = "grant_type=client_credentials&client_id=" + Uri.EscapeDataString(_apiKey) +
                "&client_secret=" + Uri.EscapeDataString(_secretKey),
        }.Uri;
        using var response = await _http.PostAsync(uri, content: null, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return ProviderEndpoints.HttpFailure((int)response.StatusCode);
        }

        var root = JsonNode.Parse(text);
        var token = root?["access_token"]?.GetValue<string>();
        if (string.IsNullOrEmpty(token))
        {
            return new ProviderFailure("authentication", false, 200);
        }

        // The token is renewed a minute before Baidu's stated lifetime ends.
        var lifetime = root?["expires_in"]?.GetValue<long>() ?? 0;
        _accessToken = token;
        // For example, expires_in 2592000 gives renewal after 2591940 seconds; lifetimes under 60
        // seconds clamp to 0.
        _accessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, lifetime - 60));
        return null;
    }

    /// <summary>
    /// BCP-47 tags to Baidu codes: "zh-CN" → "zh", "zh-TW" → "cht", "ja" → "jp"; other tags keep
    /// their primary subtag.
    /// </summary>
    private static string ToBaiduLanguage(string language)
    {
        var tag = language.Trim().ToLowerInvariant();
        // Traditional Chinese tags are checked before splitting, because the split alone would
        // turn them into "zh".
        if (tag is "zh-tw" or "zh-hk" or "zh-hant")
        {
            return "cht";
        }

        // Both '-' and '_' separate subtags, so "pt_BR" and "pt-BR" both give "pt".
        var primary = tag.Split('-', '_')[0];
        return primary switch
        {
            "ja" => "jp",
            "ko" => "kor",
            "fr" => "fra",
            "es" => "spa",
            "ar" => "ara",
            "vi" => "vie",
            _ => primary,
        };
    }
}
