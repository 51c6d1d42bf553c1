using System.Text;
using System.Text.Json;
using Pelrenor.Contracts.Pipe;

namespace Pelrenor.Core.Knowledge;

/// <summary>
/// Reads glossary CSV files with the header
/// source_text,target_text,source_language,target_language,domain,priority,do_not_translate,notes.
/// Columns are found by header name; a file without that header is read in this order.
/// </summary>
public static class CsvGlossaryLoader
{
    public static readonly Encoding Utf8WithBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

    private static readonly string[] Columns =
        ["source_text", "target_text", "source_language", "target_language", "domain", "priority", "do_not_translate", "notes"];

    public static async Task<Glossary> LoadAsync(string path, CancellationToken cancellationToken = default)
        => Load(Decode(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false)));

    /// <summary>
    /// UTF-8 (with or without BOM) when the bytes are valid UTF-8, otherwise GB18030, the usual
    /// encoding of glossaries saved by Chinese Excel.
    /// </summary>
    public static string ReadAllTextWithEncodingFallback(string path) => Decode(File.ReadAllBytes(path));

    public static Glossary Load(string text)
    {
        var rows = ParseRows(text ?? string.Empty);
        if (rows.Count == 0)
        {
            return Glossary.Empty;
        }

        var header = rows[0].Select(static cell => cell.Trim().ToLowerInvariant()).ToList();
        var hasHeader = header.Contains("source_text");
        var index = Columns.ToDictionary(
            static column => column,
            column => hasHeader ? header.IndexOf(column) : Array.IndexOf(Columns, column));

        var entries = new List<GlossaryEntry>();
        foreach (var row in rows.Skip(hasHeader ? 1 : 0))
        {
            string Cell(string column) => index[column] >= 0 && index[column] < row.Count ? row[index[column]].Trim() : string.Empty;

            var source = Cell("source_text");
            var target = Cell("target_text");
            var doNotTranslate = Cell("do_not_translate").ToLowerInvariant() is "true" or "1" or "yes" or "y";
            // A term needs a source, and a target unless it is kept untranslated.
            if (source.Length == 0 || (target.Length == 0 && !doNotTranslate))
            {
                continue;
            }

            entries.Add(new GlossaryEntry(
                source,
                target.Length == 0 ? source : target,
                Cell("source_language"),
                Cell("target_language"),
                Cell("domain"),
                int.TryParse(Cell("priority"), out var priority) ? priority : 100,
                doNotTranslate,
                Cell("notes")));
        }

        return new Glossary(entries);
    }

    private static string Decode(byte[] bytes)
    {
        try
        {
            var text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
            return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
        }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding("GB18030").GetString(bytes);
        }
    }

    /// <summary>
    /// RFC 4180 rows: quoted cells may hold commas, doubled quotes and line breaks. Blank lines are
    /// skipped.
    /// </summary>
    private static List<List<string>> ParseRows(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
                continue;
            }

            switch (c)
            {
                case '"': quoted = true; break;
                case ',': row.Add(cell.ToString()); cell.Clear(); break;
                case '\r': break;
                case '\n': EndRow(); break;
                default: cell.Append(c); break;
            }
        }

        EndRow();
        return rows;

        void EndRow()
        {
            row.Add(cell.ToString());
            cell.Clear();
            if (row.Any(static value => value.Trim().Length > 0))
            {
                rows.Add(row);
            }

            row = new List<string>();
        }
    }
}

/// <summary>
/// A translation memory file is a JSON array of {source_text, target_text, source_language,
/// target_language}.
/// </summary>
public static class JsonTranslationMemoryLoader
{
    public static async Task<TranslationMemory> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        var entries = await JsonSerializer.DeserializeAsync<TranslationMemoryEntry[]>(stream, PipeJson.Options, cancellationToken).ConfigureAwait(false);
        return new TranslationMemory(entries ?? Array.Empty<TranslationMemoryEntry>());
    }
}

/// <summary>
/// A correction memory file has the translation memory's shape.
/// </summary>
public static class JsonCorrectionMemoryLoader
{
    public static async Task<CorrectionMemory> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        var entries = await JsonSerializer.DeserializeAsync<CorrectionMemoryEntry[]>(stream, PipeJson.Options, cancellationToken).ConfigureAwait(false);
        return new CorrectionMemory(entries ?? Array.Empty<CorrectionMemoryEntry>());
    }
}
