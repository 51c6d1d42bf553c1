/*
 * Checks that an opened SQLite store's tables and indexes match the schema text expected for its
 * version. ValidateAsync maps each object name to its whitespace-normalized CREATE statement,
 * adding more schema blocks as the version rises. It then compares every non-internal
 * sqlite_master row against that map and throws LocalStoreSchemaException on an unknown name,
 * differing text or a missing object.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelrenor.Application;
using Pelrenor.Domain;
using Microsoft.Data.Sqlite;
namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteRecognitionReviewStore : IRecognitionCatalogStore,IRecognitionReviewStore,IRecognitionCaptureArtifactStore,IRecognitionRunStore,IRecognizedSourceGenerationStore,IRecognizedSourcePlanStore,IRecognizedSourcePreviewStore
{
    static async Task ValidateAsync(SqliteConnection connection, long version, CancellationToken token)
    {
        Dictionary<string, string> expected = new(StringComparer.Ordinal);
        // A block joins only once version reaches its threshold, so version 3 uses Schema,
        // CaptureArtifactSchema and RunSchema; splitting on ';' gives one statement per piece.
        foreach (string source in (Schema + (version >= 2 ? CaptureArtifactSchema : string.Empty) + (version >= 3 ? RunSchema : string.Empty) + (version >= 4 ? SourcePlanSchema : string.Empty) + (version >= 5 ? SourcePreviewSchema : string.Empty) + (version >= 6 ? SourceGenerationSchema : string.Empty)).Split(';'))
        {
            string normalized = Regex.Replace(source.Trim(), @"\s+", " ");
            // Pieces that are not CREATE TABLE or INDEX, such as empty trailing text, are skipped.
            Match match = Regex.Match(normalized, @"^CREATE (?:UNIQUE )?(?:TABLE|INDEX) (\w+) ");
            if (match.Success)
            {
                // Add throws if two statements declare the same name.
                expected.Add(match.Groups[1].Value, normalized);
            }
        }
        await using SqliteCommand command = Command(connection, null, "SELECT name,sql FROM sqlite_master WHERE type IN ('table','index') AND name NOT LIKE 'sqlite_%';");
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        int count = 0;
        while (await reader.ReadAsync(token).ConfigureAwait(false))
        {
            // Whitespace is collapsed the same way as on the expected side, so line breaks and
            // spacing alone never cause a mismatch.
            string actual = Regex.Replace(reader.GetString(1).Trim(), @"\s+", " ");
            if (!expected.TryGetValue(reader.GetString(0), out string? known) || actual != known)
            {
                throw new LocalStoreSchemaException("识别库结构或索引不匹配；原文件保留。");
            }
            count++;
        }
        // Each counted row matched its own expected entry, so a lower count means an expected
        // object is absent.
        if (count != expected.Count)
        {
            throw new LocalStoreSchemaException("识别库缺少必要结构或索引；原文件保留。");
        }
    }
}
