using System.Text.Json;
using Pelrenor.Contracts.Pipe;
using Pelrenor.Core.Documents;
using Pelrenor.Core.Translation;

namespace Pelrenor.Core.Sessions;

/// <summary>
/// Turns an extract_result envelope (the plug-in extractor's payload, snake_case) into a session.
/// Throws ArgumentException for a wrong envelope, InvalidDataException for a payload missing
/// required parts, and JsonException for values of the wrong JSON type.
/// </summary>
public static class ExtractResultImporter
{
    public static TranslationSession Import(PipeEnvelope envelope)
    {
        if (envelope is null)
        {
            throw new ArgumentNullException(nameof(envelope));
        }

        if (!string.Equals(envelope.Command, PipeCommandNames.ExtractResult, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Expected {PipeCommandNames.ExtractResult}, got '{envelope.Command}'.", nameof(envelope));
        }

        var payload = envelope.Payload;
        if (payload.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("extract_result payload must be a JSON object.");
        }

        var sessionId = GetString(payload, "session_id");
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new InvalidDataException("extract_result requires session_id.");
        }

        if (!payload.TryGetProperty("entities", out var entities) || entities.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("extract_result requires an entities array.");
        }

        var document = payload.TryGetProperty("document", out var documentElement) && documentElement.ValueKind == JsonValueKind.Object
            ? documentElement
            : default;
        var drawingPath = GetString(payload, "drawing_path");
        var drawing = new DrawingSnapshot(
            FirstNonBlank(GetString(document, "file_name"), Path.GetFileName(drawingPath)),
            GetString(document, "path_hash"),
            GetString(document, "host"),
            GetString(document, "current_layout"));

        var units = new List<TranslationUnit>();
        var unitIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in entities.EnumerateArray())
        {
            var unit = ImportUnit(item);
            // Unit ids key every later step (translate merge, writeback results), so they must be
            // unique within the session.
            if (!unitIds.Add(unit.UnitId))
            {
                throw new InvalidDataException($"extract_result holds entity '{unit.SourceEntity.EntityId}' twice.");
            }

            units.Add(unit);
        }

        var targetLanguage = GetString(payload, "target_language").Trim();
        return new TranslationSession(sessionId, drawing, units, envelope.Timestamp == default ? DateTimeOffset.UtcNow : envelope.Timestamp)
        {
            TargetLanguage = targetLanguage.Length == 0 ? null : targetLanguage
        };
    }

    private static TranslationUnit ImportUnit(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("extract_result entities must be JSON objects.");
        }

        var entityId = GetString(item, "id");
        if (string.IsNullOrWhiteSpace(entityId))
        {
            throw new InvalidDataException("extract_result entity requires id.");
        }

        var originalText = GetString(item, "original_text");
        var normalizedText = FirstNonBlank(GetString(item, "normalized_text"), originalText);
        var layer = item.TryGetProperty("layer", out var layerElement) ? layerElement : default;
        var anchor = item.TryGetProperty("anchor", out var anchorElement) ? anchorElement : default;
        var extents = item.TryGetProperty("extents", out var extentsElement) ? extentsElement : default;
        var style = item.TryGetProperty("style", out var styleElement) ? styleElement : default;
        var placeholders = new List<PlaceholderToken>();
        if (item.TryGetProperty("placeholders", out var tokens) && tokens.ValueKind == JsonValueKind.Array)
        {
            foreach (var token in tokens.EnumerateArray())
            {
                placeholders.Add(new PlaceholderToken(
                    GetString(token, "kind"),
                    GetString(token, "original_text"),
                    GetString(token, "normalized_text")));
            }
        }

        var entity = new CadTextEntity(
            entityId,
            GetString(item, "handle"),
            GetString(item, "entity_type"),
            GetString(item, "space"),
            GetString(item, "layout_name"),
            new LayerSnapshot(GetString(layer, "name"), GetString(layer, "color"), GetBool(layer, "locked"), GetBool(layer, "visible", true)),
            new AnchorSnapshot(
                GetDouble(anchor, "x"), GetDouble(anchor, "y"), GetDouble(anchor, "z"), GetDouble(anchor, "rotation"),
                anchor.ValueKind == JsonValueKind.Object && anchor.TryGetProperty("normal", out var normal) && normal.ValueKind == JsonValueKind.Array
                    ? normal.EnumerateArray().Select(static value => value.GetDouble()).ToArray()
                    : [0, 0, 1]),
            new BoundingBoxSnapshot(
                GetDouble(extents, "min_x"), GetDouble(extents, "min_y"), GetDouble(extents, "min_z"),
                GetDouble(extents, "max_x"), GetDouble(extents, "max_y"), GetDouble(extents, "max_z")),
            new TextStyleSnapshot(
                GetString(style, "style_name"), GetDouble(style, "height"), GetDouble(style, "width_factor", 1.0),
                GetString(style, "color"), GetString(style, "alignment")),
            originalText,
            normalizedText,
            placeholders);

        // A translation read back from the drawing arrives as target_text; it is already written
        // there, so it starts as Written, and its fingerprint tells whether the source has changed
        // since (TranslationResultSafety.HasStaleTarget).
        var targetText = GetString(item, "target_text");
        var hasTarget = !string.IsNullOrWhiteSpace(targetText);
        return new TranslationUnit(
            "tu_" + entityId,
            entity,
            originalText,
            normalizedText,
            hasTarget ? targetText : string.Empty,
            hasTarget ? TranslationUnitStatus.Written : TranslationUnitStatus.Extracted,
            Array.Empty<QaFinding>())
        {
            TranslationSource = hasTarget ? "drawing" : string.Empty,
            TargetSourceFingerprint = hasTarget ? GetString(item, "target_source_fingerprint") : string.Empty
        };
    }

    private static string FirstNonBlank(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback ?? string.Empty : value;

    private static string GetString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return string.Empty;
        }

        // GetString throws InvalidOperationException for a non-string; the importer promises
        // JsonException for wrongly typed values.
        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : throw new JsonException($"'{name}' must be a string.");
    }

    private static double GetDouble(JsonElement element, string name, double fallback = 0)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return fallback;
        }

        return value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : throw new JsonException($"'{name}' must be a number.");
    }

    private static bool GetBool(JsonElement element, string name, bool fallback = false)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            return fallback;
        }

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => fallback,
            _ => throw new JsonException($"'{name}' must be true or false.")
        };
    }
}
