// Stand-in for the recognition worker bundle the local host runs (Pelrenor.RecognitionWorker.exe,
// protocol pelrenor-recognition-worker.v2), which cannot be had here. Not the real worker: it
// speaks the same protocol over the same files, and what it answers is worked out from its input.
//   Pelrenor.RecognitionWorker                            one request frame on stdin, one answer on stdout
//   Pelrenor.RecognitionWorker --write-manifest <bundle>  writes <bundle>/worker-manifest.json
// Frames are single-line JSON objects of at most 64 KiB: protocol, type, request_id, operation_id and
// payload. The host stages the input files in the worker's working folder and names them in the
// payload by reference ({path, byte_length, sha256, schema}); the worker writes its output files
// beside them and answers with references to those.
//   recognize    -> Recognition.cs: renders the capture geometry (image-initial.png, image.png),
//                   reads glyphs drawn as seven-segment strokes and groups them into lines (OCR
//                   route), takes the host's SHX candidates, and writes result.json.
//   correct_text -> TextCorrection.cs: one chat-completions request to the model endpoint given by
//                   PELRENOR_DEV_PROVIDER_ORIGIN (the provider stand-in), or a replay of an earlier
//                   response, and writes request.json, response.json and result.json.
// A request that cannot be served is answered with type "failed" and an error_code.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelrenor.Stubs.RecognitionWorker;

internal static class Program
{
    internal const string Protocol = "pelrenor-recognition-worker.v2";

    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--write-manifest")
        {
            WriteManifest(args[1]);
            return 0;
        }

        if (args.Length != 0)
        {
            Console.Error.WriteLine("usage: Pelrenor.RecognitionWorker [--write-manifest <bundle folder>]");
            return 2;
        }

        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var line = await input.ReadLineAsync();
        if (line is null || Encoding.UTF8.GetByteCount(line) > 65_536)
        {
            Console.Error.WriteLine("No request frame.");
            return 3;
        }

        var frame = JsonNode.Parse(line)!.AsObject();
        var type = frame["type"]?.GetValue<string>();
        var requestId = frame["request_id"]?.GetValue<string>() ?? string.Empty;
        var operationId = frame["operation_id"]?.GetValue<string>() ?? string.Empty;
        JsonObject answer;
        try
        {
            if (frame["protocol"]?.GetValue<string>() != Protocol || frame["payload"] is not JsonObject payload)
            {
                throw new WorkerFailure("worker_protocol_mismatch");
            }

            answer = type switch
            {
                "recognize" => Recognition.Run(payload),
                "correct_text" => await TextCorrection.RunAsync(payload),
                _ => throw new WorkerFailure("worker_request_unsupported"),
            };
            type = "result";
        }
        catch (WorkerFailure failure)
        {
            type = "failed";
            answer = new JsonObject { ["error_code"] = failure.Code };
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException or NullReferenceException or IOException)
        {
            Console.Error.WriteLine(exception);
            type = "failed";
            answer = new JsonObject { ["error_code"] = "worker_execution_failed" };
        }

        var reply = new JsonObject
        {
            ["protocol"] = Protocol,
            ["type"] = type,
            ["request_id"] = requestId,
            ["operation_id"] = operationId,
            ["payload"] = answer,
        };
        await using var output = Console.OpenStandardOutput();
        await output.WriteAsync(Encoding.UTF8.GetBytes(reply.ToJsonString() + "\n"));
        return 0;
    }

    /// <summary>
    /// Reads a staged input file named by a reference and checks its length and digest.
    /// </summary>
    internal static byte[] Read(JsonNode? reference, string schema)
    {
        var path = reference?["path"]?.GetValue<string>();
        if (path is null || path.Contains('/') || path.Contains('\\') || reference!["schema"]?.GetValue<string>() != schema || !File.Exists(path))
        {
            throw new WorkerFailure("worker_input_missing");
        }

        var bytes = File.ReadAllBytes(path);
        if (bytes.Length != reference["byte_length"]!.GetValue<long>() || Hash(bytes) != reference["sha256"]!.GetValue<string>())
        {
            throw new WorkerFailure("worker_input_digest");
        }

        return bytes;
    }

    /// <summary>
    /// Writes an output file into the working folder and returns its reference.
    /// </summary>
    internal static JsonObject Write(string path, byte[] bytes, string schema)
    {
        File.WriteAllBytes(path, bytes);
        return new JsonObject
        {
            ["path"] = path,
            ["byte_length"] = bytes.Length,
            ["sha256"] = Hash(bytes),
            ["schema"] = schema,
        };
    }

    internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// The manifest the host verifies: every file of the bundle with its length and digest, and a
    /// build id that is the digest of that list.
    /// </summary>
    private static void WriteManifest(string bundle)
    {
        var files = new JsonArray();
        var listing = new StringBuilder();
        foreach (var path in Directory.GetFiles(bundle, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var name = Path.GetRelativePath(bundle, path).Replace('\\', '/');
            if (name == "worker-manifest.json")
            {
                continue;
            }

            var bytes = File.ReadAllBytes(path);
            files.Add(new JsonObject { ["path"] = name, ["byte_length"] = bytes.Length, ["sha256"] = Hash(bytes) });
            listing.Append(name).Append('\0').Append(Hash(bytes)).Append('\n');
        }

        var manifest = new JsonObject
        {
            ["schema"] = "pelrenor.recognition-worker-manifest.v1",
            ["protocol"] = Protocol,
            ["build_id"] = Hash(Encoding.UTF8.GetBytes(listing.ToString())),
            ["files"] = files,
        };
        File.WriteAllText(Path.Combine(bundle, "worker-manifest.json"), manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
    }
}

/// <summary>
/// Ends a request with a "failed" answer carrying the code.
/// </summary>
internal sealed class WorkerFailure(string code) : Exception(code)
{
    public string Code { get; } = code;
}
