using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrenor.Contracts.Local;

/// <summary>
/// The one set of JSON options both ends of the local pipe use. Names are snake_case lower
/// ("ExpectedRevision" is "expected_revision"), nulls are left out, and unknown members are
/// ignored here; callers that must refuse them copy these options and add Disallow. Host and
/// client must serialize identically, because some checks compare serialized text.
/// </summary>
public static class LocalJson
{
    /// <summary>
    /// The instance is read-only, so a caller that needs other settings copies it with
    /// new JsonSerializerOptions(LocalJson.Options) instead of changing it for everyone.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower)
            }
        };
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
