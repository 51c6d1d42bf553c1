/*
 * Builds an immutable snapshot of a review's confirmed lines together with a SHA-256 fingerprint
 * over them. The constructor takes the review's identity fields and revision, then writes them and
 * every line's ids, text, geometry and confirmation into one length-prefixed string, which
 * CadRecognitionTextReview.Hash turns into SourceSha256, so a change to any covered value changes
 * the fingerprint.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace Pelrenor.Domain;

public sealed class CadRecognitionConfirmedSource
{
    internal CadRecognitionConfirmedSource(
        CadRecognitionReview review,
        IReadOnlyList<CadRecognitionReviewLine> lines)
    {
        RegionId = review.RegionId;
        CaptureSha256 = review.CaptureSha256;
        MappingId = review.MappingId;
        ReviewRevision = review.Revision;
        Lines = lines;
        var canonical = new StringBuilder();
        // Each list below is preceded by its count, so the end of one list cannot be read as items
        // of the next field.
        Append(RegionId); Append(CaptureSha256); Append(MappingId); Append(ReviewRevision.ToString(CultureInfo.InvariantCulture));
        foreach (var line in lines)
        {
            Append(line.Id); Append(line.SourceText); Append(line.ContentVersion.ToString(CultureInfo.InvariantCulture));
            Append(line.AdoptedCandidateId ?? string.Empty); Append(line.OriginalLineIds.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var item in line.OriginalLineIds) Append(item);
            Append(line.CandidateIds.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var item in line.CandidateIds) Append(item);
            // The "R" format writes each coordinate and the angle in round-trip form, so even tiny
            // numeric differences change the hash.
            foreach (var value in new[] { line.Bounds.Min.X, line.Bounds.Min.Y, line.Bounds.Max.X, line.Bounds.Max.Y, line.AngleDegrees })
                Append(value.ToString("R", CultureInfo.InvariantCulture));
            Append(line.Confirmation.TextSha256);
            // Converting to UTC first makes the same instant produce the same text whatever offset
            // it was recorded with.
            Append(line.Confirmation.ConfirmedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            Append(line.Confirmation.AcknowledgedIssueIds.Count.ToString(CultureInfo.InvariantCulture));
            // Acknowledged issue ids are sorted ordinally, so their order does not affect the
            // hash, whereas the order of original and candidate ids does.
            foreach (var item in line.Confirmation.AcknowledgedIssueIds.Order(StringComparer.Ordinal)) Append(item);
        }
        SourceSha256 = CadRecognitionTextReview.Hash(canonical.ToString());

        // Writes length, colon, then value: "ab","c" gives 2:ab1:c while "a","bc" gives 1:a2:bc,
        // so field boundaries stay unambiguous.
        void Append(string value)
        {
            canonical.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
        }
    }

    public string RegionId { get; }
    public string CaptureSha256 { get; }
    public string MappingId { get; }
    public long ReviewRevision { get; }
    public string SourceSha256 { get; }
    public IReadOnlyList<CadRecognitionReviewLine> Lines { get; }
}
