/*
 * Builds the translation provider chosen by the settings' ProviderId. A default model is used when
 * none is set, and API keys are read from the credentials map. An unknown id, a disallowed fixture
 * id or a missing key throws WorkerInitializationException with a short code instead of returning
 * a provider.
 */
using System;
using System.Collections.Generic;
using Pelrenor.Contracts.TranslationWorker;

namespace Pelrenor.TranslationWorker;

internal static class TranslationProviderFactory
{
    internal static ITranslationProvider Create(
        WorkerRuntimeSettingsDto settings,
        IReadOnlyDictionary<string, string> credentials,
        bool allowFixtureProvider)
    {
        // Arm order matters: the guarded fixture arm must come before the unguarded one, so a
        // fixture provider is built only when allowFixtureProvider is true and otherwise throws.
        // Both OpenAI-compatible ids share one class and differ only in endpoint, default model
        // and key name.
        return settings.ProviderId switch
        {
            "fixture" when allowFixtureProvider =>
                new FixtureTranslationProvider(ResolveModel(settings.ModelId, "default")),
            "fixture" => throw new WorkerInitializationException("provider.fixture_not_allowed"),
            "deepseek" => new OpenAiCompatibleTranslationProvider(
                "deepseek",
                new Uri("https://api.deepseek.com/chat/completions"),
                ResolveModel(settings.ModelId, "deepseek-flash"),
                RequireCredential(credentials, "deepseek.api_key"),
                settings: settings),
            "composia_codex" => new OpenAiCompatibleTranslationProvider(
                "composia_codex",
                new Uri("https://carpool.composiastack.com/v1/chat/completions"),
                ResolveModel(settings.ModelId, "gpt-5.6-sol"),
                RequireCredential(credentials, "composia.api_key"),
                settings: settings),
            "baidu" => new BaiduTranslationProvider(
                RequireCredential(credentials, "baidu.api_key"),
                RequireCredential(credentials, "baidu.secret_key"),
                settings.RequestTimeoutSeconds,
                maximumUnitsPerRequest: settings.MaxBatchSize),
            _ => throw new WorkerInitializationException("provider.unsupported"),
        };
    }

    private static string RequireCredential(
        IReadOnlyDictionary<string, string> credentials,
        string name)
    {
        // A key that is absent and a key whose value is empty are both rejected; a value of only
        // spaces passes.
        if (!credentials.TryGetValue(name, out var value) || string.IsNullOrEmpty(value))
        {
            throw new WorkerInitializationException("provider.credential_missing");
        }

        return value;
    }

    /// <summary>
    /// For example, " m1 " gives "m1", while null, "" or "   " gives the fallback.
    /// </summary>
    private static string ResolveModel(string modelId, string fallback) =>
        string.IsNullOrWhiteSpace(modelId) ? fallback : modelId.Trim();
}
