using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Pelrenor.Core.Translation;

/// <summary>
/// The "translation" node of pelrenor.p1.json. Names are fixed snake_case, so the record reads and
/// writes the same keys under any serializer options. Endpoints and keys are settings: the
/// translators reach a provider only through them.
/// </summary>
[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record TranslatorConfig
{
    public static TranslatorConfig Default { get; } = new();

    /// <summary>
    /// One of mock, deepseek, composia_codex, azure_translator, baidu_translator.
    /// </summary>
    [JsonPropertyName("translator")]
    public string Translator { get; init; } = "mock";

    [JsonPropertyName("source_language")]
    public string SourceLanguage { get; init; } = "zh";

    [JsonPropertyName("target_language")]
    public string TargetLanguage { get; init; } = "en";

    /// <summary>
    /// DeepSeek (OpenAI-compatible chat completions) endpoint, key and model.
    /// </summary>
    [JsonPropertyName("endpoint")]
    public string Endpoint { get; init; } = "https://api.deepseek.com/chat/completions";

    [JsonPropertyName("api_key")]
    public string ApiKey { get; init; } = string.Empty;

    [JsonPropertyName("model")]
    public string Model { get; init; } = "deepseek-flash";

    [JsonPropertyName("composia_endpoint")]
    public string ComposiaEndpoint { get; init; } = "https://carpool.composiastack.com/v1/chat/completions";

    [JsonPropertyName("composia_api_key")]
    public string ComposiaApiKey { get; init; } = string.Empty;

    [JsonPropertyName("composia_model")]
    public string ComposiaModel { get; init; } = "gpt-5.6-sol";

    /// <summary>
    /// Baidu AI Cloud machine translation: the API key and secret key buy an access token at the
    /// token endpoint; term ids name the custom term bases the translate endpoint applies.
    /// </summary>
    [JsonPropertyName("baidu_api_key")]
    public string BaiduApiKey { get; init; } = string.Empty;

    [JsonPropertyName("baidu_secret_key")]
    public string BaiduSecretKey { get; init; } = string.Empty;

    [JsonPropertyName("baidu_term_ids")]
    public string BaiduTermIds { get; init; } = string.Empty;

    [JsonPropertyName("baidu_token_endpoint")]
    public string BaiduTokenEndpoint { get; init; } = "https://aip.baidubce.com/oauth/2.0/token";

    [JsonPropertyName("baidu_endpoint")]
    public string BaiduEndpoint { get; init; } = "https://aip.baidubce.com/rpc/2.0/mt/texttrans/v1";

    [JsonPropertyName("quick_translation")]
    public QuickTranslationSettings QuickTranslation { get; init; } = new();

    /// <summary>
    /// The configured term ids as Baidu takes them: trimmed, de-duplicated, comma-separated
    /// ("a; b,a" gives "a,b"); empty when none are set.
    /// </summary>
    public string ResolveBaiduTermIds()
        => string.Join(",", (BaiduTermIds ?? string.Empty)
            .Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.Ordinal));

    public TranslatorConfig WithTranslator(string translator)
        => this with { Translator = translator.Trim().ToLowerInvariant() };

    /// <summary>
    /// Reads the "translation" node of a P1 config file. A missing file or node gives Default;
    /// keys match case-insensitively and missing keys keep their defaults.
    /// </summary>
    public static TranslatorConfig LoadFromP1Config(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return Default;
        }

        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
            ?? throw new JsonException($"Pelrenor 配置根节点必须是 JSON 对象：{path}");
        return root["translation"] is JsonObject translation
            ? translation.Deserialize<TranslatorConfig>(ReadOptions) ?? Default
            : Default;
    }

    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
}

[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record QuickTranslationSettings
{
    [JsonPropertyName("configured")]
    public bool Configured { get; init; }

    [JsonPropertyName("source_language")]
    public string SourceLanguage { get; init; } = "zh";

    [JsonPropertyName("target_language")]
    public string TargetLanguage { get; init; } = "en";
}
