/*
 * Holds the single set of System.Text.Json options for the pipe and converts envelopes to and from
 * UTF-8 bytes. Property names, dictionary keys and enum values all go through the snake_case
 * policy, so MessageType is written as message_type and PipeMessageType.Request as "request". Null
 * properties are omitted. ToElement sends any object through a JSON string with the same options,
 * so nested payload names follow the same convention.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrenor.Contracts.Pipe;

public static class PipeJson
{
    private static readonly JsonSerializerOptions OptionsValue = CreateOptions();
    private static readonly JsonElement _emptyObject = CreateEmptyObject();

    public static JsonSerializerOptions Options => OptionsValue;

    public static byte[] Serialize(PipeEnvelope envelope) => JsonSerializer.SerializeToUtf8Bytes(envelope, OptionsValue);

    /// <summary>
    /// Throws JsonException only when the JSON is the literal null. It does not check contents, so
    /// callers still need PipeEnvelope.Validate.
    /// </summary>
    public static PipeEnvelope Deserialize(ReadOnlySpan<byte> json)
        => JsonSerializer.Deserialize<PipeEnvelope>(json, OptionsValue)
           ?? throw new JsonException("Failed to deserialize pipe envelope.");

    public static JsonElement ToElement(object? value)
    {
        if (value is null)
        {
            return EmptyObject();
        }

        using JsonDocument document = JsonDocument.Parse(JsonSerializer.Serialize(value, OptionsValue));
        // Clone is required because the using block disposes the document, and the root element
        // would otherwise point into a disposed document.
        return document.RootElement.Clone();
    }

    private static JsonElement CreateEmptyObject()
    {
        using JsonDocument document = JsonDocument.Parse("{}");
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Every call returns the same element, which is safe to share because JsonElement is
    /// read-only.
    /// </summary>
    public static JsonElement EmptyObject() => _emptyObject;

    private static JsonSerializerOptions CreateOptions()
        => new()
        {
            PropertyNamingPolicy = SnakeCaseLowerNamingPolicy.Instance,
            DictionaryKeyPolicy = SnakeCaseLowerNamingPolicy.Instance,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
            Converters =
            {
                new JsonStringEnumConverter(SnakeCaseLowerNamingPolicy.Instance, allowIntegerValues: true)
            }
        };
}

/// <summary>
/// Converts PascalCase names to lower snake_case. An underscore goes before an uppercase letter
/// that follows a lowercase letter or digit. It also goes before the last capital of a run when a
/// lowercase letter follows.
/// </summary>
internal sealed class SnakeCaseLowerNamingPolicy : JsonNamingPolicy
{
    public static SnakeCaseLowerNamingPolicy Instance { get; } = new();

    public override string ConvertName(string name)
    {
        // Null, empty or whitespace names are returned unchanged.
        if (string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        // The extra 8 characters of capacity leave room for the underscores that get inserted.
        StringBuilder builder = new(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            char current = name[i];
            if (char.IsUpper(current))
            {
                char next = i + 1 < name.Length ? name[i + 1] : '\0';
                char previous = i > 0 ? name[i - 1] : '\0';
                bool shouldSeparate = char.IsLower(next);

                // Traces: "RequestId" gives "request_id". In "HTTPPort" only the second P is
                // followed by a lowercase letter, giving "http_port". "Item2Name" gives
                // "item2_name", with no underscore before the digit itself.
                if (char.IsLower(previous) || char.IsDigit(previous) || (char.IsUpper(previous) && shouldSeparate))
                {
                    builder.Append('_');
                }

                builder.Append(char.ToLowerInvariant(current));
                continue;
            }

            builder.Append(current);
        }

        return builder.ToString();
    }
}
