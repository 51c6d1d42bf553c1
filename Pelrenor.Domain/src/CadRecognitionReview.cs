/*
 * Holds an immutable, revision-numbered review of recognized text lines for one region and
 * capture. Every edit returns either a new review with Revision one higher or the same instance
 * when nothing would change. Create validates the candidates and visual lines and seeds one review
 * line per visual line. Each public operation first passes CheckRevision, locates lines by id, and
 * builds its result through Replace or Next, which reapply the size limits and carry forward every
 * line id ever used. FreezeConfirmedSource hands a subset of confirmed lines, in reading order, to
 * a source object bound to this review.
 */
namespace Pelrenor.Domain;

public sealed class CadRecognitionReview
{
    private CadRecognitionReview(string regionId,string captureSha256,string mappingId,long revision,IReadOnlyList<CadRecognitionCandidate> candidates,IReadOnlyList<CadRecognitionVisualLine> originalLines,IReadOnlyList<CadRecognitionReviewLine> lines,IReadOnlyList<string> usedLineIds){RegionId=regionId;CaptureSha256=captureSha256;MappingId=mappingId;Revision=revision;Candidates=candidates;OriginalLines=originalLines;Lines=lines;UsedLineIds=usedLineIds;}
    /// <summary>
    /// UsedLineIds keeps every id that has ever named a line, including lines retired by merge or
    /// split, so RequireNewLineIds can refuse to reuse them.
    /// </summary>
    public string RegionId{get;} public string CaptureSha256{get;} public string MappingId{get;} public long Revision{get;} public IReadOnlyList<CadRecognitionCandidate> Candidates{get;} public IReadOnlyList<CadRecognitionVisualLine> OriginalLines{get;} public IReadOnlyList<CadRecognitionReviewLine> Lines{get;} private IReadOnlyList<string> UsedLineIds{get;}
    /// <summary>
    /// Take(2001) lets the 2000-item limit be detected without enumerating an unbounded sequence,
    /// and the text sums use long so they cannot overflow int. Each review line starts with its
    /// source equal to its initial text and lists only itself as an original line. The review
    /// starts at revision 0, with the visual line ids as used ids.
    /// </summary>
    public static CadRecognitionReview Create(string regionId,string captureSha256,string mappingId,IEnumerable<CadRecognitionCandidate> candidates,IEnumerable<CadRecognitionVisualLine> lines){CadRecognitionGuard.Id(regionId,nameof(regionId));CadRecognitionGuard.Sha256(captureSha256,nameof(captureSha256));CadRecognitionGuard.Id(mappingId,nameof(mappingId));ArgumentNullException.ThrowIfNull(candidates);ArgumentNullException.ThrowIfNull(lines);var c=candidates.Take(2001).ToArray();var l=lines.Take(2001).ToArray();if(c.Length>2000||c.Any(x=>x==null)||c.Sum(x=>(long)x.Text.Length)>2000000||c.Select(x=>x.Id).Distinct(StringComparer.Ordinal).Count()!=c.Length||l.Length>2000||l.Any(x=>x==null)||l.Sum(x=>(long)x.InitialText.Length)>2000000||l.Select(x=>x.Id).Distinct(StringComparer.Ordinal).Count()!=l.Length)throw new ArgumentException("Recognition input exceeds limits or repeats identities.");var byId=c.ToDictionary(x=>x.Id,StringComparer.Ordinal);if(l.Any(line=>line.CandidateIds.Any(id=>!byId.ContainsKey(id))))throw new ArgumentException("Visual line references an unknown candidate.",nameof(lines));var reviewLines=l.Select(line=>new CadRecognitionReviewLine(line.Id,line.InitialText,line.InitialText,line.Bounds,line.AngleDegrees,Array.AsReadOnly(new[]{line.Id}),line.CandidateIds,CadRecognitionTextReview.EvidenceIssues(line,byId))).ToArray();return new CadRecognitionReview(regionId,captureSha256,mappingId,0,Array.AsReadOnly(c),Array.AsReadOnly(l),Array.AsReadOnly(reviewLines),Array.AsReadOnly(l.Select(x=>x.Id).ToArray()));}
    /// <summary>
    /// Returns this when the normalized text equals the current source. Otherwise it keeps the
    /// exclusion flag and passes null for the adopted candidate, the correction run and the issues.
    /// </summary>
    public CadRecognitionReview EditLine(long expectedRevision,string lineId,string sourceText){CheckRevision(expectedRevision);var original=FindLine(lineId);var text=CadRecognitionGuard.SourceText(sourceText);return text==original.SourceText?this:Replace(original,original.Change(text,null,original.Excluded,null,null));}
    /// <summary>
    /// The candidate must be linked to this line. The Single lookup succeeds because Create
    /// rejected lines that reference unknown candidates, and merged or split lines only carry ids
    /// from earlier lines. Nothing changes when the same candidate is already adopted with
    /// identical text.
    /// </summary>
    public CadRecognitionReview AdoptCandidate(long expectedRevision,string lineId,string candidateId){CheckRevision(expectedRevision);var line=FindLine(lineId);if(!line.CandidateIds.Contains(candidateId,StringComparer.Ordinal))throw new ArgumentException("Candidate does not belong to the current line.",nameof(candidateId));var text=CadRecognitionGuard.SourceText(Candidates.Single(x=>x.Id==candidateId).Text);return line.AdoptedCandidateId==candidateId&&text==line.SourceText?this:Replace(line,line.Change(text,candidateId,line.Excluded,null,null));}

    public CadRecognitionReview AdoptTextSuggestion(long expectedRevision,string lineId,string text,string runId,IReadOnlyList<CadRecognitionIssue>? issues=null)
    {
        CheckRevision(expectedRevision);
        CadRecognitionGuard.Id(runId,nameof(runId));
        var line = FindLine(lineId);
        // Suggestions are refused on excluded lines, so the Change call below can pass false for
        // exclusion without altering it.
        if(line.Excluded)throw new InvalidOperationException("Excluded lines cannot adopt model suggestions.");
        text = CadRecognitionGuard.SourceText(text);
        // Returns a new review only when the text or the run id differs, and it clears any adopted
        // candidate.
        return text==line.SourceText && line.AdoptedTextCorrectionRunId==runId ? this : Replace(line,line.Change(text,null,false,runId,issues));
    }

    /// <summary>
    /// Toggling exclusion keeps the text, the candidate and the run id, and passes null issues to
    /// Change.
    /// </summary>
    public CadRecognitionReview SetExcluded(long expectedRevision,string lineId,bool excluded){CheckRevision(expectedRevision);var line=FindLine(lineId);return excluded==line.Excluded?this:Replace(line,line.Change(line.SourceText,line.AdoptedCandidateId,excluded,line.AdoptedTextCorrectionRunId,null));}
    /// <summary>
    /// All checks run before the already-confirmed shortcut, so re-confirming still needs a valid
    /// timestamp and the exact issue set. Sorting both sides makes the acknowledgement order
    /// irrelevant. The confirmation is stamped with Revision+1, the revision the returned review
    /// will carry. For example, confirming at revision 4 stamps 5, which matches the review that
    /// Next returns.
    /// </summary>
    public CadRecognitionReview ConfirmLine(long expectedRevision,string lineId,IEnumerable<string> acknowledgedIssueIds,DateTimeOffset confirmedAt){CheckRevision(expectedRevision);var line=FindLine(lineId);if(line.Excluded||string.IsNullOrWhiteSpace(line.SourceText)||line.Issues.Any(x=>x.Kind==CadRecognitionIssueKind.UnknownCharacter))throw new CadRecognitionReviewValidationException("Excluded, empty or unresolved source cannot be confirmed.");if(confirmedAt==default)throw new ArgumentException("Confirmation timestamp is required.",nameof(confirmedAt));var acknowledgements=CadRecognitionGuard.Ids(acknowledgedIssueIds,nameof(acknowledgedIssueIds),false);if(!acknowledgements.OrderBy(x=>x,StringComparer.Ordinal).SequenceEqual(line.Issues.Select(x=>x.Id).OrderBy(x=>x,StringComparer.Ordinal)))throw new ArgumentException("Confirmation must acknowledge exactly the current line issues.",nameof(acknowledgedIssueIds));return line.Confirmed?this:Replace(line,line.Confirm(new CadRecognitionConfirmation(line.ContentVersion,checked(Revision+1),CadRecognitionTextReview.Hash(line.SourceText),confirmedAt,acknowledgements)));}
    /// <summary>
    /// Indices must be consecutive and ascending: [3,4,5] passes, while [3,5] or [4,3] throws.
    /// Every line must be within 15 degrees of the first line. Initial and source texts are joined
    /// with the same separator. Original ids, candidate ids and evidence issues are deduplicated,
    /// keeping their first occurrence. The merged line takes the position of the first selected
    /// line. Only its new id is appended to the used ids, while the merged ids stay recorded there.
    /// </summary>
    public CadRecognitionReview MergeLines(long expectedRevision,IEnumerable<string> lineIds,string mergedLineId,CadRecognitionMergeJoin join){CheckRevision(expectedRevision);var ids=CadRecognitionGuard.Ids(lineIds,nameof(lineIds),true);if(ids.Count<2||!Enum.IsDefined(join))throw new ArgumentException("Merge needs at least two lines and a supported join.");RequireNewLineIds([mergedLineId]);var indices=ids.Select(IndexOf).ToArray();if(!indices.SequenceEqual(Enumerable.Range(indices[0],indices.Length)))throw new ArgumentException("Merge lines must be adjacent and in current reading order.",nameof(lineIds));var selected=indices.Select(i=>Lines[i]).ToArray();if(selected.Any(x=>x.Excluded)||selected.Any(x=>DirectedAngleDifference(x.AngleDegrees,selected[0].AngleDegrees)>15))throw new ArgumentException("Excluded or differently directed lines cannot be merged.",nameof(lineIds));var separator=join==CadRecognitionMergeJoin.NewLine?"\n":" ";var initial=CadRecognitionGuard.SourceText(string.Join(separator,selected.Select(x=>x.InitialText)));var source=CadRecognitionGuard.SourceText(string.Join(separator,selected.Select(x=>x.SourceText)));var merged=new CadRecognitionReviewLine(mergedLineId,initial,source,UnionBounds(selected.Select(x=>x.Bounds)),selected[0].AngleDegrees,UnionIds(selected.SelectMany(x=>x.OriginalLineIds)),UnionIds(selected.SelectMany(x=>x.CandidateIds)),CadRecognitionGuard.Issues(selected.SelectMany(x=>x.EvidenceIssues).DistinctBy(x=>x.Id)));var replacement=Lines.Take(indices[0]).Concat([merged]).Concat(Lines.Skip(indices[^1]+1)).ToArray();return Next(replacement,UsedLineIds.Concat([mergedLineId]));}
    /// <summary>
    /// Each part must lie inside the original's X/Y bounds and within 15 degrees of its angle.
    /// Parts keep the original's initial text, origin ids and candidates. Any earlier manual-split
    /// warning is removed before the warning is appended, so repeated splits do not duplicate it.
    /// The parts replace the original at its index.
    /// </summary>
    public CadRecognitionReview SplitLine(long expectedRevision,string lineId,IEnumerable<CadRecognitionSplitPart> parts){CheckRevision(expectedRevision);var index=IndexOf(lineId);var original=Lines[index];ArgumentNullException.ThrowIfNull(parts);var selected=parts.Take(201).ToArray();if(selected.Length is<2 or>200||selected.Any(x=>x==null)||original.Excluded)throw new ArgumentException("Split requires 2–200 explicit parts of an included line.",nameof(parts));RequireNewLineIds(selected.Select(x=>x.Id));if(selected.Any(x=>!Contains(original.Bounds,x.Bounds)||DirectedAngleDifference(x.AngleDegrees,original.AngleDegrees)>15))throw new ArgumentException("Split geometry must belong to the original line.",nameof(parts));var warning=CadRecognitionIssue.Create("evidence-manual-split",CadRecognitionIssueKind.Uncertainty,"Review split content and geometry; shared candidate links do not establish CAD member ownership.");var evidence=CadRecognitionGuard.Issues(original.EvidenceIssues.Where(x=>x.Id!=warning.Id).Append(warning));var replacement=selected.Select(x=>new CadRecognitionReviewLine(x.Id,original.InitialText,x.Text,x.Bounds,x.AngleDegrees,original.OriginalLineIds,original.CandidateIds,evidence)).ToArray();return Next(Lines.Take(index).Concat(replacement).Concat(Lines.Skip(index+1)),UsedLineIds.Concat(selected.Select(x=>x.Id)));}
    /// <summary>
    /// The ids must form a permutation of the current lines. An unchanged order returns this
    /// without a new revision.
    /// </summary>
    public CadRecognitionReview ReorderLines(long expectedRevision,IEnumerable<string> lineIds){CheckRevision(expectedRevision);var ids=CadRecognitionGuard.Ids(lineIds,nameof(lineIds),false);if(ids.Count!=Lines.Count||!ids.OrderBy(x=>x,StringComparer.Ordinal).SequenceEqual(Lines.Select(x=>x.Id).OrderBy(x=>x,StringComparer.Ordinal)))throw new ArgumentException("Reorder must cover every current line exactly once.",nameof(lineIds));return ids.SequenceEqual(Lines.Select(x=>x.Id))?this:Next(ids.Select(FindLine).ToArray(),UsedLineIds);}

    public CadRecognitionConfirmedSource FreezeConfirmedSource(long expectedRevision,IEnumerable<string> lineIds)
    {
        CheckRevision(expectedRevision);
        // A subset of lines is allowed here, unlike in ReorderLines.
        var ids=CadRecognitionGuard.Ids(lineIds,nameof(lineIds),true);
        var lines=ids.Select(FindLine).ToArray();
        // The requested ids must follow their relative order in Lines. With lines A, B and C,
        // [A,C] passes and [C,A] throws. Freezing does not change the revision.
        if(!ids.SequenceEqual(Lines.Where(x=>ids.Contains(x.Id,StringComparer.Ordinal)).Select(x=>x.Id))||lines.Any(x=>!x.Confirmed))throw new CadRecognitionReviewValidationException("Generation source must be confirmed and in current reading order.");
        return new CadRecognitionConfirmedSource(this,Array.AsReadOnly(lines));
    }

    /// <summary>
    /// Rejects a stale revision, so two edits based on the same revision cannot both apply.
    /// </summary>
    private void CheckRevision(long expected){if(expected!=Revision)throw new CadRecognitionRevisionConflictException();}
    private CadRecognitionReviewLine FindLine(string id)=>Lines[IndexOf(id)];
    /// <summary>
    /// Linear search over the current lines. Ids retired by merge or split are not found and throw.
    /// </summary>
    private int IndexOf(string id){CadRecognitionGuard.Id(id,nameof(id));for(var i=0;i<Lines.Count;i++)if(Lines[i].Id==id)return i;throw new ArgumentException("Unknown or retired recognition line.",nameof(id));}
    /// <summary>
    /// Total line-id history is capped at 20000, and no id that was already used may name a new
    /// line.
    /// </summary>
    private void RequireNewLineIds(IEnumerable<string> ids){var checkedIds=CadRecognitionGuard.Ids(ids,nameof(ids),true);if(UsedLineIds.Count+checkedIds.Count>20000||checkedIds.Any(x=>UsedLineIds.Contains(x,StringComparer.Ordinal)))throw new ArgumentException("Recognition line identity was already used or history exceeds its limit.",nameof(ids));}
    private CadRecognitionReview Replace(CadRecognitionReviewLine original,CadRecognitionReviewLine updated)=>Next(Lines.Select(x=>x.Id==original.Id?updated:x),UsedLineIds);
    /// <summary>
    /// Limits are checked against source text, not initial text. The checked increment throws
    /// OverflowException instead of wrapping at long.MaxValue.
    /// </summary>
    private CadRecognitionReview Next(IEnumerable<CadRecognitionReviewLine> lines,IEnumerable<string> usedIds){var checkedLines=lines.Take(2001).ToArray();if(checkedLines.Length>2000||checkedLines.Sum(x=>(long)x.SourceText.Length)>2000000)throw new CadRecognitionReviewValidationException("Recognition review exceeds its line or text limit.");return new CadRecognitionReview(RegionId,CaptureSha256,MappingId,checked(Revision+1),Candidates,OriginalLines,Array.AsReadOnly(checkedLines),Array.AsReadOnly(usedIds.ToArray()));}
    private static IReadOnlyList<string> UnionIds(IEnumerable<string> ids)=>Array.AsReadOnly(ids.Distinct(StringComparer.Ordinal).ToArray());
    /// <summary>
    /// Returns the shorter way round the circle: for 350 and 10, |340| % 360 = 340 and min(340, 20)
    /// = 20.
    /// </summary>
    private static double DirectedAngleDifference(double left,double right){var value=Math.Abs(left-right)%360;return Math.Min(value,360-value);}
    /// <summary>
    /// Only X and Y are compared, and touching edges count as contained.
    /// </summary>
    private static bool Contains(CadBounds3 outer,CadBounds3 inner)=>inner.Min.X>=outer.Min.X&&inner.Min.Y>=outer.Min.Y&&inner.Max.X<=outer.Max.X&&inner.Max.Y<=outer.Max.Y;
    /// <summary>
    /// The union keeps the X/Y extremes and sets Z to 0. Callers always pass at least two bounds,
    /// so Min and Max never see an empty array.
    /// </summary>
    private static CadBounds3 UnionBounds(IEnumerable<CadBounds3> bounds){var values=bounds.ToArray();return new(new(values.Min(x=>x.Min.X),values.Min(x=>x.Min.Y),0),new(values.Max(x=>x.Max.X),values.Max(x=>x.Max.Y),0));}
}
