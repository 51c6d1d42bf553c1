using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelrenor.Core.Knowledge;

namespace Pelrenor.Core.Translation;

/// <summary>
/// Baidu AI Cloud machine translation (texttrans v1). The API key and secret key buy an access
/// token at the token endpoint; each text goes out as one request and comes back as one
/// trans_result item per line. Baidu applies its own term bases (termIds); the glossary terms of a
/// batch are not sent.
/// </summary>
public sealed class BaiduTranslator : IGlossaryAwareTranslator, IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly string _apiKey;
    private readonly string _secretKey;
    private readonly string _termIds;
    private readonly Uri _tokenEndpoint;
    private readonly Uri _endpoint;
    private string? _accessToken;
    private DateTimeOffset _accessTokenExpiresAt;

    public BaiduTranslator(string apiKey, string secretKey, string termIds, Uri tokenEndpoint, Uri endpoint)
    {
        _apiKey = apiKey;
        _secretKey = secretKey;
        _termIds = termIds ?? string.Empty;
        _tokenEndpoint = tokenEndpoint;
        _endpoint = endpoint;
    }

    public string SourceLabel => "baidu_translator";

    public int BatchSize => 20;

    public async Task<string> TranslateTextAsync(string sourceText, string targetLanguage, CancellationToken cancellationToken = default)
        => (await TranslateBatchAsync([sourceText], targetLanguage, cancellationToken).ConfigureAwait(false))[0];

    public Task<IReadOnlyList<string>> TranslateBatchAsync(IReadOnlyList<string> sourceTexts, string targetLanguage, CancellationToken cancellationToken = default)
        => TranslateBatchWithGlossaryAsync(sourceTexts, "auto", targetLanguage, string.Empty, [], cancellationToken);

    public async Task<IReadOnlyList<string>> TranslateBatchWithGlossaryAsync(
        IReadOnlyList<string> sourceTexts,
        string sourceLanguage,
        string targetLanguage,
        string domain,
        IReadOnlyList<GlossaryEntry> glossaryTerms,
        CancellationToken cancellationToken = default)
    {
        var results = new List<string>(sourceTexts.Count);
        foreach (var text in sourceTexts)
        {
            // Blank texts are not sent; Baidu rejects an empty query.
            results.Add(string.IsNullOrWhiteSpace(text)
                ? text ?? string.Empty
                : await TranslateOneAsync(text, sourceLanguage, targetLanguage, cancellationToken).ConfigureAwait(false));
        }

        return results;
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// A rejected token (error 110/111) is dropped and bought again once.
    /// </summary>
    private async Task<string> TranslateOneAsync(string text, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            if (_accessToken is null || DateTimeOffset.UtcNow >= _accessTokenExpiresAt)
            {
                await RefreshTokenAsync(cancellationToken).ConfigureAwait(false);
            }

            var body = new JsonObject
            {
                ["from"] = ToBaiduLanguage(sourceLanguage),
                ["to"] = ToBaiduLanguage(targetLanguage),
                ["q"] = text,
            };
            if (_termIds.Length > 0)
            {
                body["termIds"] = _termIds;
            }

            var uri = new UriBuilder(_endpoint) { Query = "access_token=" + Uri.EscapeDataString(_accessToken!) }.Uri;
            using var response = await _http.PostAsync(uri, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false);
            var reply = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var root = JsonNode.Parse(reply);
            if (root?["error_code"] is { } errorCode)
            {
                var code = errorCode.GetValueKind() == JsonValueKind.Number ? errorCode.GetValue<long>() : long.Parse(errorCode.GetValue<string>());
                if (code is 110 or 111 && attempt == 0)
                {
                    _accessToken = null;
                    continue;
                }

                throw new InvalidOperationException($"Baidu translation failed: error_code={code}, error_msg={root["error_msg"]}");
            }

            var items = root?["result"]?["trans_result"]?.AsArray()
                ?? throw new InvalidDataException("Baidu translation reply has no result.trans_result.");
            return string.Join("\n", items.Select(static item => item?["dst"]?.GetValue<string>()
                ?? throw new InvalidDataException("Baidu translation item has no dst.")));
        }
    }

    private async Task RefreshTokenAsync(CancellationToken cancellationToken)
    {
        var uri = new UriBuilder(_tokenEndpoint)
        {
            Query = "grant_type=client_credentials&client_id=" + Uri.EscapeDataString(_apiKey) + "&client_secret=" + Uri.EscapeDataString(_secretKey),
        }.Uri;
        using var response = await _http.PostAsync(uri, content: null, cancellationToken).ConfigureAwait(false);
        var reply = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var root = JsonNode.Parse(reply);
        _accessToken = root?["access_token"]?.GetValue<string>() is { Length: > 0 } token
            ? token
            : throw new InvalidOperationException("Baidu token endpoint returned no access_token.");
        // Renewed a minute before Baidu's stated lifetime ends.
        _accessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, (root["expires_in"]?.GetValue<long>() ?? 0) - 60));
    }

    /// <summary>
    /// BCP-47 tags to Baidu codes: "zh-TW" → "cht", "ja" → "jp"; other tags keep their primary
    /// subtag; blank means "auto".
    /// </summary>
    private static string ToBaiduLanguage(string language)
    {
        var tag = (language ?? string.Empty).Trim().ToLowerInvariant();
        if (tag.Length == 0)
        {
            return "auto";
        }

        if (tag is "zh-tw" or "zh-hk" or "zh-hant")
        {
            return "cht";
        }

        return tag.Split('-', '_')[0] switch
        {
            "ja" => "jp",
            "ko" => "kor",
            "fr" => "fra",
            "es" => "spa",
            "ar" => "ara",
            "vi" => "vie",
            var primary => primary,
        };
    }
}
