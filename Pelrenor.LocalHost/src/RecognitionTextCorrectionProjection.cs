/*
 * Builds the frozen JSON input for a text-correction run from a review, and checks a stored result
 * against that input before it becomes suggestion DTOs. Input keeps only non-excluded lines, each
 * with its candidate texts and the route and side of each candidate. Result checks that the source
 * bytes hash to the run's input hash and that the result's identity fields match. It then binds
 * each result line by position to the source line, re-derives issues locally, and validates
 * execution accounting and token usage. Any mismatch throws InvalidDataException, so only a result
 * that reproduces the frozen input exactly is shown.
 */
using System.Text;
using System.Text.Json;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Domain;

namespace Pelrenor.LocalHost;

internal static class RecognitionTextCorrectionProjection
{
    public static byte[] Input(CadRecognitionReview review)
    {
        // Excluded lines are left out of the model input, and the retained count must be between 1
        // and 200.
        var lines = review.Lines.Where(x => !x.Excluded).ToArray();
        if (lines.Length is < 1 or > 200) throw new ArgumentException("Text correction requires 1–200 retained lines.");
        // ToDictionary throws on duplicate candidate ids, and the lookups below throw for an id
        // that is not in the review.
        var candidates = review.Candidates.ToDictionary(x => x.Id, StringComparer.Ordinal);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = "pelrenor.recognition-text-input.v1",
            lines = lines.Select(line => new
            {
                line_id = line.Id, content_version = line.ContentVersion, source_text = line.SourceText, initial_text = line.InitialText,
                candidates = line.CandidateIds.Select(id => new
                {
                    candidate_id = id, route = Route(candidates[id].Route), side = id.StartsWith("ocr-initial-", StringComparison.Ordinal) ? "initial" : "final",
                    text = candidates[id].Text,
                }),
            }),
        });
    }

    public static RecognitionTextCorrectionResultDto Result(StoredRecognitionRun run, byte[] sourceBytes, byte[] resultBytes)
    {
        // Hashing the stored source and comparing it to the run's recorded hash shows that the
        // artifact is byte-identical to the input the run was frozen on.
        if (run.Stage != "text_correction" || RecognitionWorkerFiles.Hash(sourceBytes) != run.InputSha256) throw new InvalidDataException("Text correction is not bound to its frozen input.");
        using var source = RecognitionWorkerFiles.Json(sourceBytes);
        using var document = RecognitionWorkerFiles.Json(resultBytes);
        var root = document.RootElement;
        // Schema, input hash, config hash and prompt version must all match, so a result from
        // another input or configuration is rejected.
        if (root.GetProperty("schema").GetString() != "pelrenor.recognition-text-correction.v1"
            || root.GetProperty("input_sha256").GetString() != run.InputSha256
            || root.GetProperty("config_sha256").GetString() != run.ConfigSha256
            || root.GetProperty("prompt_version").GetString() != "recognition-text-correction.v1") throw new InvalidDataException("Text correction result identity differs.");
        var inputLines = source.RootElement.GetProperty("lines").EnumerateArray().ToArray();
        var lines = root.GetProperty("lines").EnumerateArray().ToArray();
        // The line count must equal the input's, stay within 1–200, and contain no repeated line
        // id.
        if (lines.Length != inputLines.Length || lines.Length is < 1 or > 200
            || lines.Select(x => x.GetProperty("line_id").GetString()).Distinct(StringComparer.Ordinal).Count() != lines.Length)
            throw new InvalidDataException("Text correction omitted or repeated a line.");
        var rows = new List<RecognitionTextSuggestionDto>();
        // Matching is positional: result line i must carry input line i's id, content version and
        // source text.
        for (var index = 0; index < inputLines.Length; index++)
        {
            var row = JsonSerializer.Deserialize<RecognitionTextSuggestionDto>(lines[index], LocalJson.Options)
                      ?? throw new InvalidDataException("Text correction line is missing.");
            // Limits on the proposal: non-blank, at most 20000 chars, no NUL or CR. Reason and
            // uncertainties must be present; there may be at most 32 uncertainties, each non-blank
            // and at most 1000 chars.
            if (row.LineId != inputLines[index].GetProperty("line_id").GetString() || row.ContentVersion != inputLines[index].GetProperty("content_version").GetInt64()
                || row.SourceText != inputLines[index].GetProperty("source_text").GetString() || string.IsNullOrWhiteSpace(row.ProposedSourceText)
                || row.ProposedSourceText.Length > 20000 || row.ProposedSourceText.IndexOfAny(['\0', '\r']) >= 0
                || row.Reason is null || row.Reason.Length > 2000 || row.Uncertainties is null || row.Uncertainties.Count > 32 || row.Uncertainties.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 1000))
                throw new InvalidDataException("Text correction line binding or content is invalid.");
            VerifyDifferences(row);
            // Issues are recomputed from source and proposal instead of trusting anything the
            // result supplies.
            row.Issues = CadRecognitionSourceInspection.Inspect(row.SourceText, row.ProposedSourceText).Select(RecognitionReviewContractMapper.Issue).ToList();
            rows.Add(row);
        }
        var executionKind = root.GetProperty("execution_kind").GetString();
        var modelRequestCount = root.GetProperty("model_request_count").GetInt32();
        var elapsedMilliseconds = root.GetProperty("elapsed_ms").GetInt64();
        // A live run must report exactly one model request and a replay zero. Elapsed time must
        // not be negative.
        if (executionKind is not ("live" or "replay") || modelRequestCount != (executionKind == "live" ? 1 : 0) || elapsedMilliseconds < 0)
            throw new InvalidDataException("Text correction execution accounting is invalid.");
        var usage = root.GetProperty("usage");
        // Returns null when usage is null, the field is absent, or the field is null. Otherwise
        // the value must be a non-negative 64-bit integer.
        long? Tokens(string name)
        {
            return usage.ValueKind is JsonValueKind.Null || !usage.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Null ? null
                : value.TryGetInt64(out var result) && result >= 0 ? result : throw new InvalidDataException("Invalid measured usage.");
        }
        // A replay must have null usage, since no new model call was made.
        if (executionKind == "replay" && usage.ValueKind is not JsonValueKind.Null) throw new InvalidDataException("Replay cannot claim new measured usage.");
        return new RecognitionTextCorrectionResultDto
        {
            RunId = run.RunId, SourceRunId = run.SourceRunId!, MappingId = run.SourceMappingId!, SourceReviewRevision = run.SourceReviewRevision!.Value,
            ExecutionKind = executionKind, ActualModel = root.GetProperty("actual_model").GetString(), ModelRequestCount = modelRequestCount,
            ElapsedMs = elapsedMilliseconds, PromptTokens = Tokens("prompt_tokens"), CompletionTokens = Tokens("completion_tokens"),
            CacheHitTokens = Tokens("cache_hit_tokens"), CacheMissTokens = Tokens("cache_miss_tokens"), Lines = rows,
        };
    }

    /// <summary>
    /// The differences must be ordered, non-overlapping spans whose unchanged gaps and tail are
    /// equal in both texts. Example: source "AB1C", target "AB2C", one span at 2/1 on both sides
    /// with Before "1" and After "2". The gap "AB" equals "AB", the cursors move to 3 and 3, and
    /// the tail "C" equals "C". Positions count runes, so a surrogate pair is one position.
    /// </summary>
    private static void VerifyDifferences(RecognitionTextSuggestionDto row)
    {
        if (row.Differences is null || row.Differences.Count > 40_000) throw new InvalidDataException("Invalid difference list.");
        var source = row.SourceText.EnumerateRunes().Select(value => value.ToString()).ToArray();
        var target = row.ProposedSourceText.EnumerateRunes().Select(value => value.ToString()).ToArray();
        string Slice(string[] chars, int start, int count) => string.Concat(chars.Skip(start).Take(count));
        var sourceCursor = 0;
        var targetCursor = 0;
        foreach (var difference in row.Differences)
        {
            if (difference == null || difference.SourceStart < sourceCursor || difference.TargetStart < targetCursor
                || difference.SourceLength < 0 || difference.TargetLength < 0
                || difference.SourceStart + (long)difference.SourceLength > source.Length
                || difference.TargetStart + (long)difference.TargetLength > target.Length
                || difference.Before != Slice(source, difference.SourceStart, difference.SourceLength)
                || difference.After != Slice(target, difference.TargetStart, difference.TargetLength)
                || Slice(source, sourceCursor, difference.SourceStart - sourceCursor) != Slice(target, targetCursor, difference.TargetStart - targetCursor))
                throw new InvalidDataException("Difference spans do not reconstruct the frozen text.");
            sourceCursor = difference.SourceStart + difference.SourceLength;
            targetCursor = difference.TargetStart + difference.TargetLength;
        }
        // Comparing the tails catches a change after the last span that the list does not report.
        if (Slice(source, sourceCursor, source.Length - sourceCursor) != Slice(target, targetCursor, target.Length - targetCursor)) throw new InvalidDataException("Difference list omits a content change.");
    }
    /// <summary>
    /// Maps a route to its input-schema string; any other value throws.
    /// </summary>
    private static string Route(CadRecognitionRoute route) => route switch { CadRecognitionRoute.Shx => "shx", CadRecognitionRoute.Ocr => "ocr", CadRecognitionRoute.TextAi => "text_ai", CadRecognitionRoute.VisualAi => "visual_ai", _ => throw new ArgumentException("Unsupported route."), };
}
