/*
 * Translates recognition-review data between the local JSON contract DTOs and the domain review
 * types, in both directions. Initial and Change check incoming DTOs and build domain objects
 * through the domain factory methods. Document and Review flatten a stored review back into DTOs.
 * Route, Bounds and Issue are paired converters shared by both directions, and the IssueKinds
 * table is the one string map for issue kinds. Change re-encodes the change it built with ToDto
 * and compares the JSON, so a field the chosen action does not consume makes the request fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Domain;

namespace Pelrenor.LocalHost;

internal static class RecognitionReviewContractMapper
{
    /// <summary>
    /// Builds a domain review from a client import. Null collections and null items are rejected
    /// before any mapping, so the Select lambdas below never dereference null. The remaining checks
    /// are left to the Create factories.
    /// </summary>
    public static CadRecognitionReview Initial(RecognitionInitialReviewDto value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(value.Candidates);
        ArgumentNullException.ThrowIfNull(value.Lines);
        // Checks every candidate and line, and every issue inside each of them.
        if (value.Candidates.Any(x => x is null || x.Issues is null || x.Issues.Any(i => i is null)) ||
            value.Lines.Any(x => x is null || x.Issues is null || x.Issues.Any(i => i is null)))
        {
            throw new ArgumentException("recognition evidence contains null items");
        }
        // Review fills in RenderingStage only for a review with a RunId, so an import that already
        // carries a stage for any candidate is rejected.
        if (value.Candidates.Any(x => x.RenderingStage is not null))
        {
            throw new ArgumentException("Rendering provenance belongs to a verified Host run, not a client import.");
        }
        return CadRecognitionReview.Create(
            value.RegionId,
            value.CaptureSha256,
            value.MappingId,
            value.Candidates.Select(x => CadRecognitionCandidate.Create(
                x.Id,
                Route(x.Route),
                x.Text,
                x.Score,
                Bounds(x.Bounds),
                x.AngleDegrees,
                x.Issues.Select(Issue))),
            value.Lines.Select(x => CadRecognitionVisualLine.Create(
                x.Id,
                x.InitialText,
                Bounds(x.Bounds),
                x.AngleDegrees,
                x.CandidateIds,
                x.Issues.Select(Issue))));
    }
    /// <summary>
    /// Turns one review action, chosen by its Kind string, into a domain change. It then proves the
    /// DTO held nothing else: the change is mapped back with ToDto, and both values must serialize
    /// to identical JSON.
    /// </summary>
    public static CadRecognitionReviewChange Change(RecognitionReviewChangeDto value, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Parts is optional for most kinds, so it is checked only for null items here. This keeps
        // split's Select from receiving a null part.
        if (value.Parts?.Any(x => x is null) == true) throw new ArgumentException("split parts contain null items");
        // Each action reads only the fields it needs. A missing required field throws inside the
        // switch. A merge join must be exactly "space" or "new_line", and any other kind string is
        // invalid.
        var change = value.Kind switch
        {
            "edit" => CadRecognitionReviewChange.Edit(value.LineId, value.Text),
            "adopt" => CadRecognitionReviewChange.Adopt(value.LineId, value.CandidateId),
            "exclude" => CadRecognitionReviewChange.Exclude(value.LineId, value.Excluded ?? throw new ArgumentException("excluded is required")),
            "confirm" => CadRecognitionReviewChange.Confirm(value.LineId, value.AcknowledgedIssueIds ?? throw new ArgumentException("issue list is required"), at),
            "merge" => CadRecognitionReviewChange.Merge(value.LineIds ?? throw new ArgumentException("line IDs are required"), value.NewLineId, value.Join switch
            {
                "space" => CadRecognitionMergeJoin.Space,
                "new_line" => CadRecognitionMergeJoin.NewLine,
                _ => throw new ArgumentException("join is invalid")
            }),
            "split" => CadRecognitionReviewChange.Split(value.LineId, (value.Parts ?? throw new ArgumentException("split parts are required")).Select(x =>
                CadRecognitionSplitPart.Create(x.Id, x.Text, Bounds(x.Bounds), x.AngleDegrees))),
            "reorder" => CadRecognitionReviewChange.Reorder(value.LineIds ?? throw new ArgumentException("line IDs are required")),
            _ => throw new ArgumentException("review action is invalid")
        };
        // For edit and split, the input's text is copied back before the comparison. This means
        // the check does not depend on how the domain stores that text, while every other field
        // must round-trip unchanged.
        var dto = ToDto(change);
        if (change.Kind is CadRecognitionReviewChangeKind.Edit) dto.Text = value.Text;
        // Indexing assumes the domain change has the same number of parts, in the same order, as
        // value.Parts.
        if (change.Kind is CadRecognitionReviewChangeKind.Split) for (var i = 0; i < dto.Parts!.Count; i++) dto.Parts[i].Text = value.Parts![i].Text;
        // Both sides use LocalJson.Options, so the outputs differ only where the field values
        // differ. For example, an edit request that also carries CandidateId fails here when the
        // built edit change has no CandidateId.
        if (System.Text.Json.JsonSerializer.Serialize(value, LocalJson.Options) !=
            System.Text.Json.JsonSerializer.Serialize(dto, LocalJson.Options))
        {
            throw new ArgumentException("review action contains irrelevant or noncanonical fields");
        }
        return change;
    }
    /// <summary>
    /// The kind name is lowercased, so Edit becomes "edit". LineIds, Parts and AcknowledgedIssueIds
    /// are filled only for the kinds that use them and stay null otherwise. Any join that is not
    /// null and not Space is written as "new_line".
    /// </summary>
    private static RecognitionReviewChangeDto ToDto(CadRecognitionReviewChange change) => new()
    {
        Kind = change.Kind.ToString().ToLowerInvariant(), LineId = change.LineId, Text = change.Text,
        CandidateId = change.CandidateId, Excluded = change.Excluded,
        LineIds = change.Kind is CadRecognitionReviewChangeKind.Merge or CadRecognitionReviewChangeKind.Reorder ? [.. change.LineIds] : null,
        NewLineId = change.NewLineId, Join = change.Join switch { null => null, CadRecognitionMergeJoin.Space => "space", _ => "new_line" },
        Parts = change.Kind == CadRecognitionReviewChangeKind.Split ? [.. change.Parts.Select(x => new RecognitionSplitPartDto { Id = x.Id, Text = x.Text, Bounds = Bounds(x.Bounds), AngleDegrees = x.AngleDegrees })] : null,
        AcknowledgedIssueIds = change.Kind == CadRecognitionReviewChangeKind.Confirm ? [.. change.AcknowledgedIssues] : null
    };

    public static RecognitionDocumentDto Document(RecognitionDocumentInfo value) => new()
    {
        DocumentId = value.Id, DrawingIdentity = value.DrawingIdentity, Revision = value.Revision
    };
    /// <summary>
    /// Original holds the imported evidence, meaning the candidates and the original visual lines.
    /// Lines holds the current reviewed lines, including their adoption, exclusion and confirmation
    /// state.
    /// </summary>
    public static GetRecognitionReviewResultDto Review(StoredRecognitionReview value) => new()
    {
        Document = Document(value.Document),
        ReviewRevision = value.Review.Revision,
        RunId = value.RunId,
        EvidenceOrigin = value.EvidenceOrigin,
        Original = new()
        {
            RegionId = value.Review.RegionId,
            MappingId = value.Review.MappingId,
            CaptureSha256 = value.Review.CaptureSha256,
            Candidates = value.Review.Candidates.Select(x => new RecognitionCandidateDto
            {
                Id = x.Id,
                Route = Route(x.Route),
                RenderingStage = value.RunId is null ? null :
                    x.Id.StartsWith("ocr-initial-", StringComparison.Ordinal) ? "initial" : "final",
                Text = x.Text,
                Score = x.Score,
                Bounds = Bounds(x.Bounds),
                AngleDegrees = x.AngleDegrees,
                Issues = x.Issues.Select(Issue).ToList()
            }).ToList(),
            Lines = value.Review.OriginalLines.Select(x => new RecognitionVisualLineDto
            {
                Id = x.Id,
                InitialText = x.InitialText,
                Bounds = Bounds(x.Bounds),
                AngleDegrees = x.AngleDegrees,
                CandidateIds = [.. x.CandidateIds],
                Issues = x.Issues.Select(Issue).ToList()
            }).ToList()
        },
        Lines = value.Review.Lines.Select(x => new RecognitionReviewLineDto
        {
            Id = x.Id,
            InitialText = x.InitialText,
            SourceText = x.SourceText,
            Bounds = Bounds(x.Bounds),
            AngleDegrees = x.AngleDegrees,
            OriginalLineIds = [.. x.OriginalLineIds],
            Issues = x.Issues.Select(Issue).ToList(),
            CandidateIds = [.. x.CandidateIds],
            AdoptedCandidateId = x.AdoptedCandidateId,
            AdoptedTextCorrectionRunId = x.AdoptedTextCorrectionRunId,
            ContentVersion = x.ContentVersion,
            Excluded = x.Excluded,
            Confirmed = x.Confirmed,
            RequiresMText = x.RequiresMText,
            ConfirmedAt = x.Confirmation?.ConfirmedAt,
            AcknowledgedIssueIds = x.Confirmation?.AcknowledgedIssueIds.ToList() ?? []
        }).ToList()
    };
    /// <summary>
    /// Maps a contract route string to its enum value. Matching is exact and case-sensitive, so
    /// "OCR" throws.
    /// </summary>
    private static CadRecognitionRoute Route(string value) => value switch
    {
        "shx" => CadRecognitionRoute.Shx,
        "ocr" => CadRecognitionRoute.Ocr,
        "text_ai" => CadRecognitionRoute.TextAi,
        "visual_ai" => CadRecognitionRoute.VisualAi,
        _ => throw new ArgumentException("candidate route is invalid")
    };
    /// <summary>
    /// The inverse of the string-to-route mapping. An enum value outside the four known routes
    /// throws.
    /// </summary>
    private static string Route(CadRecognitionRoute value)
        => value switch
        {
            CadRecognitionRoute.Shx => "shx",
            CadRecognitionRoute.Ocr => "ocr",
            CadRecognitionRoute.TextAi => "text_ai",
            CadRecognitionRoute.VisualAi => "visual_ai",
            _ => throw new ArgumentOutOfRangeException(nameof(value))
        };
    /// <summary>
    /// Throws on null bounds or a null corner, then copies both corners component by component.
    /// </summary>
    private static CadBounds3 Bounds(CadBounds3Dto value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(value.Min);
        ArgumentNullException.ThrowIfNull(value.Max);
        return new(new(value.Min.X, value.Min.Y, value.Min.Z), new(value.Max.X, value.Max.Y, value.Max.Z));
    }
    private static CadBounds3Dto Bounds(CadBounds3 value) => new()
    {
        Min = new() { X = value.Min.X, Y = value.Min.Y, Z = value.Min.Z },
        Max = new() { X = value.Max.X, Y = value.Max.Y, Z = value.Max.Z }
    };
    /// <summary>
    /// Looks up the kind with ordinal comparison. An unknown kind throws before
    /// CadRecognitionIssue.Create is called.
    /// </summary>
    private static CadRecognitionIssue Issue(RecognitionIssueDto value)
    {
        if (!IssueKinds.TryGetValue(value.Kind, out var kind)) throw new ArgumentException("issue kind is invalid");
        return CadRecognitionIssue.Create(value.Id, kind, value.Reason);
    }
    /// <summary>
    /// Finds the key by scanning the values with Single. Each kind therefore needs exactly one
    /// entry in IssueKinds, and a kind with no entry makes Single throw.
    /// </summary>
    internal static RecognitionIssueDto Issue(CadRecognitionIssue value) => new()
    {
        Id = value.Id,
        Kind = IssueKinds.Single(x => x.Value == value.Kind).Key,
        Reason = value.Reason
    };
    /// <summary>
    /// This one table serves parsing and output alike, so a new kind added here is accepted and
    /// emitted in the same way. Keys are compared ordinally.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CadRecognitionIssueKind> IssueKinds =
        new Dictionary<string, CadRecognitionIssueKind>(StringComparer.Ordinal)
        {
            ["uncertainty"] = CadRecognitionIssueKind.Uncertainty,
            ["content_changed"] = CadRecognitionIssueKind.ContentChanged,
            ["number_changed"] = CadRecognitionIssueKind.NumberChanged,
            ["identifier_changed"] = CadRecognitionIssueKind.IdentifierChanged,
            ["unit_changed"] = CadRecognitionIssueKind.UnitChanged,
            ["symbol_changed"] = CadRecognitionIssueKind.SymbolChanged,
            ["superscript_changed"] = CadRecognitionIssueKind.SuperscriptChanged,
            ["unknown_character"] = CadRecognitionIssueKind.UnknownCharacter
        };
}
