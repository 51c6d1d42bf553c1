/*
 * Converts recognition reviews and single review changes to and from camel-case JSON, using
 * private records that mirror the domain objects. Writing copies domain values into these records
 * and serializes them. Reading deserializes the records and rebuilds domain objects through their
 * Create and factory methods. Both directions reject payloads over the size limit, and reading
 * rejects JSON properties the records do not declare.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelrenor.Domain;

namespace Pelrenor.Infrastructure.LocalStore;

internal static class RecognitionReviewStorage
{
    /// <summary>
    /// Shared by every Encode and Decode call: Disallow makes an undeclared JSON property fail
    /// deserialization, and MaxDepth 24 caps nesting.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 24
    };
    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 bytes, so the result is always 64 characters long.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// Lines are written from OriginalLines with their InitialText, under the record property
    /// Lines, which ReadInitial reads back as each line's Text.
    /// </summary>
    public static string Initial(CadRecognitionReview review) => Encode(new InitialData(
        review.RegionId, review.CaptureSha256, review.MappingId,
        review.Candidates.Select(x => new CandidateData(x.Id, x.Route, x.Text, x.Score, x.Bounds, x.AngleDegrees, x.Issues.Select(IssueData.From).ToArray())).ToArray(),
        review.OriginalLines.Select(x => new LineData(x.Id, x.InitialText, x.Bounds, x.AngleDegrees, x.CandidateIds.ToArray(), x.Issues.Select(IssueData.From).ToArray())).ToArray()));

    public static CadRecognitionReview ReadInitial(string json)
    {
        // Size checks and unknown-property rejection happen inside Decode, before any domain
        // object is built.
        var value = Decode<InitialData>(json);
        // Stored values go back through the same domain Create methods, in the order Initial wrote
        // them.
        return CadRecognitionReview.Create(value.RegionId, value.CaptureSha256, value.MappingId,
            value.Candidates.Select(x => CadRecognitionCandidate.Create(x.Id, x.Route, x.Text, x.Score,
                x.Bounds, x.AngleDegrees, x.Issues.Select(i => i.ToDomain()))),
            value.Lines.Select(x => CadRecognitionVisualLine.Create(x.Id, x.Text, x.Bounds, x.AngleDegrees,
                x.CandidateIds, x.Issues.Select(i => i.ToDomain()))));
    }
    public static string Change(CadRecognitionReviewChange change) => Encode(ChangeData.From(change));
    public static CadRecognitionReviewChange ReadChange(string json)
    {
        var value = Decode<ChangeData>(json);
        var result = value.ToDomain();
        // Re-encodes both the stored record and the rebuilt change and compares the strings. If a
        // kind's factory ignores or alters a stored field, for example a Text value kept on an
        // Exclude change, the strings differ and the record is rejected.
        if (Encode(value) != Change(result)) throw new InvalidDataException("Recognition action has unexpected fields.");
        return result;
    }
    private static string Encode<T>(T value)
    {
        var result = JsonSerializer.Serialize(value, Json);
        // The limit is 16 × 1024 × 1024 = 16,777,216 bytes, counted in UTF-8 bytes rather than
        // characters.
        if (Encoding.UTF8.GetByteCount(result) > 16 * 1024 * 1024)
            throw new InvalidDataException("Recognition storage payload exceeds its limit.");
        return result;
    }
    private static T Decode<T>(string json)
    {
        // Checked before parsing, so oversized input is refused without being deserialized.
        if (Encoding.UTF8.GetByteCount(json) > 16 * 1024 * 1024)
            throw new InvalidDataException("Recognition storage payload exceeds its limit.");
        // A payload of the JSON literal null deserializes to null and is reported as missing.
        return JsonSerializer.Deserialize<T>(json, Json) ?? throw new InvalidDataException("Recognition storage payload is missing.");
    }

    private sealed record InitialData(string RegionId, string CaptureSha256, string MappingId,
        CandidateData[] Candidates, LineData[] Lines);
    private sealed record CandidateData(string Id, CadRecognitionRoute Route, string Text, double? Score,
        CadBounds3 Bounds, double AngleDegrees, IssueData[] Issues);
    private sealed record LineData(string Id, string Text, CadBounds3 Bounds, double AngleDegrees,
        string[] CandidateIds, IssueData[] Issues);
    private sealed record IssueData(string Id, CadRecognitionIssueKind Kind, string Reason)
    {
        public static IssueData From(CadRecognitionIssue value) => new(value.Id, value.Kind, value.Reason);
        public CadRecognitionIssue ToDomain() => CadRecognitionIssue.Create(Id, Kind, Reason);
    }
    private sealed record PartData(string Id, string Text, CadBounds3 Bounds, double AngleDegrees);
    /// <summary>
    /// One flat shape for every change kind; fields a kind does not use are still stored as From
    /// copies them. SuggestionIssues is left out on write when null, which From ensures for every
    /// kind except AdoptTextSuggestion, and its default lets payloads without it deserialize.
    /// </summary>
    private sealed record ChangeData(CadRecognitionReviewChangeKind Kind, string? LineId, string? Text,
        string? CandidateId, bool? Excluded, string[] LineIds, string? NewLineId,
        CadRecognitionMergeJoin? Join, PartData[] Parts, string[] AcknowledgedIssues, DateTimeOffset? ConfirmedAt,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IssueData[]? SuggestionIssues = null)
    {
        public static ChangeData From(CadRecognitionReviewChange value) => new(value.Kind, value.LineId, value.Text,
            value.CandidateId, value.Excluded, value.LineIds.ToArray(), value.NewLineId, value.Join,
            value.Parts.Select(x => new PartData(x.Id, x.Text, x.Bounds, x.AngleDegrees)).ToArray(),
            value.AcknowledgedIssues.ToArray(), value.ConfirmedAt,
            value.Kind == CadRecognitionReviewChangeKind.AdoptTextSuggestion
                ? value.SuggestionIssues.Select(IssueData.From).ToArray() : null);
        /// <summary>
        /// Picks the factory by Kind. The null-forgiving operators pass nulls straight through,
        /// while Excluded, ConfirmedAt or Join being null makes .Value throw
        /// InvalidOperationException.
        /// </summary>
        public CadRecognitionReviewChange ToDomain() => Kind switch
        {
            CadRecognitionReviewChangeKind.Edit => CadRecognitionReviewChange.Edit(LineId!, Text!),
            CadRecognitionReviewChangeKind.Adopt =>
                CadRecognitionReviewChange.Adopt(LineId!, CandidateId!),
            CadRecognitionReviewChangeKind.AdoptTextSuggestion => CadRecognitionReviewChange.AdoptTextSuggestion(
                LineId!, Text!, CandidateId!, SuggestionIssues?.Select(x => x.ToDomain())),
            CadRecognitionReviewChangeKind.Exclude =>
                CadRecognitionReviewChange.Exclude(LineId!, Excluded!.Value),
            CadRecognitionReviewChangeKind.Confirm => CadRecognitionReviewChange.Confirm(
                LineId!, AcknowledgedIssues, ConfirmedAt!.Value),
            CadRecognitionReviewChangeKind.Merge => CadRecognitionReviewChange.Merge(
                LineIds, NewLineId!, Join!.Value),
            CadRecognitionReviewChangeKind.Split => CadRecognitionReviewChange.Split(
                LineId!, Parts.Select(x => CadRecognitionSplitPart.Create(x.Id, x.Text, x.Bounds, x.AngleDegrees))),
            CadRecognitionReviewChangeKind.Reorder => CadRecognitionReviewChange.Reorder(LineIds),
            _ => throw new InvalidDataException("Recognition action kind is unknown.")
        };
    }
}
