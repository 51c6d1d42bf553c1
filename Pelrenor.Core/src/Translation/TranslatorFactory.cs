namespace Pelrenor.Core.Translation;

public static class TranslatorFactory
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(TranslatorFactory));

    private static readonly DeepSeekExecutionSettings RemoteSettings = new(
        Temperature: 0.2,
        MaxTokens: 4096,
        BatchSize: 20,
        TimeoutSeconds: 60,
        TopP: 1.0,
        FrequencyPenalty: 0.0);

    /// <summary>
    /// Builds the configured translator. A remote translator without an API key falls back to the
    /// mock translator; a translator id this library cannot build throws NotSupportedException,
    /// and a malformed endpoint UriFormatException.
    /// </summary>
    public static ITranslator CreateFallback(TranslatorConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return (config.Translator ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "" or "mock" => new MockTranslator(),
            "deepseek" => CreateRemote("deepseek", config.Endpoint, config.Model, config.ApiKey),
            "composia_codex" => CreateRemote("composia_codex", config.ComposiaEndpoint, config.ComposiaModel, config.ComposiaApiKey),
            "baidu_translator" => (ITranslator?)TryCreateBaidu(config) ?? CreateRemote("baidu_translator", config.BaiduEndpoint, string.Empty, string.Empty),
            var other => throw new NotSupportedException($"Translator '{other}' is not available in this build.")
        };
    }

    /// <summary>
    /// The Baidu translator, or null when its API key or secret key is not configured.
    /// </summary>
    public static BaiduTranslator? TryCreateBaidu(TranslatorConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (string.IsNullOrWhiteSpace(config.BaiduApiKey) || string.IsNullOrWhiteSpace(config.BaiduSecretKey))
        {
            return null;
        }

        return new BaiduTranslator(
            config.BaiduApiKey.Trim(),
            config.BaiduSecretKey.Trim(),
            config.ResolveBaiduTermIds(),
            new Uri(config.BaiduTokenEndpoint),
            new Uri(config.BaiduEndpoint));
    }

    private static ITranslator CreateRemote(string translator, string endpoint, string model, string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Log.Warning("Translator {Translator} has no API key configured; falling back to the mock translator", translator);
            return new MockTranslator();
        }

        return new OpenAiCompatibleTranslator(translator, new Uri(endpoint), model, apiKey, RemoteSettings);
    }
}
