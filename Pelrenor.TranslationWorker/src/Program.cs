using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Pelrenor.Contracts.TranslationWorker;

namespace Pelrenor.TranslationWorker;

/// <summary>
/// Holds the instruction text for the translator and the glossary rules for fixed term
/// translations, loaded together before translating.
/// </summary>
internal sealed record LoadedTranslationKnowledge(
    string PromptText,
    IReadOnlyList<GlossaryRule> Glossary);

/// <summary>
/// Entry point: Pelrenor.TranslationWorker [--development-allow-fixture-provider]. Speaks NDJSON on
/// stdin/stdout until stdin closes (exit 0); bad arguments exit 2, a protocol violation (line over
/// 8 MiB, malformed JSON, wrong protocol or kind) exits 3 with a note on stderr.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length > 1 || (args.Length == 1 && args[0] != "--development-allow-fixture-provider"))
        {
            await Console.Error.WriteLineAsync("Usage: Pelrenor.TranslationWorker [--development-allow-fixture-provider]").ConfigureAwait(false);
            return 2;
        }

        await using var input = Console.OpenStandardInput();
        await using var output = Console.OpenStandardOutput();
        try
        {
            await new TranslationWorkerSession(output, allowFixtureProvider: args.Length == 1)
                .RunAsync(input, CancellationToken.None)
                .ConfigureAwait(false);
            return 0;
        }
        catch (WorkerProtocolException exception)
        {
            await Console.Error.WriteLineAsync($"Pelrenor.TranslationWorker protocol error: {exception.Message}").ConfigureAwait(false);
            return 3;
        }
    }
}
