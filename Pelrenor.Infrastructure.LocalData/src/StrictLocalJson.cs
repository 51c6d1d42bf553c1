/*
 * Holds the single serializer configuration shared by the local data files: snake_case names,
 * case-sensitive matching, indented output and enums written as snake_case strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrenor.Infrastructure.LocalData;

internal static class StrictLocalJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower)
        }
    };
}

public enum CredentialMutationStatus
{
    Changed,
    Unchanged
}

public enum KnowledgeAssetKind
{
    Glossary,
    TranslationMemory,
    ContextMemory
}
