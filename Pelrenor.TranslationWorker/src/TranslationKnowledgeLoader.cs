using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Pelrenor.Contracts.TranslationWorker;

namespace Pelrenor.TranslationWorker;

/// <summary>
/// Code is the failed event's error code: knowledge.integrity_failed (file missing, size or hash
/// differs from the snapshot) or knowledge.invalid (unknown kind or unreadable content).
/// </summary>
internal sealed class KnowledgeLoadException(string code, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    internal string Code { get; } = code;
}

/// <summary>
/// Reads a snapshot's asset files into LoadedTranslationKnowledge. Glossaries (csv/tsv with a
/// header row, or a json array) have the columns source_text, target_text and optionally
/// source_language, target_language, domain ("*" when blank), priority and do_not_translate.
/// Translation memory (tmx, json, jsonl, csv) gives source/target pairs, of which those whose source
/// occurs in a unit of the request go into the prompt; context memory (md, txt, json, jsonl) goes
/// in whole. The parsed snapshot is kept for the next request with the same snapshot and languages.
/// </summary>
internal sealed class TranslationKnowledgeLoader
{
    private string? _cachedKey;
    private ParsedKnowledge? _cached;

    internal async Task<LoadedTranslationKnowledge> LoadAsync(WorkerTranslateRequest request, CancellationToken cancellationToken)
    {
        var snapshot = request.KnowledgeSnapshot;
        // With no assets the cache is neither read nor replaced.
        if (snapshot.Assets.Count == 0)
        {
            return new LoadedTranslationKnowledge(string.Empty, []);
        }

        // The '\0' separator keeps distinct id and language combinations from joining into the
        // same key.
        var key = string.Join('\0', snapshot.SnapshotId, request.SourceLanguage, request.TargetLanguage);
        // Only one parsed snapshot is kept; a different snapshot or language pair replaces it.
        if (_cached is null || _cachedKey != key)
        {
            // _cached is assigned before _cachedKey, and a throwing parse leaves both as they
            // were.
            _cached = await ParseAsync(snapshot, request.SourceLanguage, request.TargetLanguage, cancellationToken).ConfigureAwait(false);
            _cachedKey = key;
        }

        var prompt = new StringBuilder();
        if (_cached.Context.Count > 0)
        {
            prompt.Append("Project context:\n").AppendJoin("\n\n", _cached.Context).Append("\n\n");
        }

        // Memory is parsed once per key but filtered per request by case-insensitive substring
        // match against each unit's source.
        var memory = _cached.Memory
            .Where(pair => request.Units.Any(unit => unit.SourceText.Contains(pair.Source, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        if (memory.Length > 0)
        {
            prompt.Append("Reference translations from translation memory:\n");
            foreach (var (source, target) in memory)
            {
                prompt.Append(source).Append(" => ").Append(target).Append('\n');
            }
        }

        // The glossary is returned whole; matching against languages and domain is left to
        // GlossaryMatcher.
        return new LoadedTranslationKnowledge(prompt.ToString().TrimEnd(), _cached.Glossary);
    }

    private static async Task<ParsedKnowledge> ParseAsync(
        WorkerKnowledgeSnapshotDto snapshot,
        string sourceLanguage,
        string targetLanguage,
        CancellationToken cancellationToken)
    {
        var parsed = new ParsedKnowledge([], [], []);
        foreach (var asset in snapshot.Assets)
        {
            byte[] bytes;
            try
            {
                bytes = await File.ReadAllBytesAsync(asset.ManagedContentPath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                throw new KnowledgeLoadException("knowledge.integrity_failed", $"Knowledge asset {asset.AssetId} cannot be read.", exception);
            }

            // The size is compared first, so a length mismatch skips hashing; the hash is compared
            // as lower-case hex, so the snapshot must store it lower-case.
            if (bytes.LongLength != asset.ContentSizeBytes ||
                !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), asset.ContentSha256, StringComparison.Ordinal))
            {
                throw new KnowledgeLoadException("knowledge.integrity_failed", $"Knowledge asset {asset.AssetId} does not match its snapshot.");
            }

            // A leading byte order mark would otherwise become part of the first header name or
            // JSON token.
            var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
            // The format comes from the file extension, the meaning from asset.Kind.
            var extension = Path.GetExtension(asset.ManagedContentPath).ToLowerInvariant();
            try
            {
                switch (asset.Kind)
                {
                    case "glossary":
                        parsed.Glossary.AddRange(ReadRecords(text, extension).Select(record => ToRule(asset.AssetId, record)));
                        break;
                    case "translation_memory":
                        parsed.Memory.AddRange(extension == ".tmx"
                            ? ReadTmx(text, sourceLanguage, targetLanguage)
                            : ReadRecords(text, extension).Select(ToPair));
                        break;
                    case "context_memory":
                        parsed.Context.Add(extension is ".json" or ".jsonl" ? string.Join('\n', ReadJsonStrings(text, extension)) : text.Trim());
                        break;
                    default:
                        // Thrown as FormatException so that an unknown kind reports
                        // knowledge.invalid through the catch below.
                        throw new FormatException($"Unknown knowledge kind '{asset.Kind}'.");
                }
            }
            catch (Exception exception) when (exception is FormatException or JsonException or System.Xml.XmlException or InvalidOperationException)
            {
                throw new KnowledgeLoadException("knowledge.invalid", $"Knowledge asset {asset.AssetId} is not valid: {exception.Message}", exception);
            }
        }

        return parsed;
    }

    private static GlossaryRule ToRule(string assetId, IReadOnlyDictionary<string, string> record)
    {
        var source = Field(record, "source_text", "source");
        var target = Field(record, "target_text", "target");
        // Only "true", "1" and "yes" (any case) count; any other value means false.
        var doNotTranslate = Field(record, "do_not_translate").ToLowerInvariant() is "true" or "1" or "yes";
        // A do-not-translate row may leave target blank; its target then becomes the source text.
        if (source.Length == 0 || (target.Length == 0 && !doNotTranslate))
        {
            throw new FormatException("A glossary row needs source_text and target_text.");
        }

        var priority = Field(record, "priority");
        return new GlossaryRule(
            assetId,
            source,
            target.Length == 0 ? source : target,
            Scope(Field(record, "source_language")),
            Scope(Field(record, "target_language")),
            Scope(Field(record, "domain")),
            priority.Length == 0 ? 0 : int.Parse(priority, System.Globalization.CultureInfo.InvariantCulture),
            doNotTranslate);
    }

    private static (string Source, string Target) ToPair(IReadOnlyDictionary<string, string> record)
    {
        var pair = (Field(record, "source_text", "source"), Field(record, "target_text", "target"));
        return pair.Item1.Length == 0 || pair.Item2.Length == 0
            ? throw new FormatException("A translation memory entry needs source_text and target_text.")
            : pair;
    }

    /// <summary>
    /// A blank scope becomes the wildcard "*".
    /// </summary>
    private static string Scope(string value) => value.Length == 0 ? "*" : value;

    /// <summary>
    /// The first listed name present in the record wins, even when its value is blank.
    /// </summary>
    private static string Field(IReadOnlyDictionary<string, string> record, params string[] names) =>
        names.Select(name => record.TryGetValue(name, out var value) ? value.Trim() : null).FirstOrDefault(value => value is not null) ?? string.Empty;

    /// <summary>
    /// Rows of a csv/tsv file keyed by its lower-cased header, or the objects of a json array /
    /// jsonl file keyed by property name.
    /// </summary>
    private static IEnumerable<IReadOnlyDictionary<string, string>> ReadRecords(string text, string extension)
    {
        if (extension is ".json" or ".jsonl")
        {
            var objects = extension == ".json"
                ? JsonDocument.Parse(text).RootElement.EnumerateArray().ToArray()
                : text.Split('\n').Where(line => line.Trim().Length > 0).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
            // Non-string values keep their raw JSON text, so priority 5 becomes "5"; property
            // names are lower-cased to match the csv headers.
            return objects.Select(element => (IReadOnlyDictionary<string, string>)element.EnumerateObject()
                .ToDictionary(
                    property => property.Name.ToLowerInvariant(),
                    property => property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value.GetRawText()))
                .ToArray();
        }

        // Tab-separated files are read without quote handling, so a '"' in them is plain text.
        var rows = ReadDelimited(text, extension == ".tsv" ? '\t' : ',', quoted: extension != ".tsv");
        if (rows.Count == 0)
        {
            return [];
        }

        var header = rows[0].Select(name => name.Trim().ToLowerInvariant()).ToArray();
        // A repeated header name keeps its first column; cells missing at the end of a short row
        // read as empty.
        return rows.Skip(1).Select(row => (IReadOnlyDictionary<string, string>)header
            .Select((name, index) => (name, value: index < row.Length ? row[index] : string.Empty))
            .GroupBy(column => column.name)
            .ToDictionary(group => group.Key, group => group.First().value))
            .ToArray();
    }

    /// <summary>
    /// RFC 4180 fields: a quoted field may hold the delimiter, line breaks and doubled quotes.
    /// Blank lines are skipped.
    /// </summary>
    private static List<string[]> ReadDelimited(string text, char delimiter, bool quoted)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (inQuotes)
            {
                if (character != '"')
                {
                    field.Append(character);
                }
                else if (index + 1 < text.Length && text[index + 1] == '"')
                {
                    field.Append('"');
                    index++;
                }
                else
                {
                    inQuotes = false;
                }
            }
            else if (character == '"' && quoted && field.Length == 0)
            {
                inQuotes = true;
            }
            else if (character == delimiter)
            {
                row.Add(field.ToString());
                field.Clear();
            }
            else if (character is '\r' or '\n')
            {
                // CRLF counts as one break, so Windows line endings do not produce extra empty
                // rows.
                if (character == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
                {
                    index++;
                }

                EndRow();
            }
            else
            {
                field.Append(character);
            }
        }

        // An unclosed quote would otherwise swallow the rest of the file into one field.
        if (inQuotes)
        {
            throw new FormatException("Unterminated quoted field.");
        }

        // Closes the last row when the text does not end in a line break; an empty trailing row is
        // dropped by the blank check.
        EndRow();
        return rows;

        void EndRow()
        {
            row.Add(field.ToString());
            field.Clear();
            // A row of a single whitespace-only field is treated as a blank line and skipped.
            if (row.Count > 1 || row[0].Trim().Length > 0)
            {
                rows.Add(row.ToArray());
            }

            row.Clear();
        }
    }

    /// <summary>
    /// Each translation unit gives the segment whose language matches the request's source (primary
    /// subtag) and the one matching its target, falling back to the first and second segment.
    /// </summary>
    private static IEnumerable<(string Source, string Target)> ReadTmx(string text, string sourceLanguage, string targetLanguage)
    {
        XNamespace xml = XNamespace.Xml;
        static string Primary(string? tag) => (tag ?? string.Empty).Split('-', '_')[0].ToLowerInvariant();
        foreach (var unit in XDocument.Parse(text).Descendants("tu"))
        {
            var variants = unit.Elements("tuv")
                .Select(tuv => (Language: Primary((string?)tuv.Attribute(xml + "lang") ?? (string?)tuv.Attribute("lang")), Text: tuv.Element("seg")?.Value.Trim() ?? string.Empty))
                .ToArray();
            // Units with fewer than two variants cannot form a pair and are skipped.
            if (variants.Length < 2)
            {
                continue;
            }

            var source = variants.FirstOrDefault(variant => variant.Language == Primary(sourceLanguage));
            var target = variants.FirstOrDefault(variant => variant.Language == Primary(targetLanguage));
            // A default tuple has null Text, marking a language not found; with source "de" and
            // variants "en","fr", the pair becomes en → fr.
            source = source.Text is null ? variants[0] : source;
            target = target.Text is null ? variants[1] : target;
            // Pairs with an empty side are dropped here rather than failing the file, unlike the
            // csv/json path.
            if (source.Text.Length > 0 && target.Text.Length > 0)
            {
                yield return (source.Text, target.Text);
            }
        }
    }

    private static IEnumerable<string> ReadJsonStrings(string text, string extension)
    {
        var documents = extension == ".json"
            ? [JsonDocument.Parse(text).RootElement]
            : text.Split('\n').Where(line => line.Trim().Length > 0).Select(line => JsonDocument.Parse(line).RootElement);
        return documents.SelectMany(Strings);

        // Strings are gathered depth-first from any nesting; numbers, booleans and nulls are
        // ignored.
        static IEnumerable<string> Strings(JsonElement element) => element.ValueKind switch
        {
            JsonValueKind.String => [element.GetString()!],
            JsonValueKind.Array => element.EnumerateArray().SelectMany(Strings),
            JsonValueKind.Object => element.EnumerateObject().SelectMany(property => Strings(property.Value)),
            _ => [],
        };
    }

    private sealed record ParsedKnowledge(
        List<GlossaryRule> Glossary,
        List<(string Source, string Target)> Memory,
        List<string> Context);
}

internal sealed record GlossaryMatch(GlossaryRule Rule, bool Conflict);

/// <summary>
/// Picks, per source term (case-insensitive), the rule that applies to the request's languages and
/// domain with the highest Priority, then the highest Specificity. Conflict marks a tie on both
/// with a rule that gives another target.
/// </summary>
internal static class GlossaryMatcher
{
    internal static IReadOnlyList<GlossaryMatch> Select(
        IEnumerable<GlossaryRule> rules,
        string sourceLanguage,
        string targetLanguage,
        string domain) =>
        rules.Where(rule => rule.AppliesTo(sourceLanguage, targetLanguage, domain))
            .GroupBy(rule => rule.SourceText, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // OrderBy is stable, so among rules equal on both keys the one listed first wins.
                var ordered = group.OrderByDescending(rule => rule.Priority).ThenByDescending(rule => rule.Specificity).ToArray();
                var best = ordered[0];
                return new GlossaryMatch(best, ordered.Skip(1).Any(rule =>
                    rule.Priority == best.Priority &&
                    rule.Specificity == best.Specificity &&
                    !string.Equals(rule.TargetText, best.TargetText, StringComparison.Ordinal)));
            })
            .OrderByDescending(match => match.Rule.SourceText.Length)
            .ToArray();

    /// <summary>
    /// Terms found in the text, leaving out a term found only as part of a longer term that also
    /// matched (with "fire door" matched, "door" is not checked on its own).
    /// </summary>
    internal static IReadOnlyList<GlossaryMatch> In(IReadOnlyList<GlossaryMatch> matches, string text)
    {
        var found = matches.Where(match => text.Contains(match.Rule.SourceText, StringComparison.OrdinalIgnoreCase)).ToArray();
        return found.Where(match => !found.Any(longer =>
                longer.Rule.SourceText.Length > match.Rule.SourceText.Length &&
                longer.Rule.SourceText.Contains(match.Rule.SourceText, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    internal static GlossaryMatch? Exact(IReadOnlyList<GlossaryMatch> matches, string text) =>
        matches.FirstOrDefault(match => string.Equals(match.Rule.SourceText, text.Trim(), StringComparison.OrdinalIgnoreCase));
}
