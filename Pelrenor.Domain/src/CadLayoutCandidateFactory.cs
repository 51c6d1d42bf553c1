/*
 * Builds the ordered set of layout variants for one translated DBText or MText object. Each
 * variant changes height, width factor or MText width from the source style, using a layout
 * policy. Create first checks that the unit, source snapshot and translation candidate all
 * describe the same source. It then builds drafts by object type and turns each draft into a
 * candidate. A draft's position in the list becomes its priority, and its ID comes from
 * ComputeCandidateHash, so identical inputs always give identical IDs.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Pelrenor.Domain;

public sealed class CadLayoutCandidateFactory
{
    public IReadOnlyList<CadLayoutCandidate> Create(
        TranslationUnit unit,
        CadSourceSnapshot source,
        TranslationCandidate translationCandidate,
        CadLayoutPolicy? policy = null)
    {
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(translationCandidate);
        // The unit must belong to the snapshot and the translation must belong to the unit. Both
        // fingerprints must also equal the snapshot's exactly, so a candidate is never built from
        // a translation of an older source.
        if (unit.SourceId != source.Id
            || translationCandidate.UnitId != unit.Id
            || !string.Equals(unit.SourceFingerprint, source.SourceFingerprint, StringComparison.Ordinal)
            || !string.Equals(translationCandidate.SourceFingerprint, source.SourceFingerprint, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Layout input no longer matches the CAD source snapshot.");
        }

        // The type check ignores case. Any other object type throws rather than returning an empty
        // list.
        if (!string.Equals(source.ObjectType, "DBText", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(source.ObjectType, "MText", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Automatic layout candidates currently support DBText and MText only.");
        }

        // Every variant height is derived from this value by multiplication, so a zero or negative
        // height could never give a usable variant.
        if (source.Style.Height <= 0)
        {
            throw new InvalidOperationException("Automatic layout candidates require a positive source text height.");
        }

        // The policy Version goes into every hash, so the same draft under a different policy gets
        // a different ID.
        var layoutPolicy = policy ?? CadLayoutPolicy.Create(1.25, 0.9, 0.9);
        // The Natural draft is always first, so it gets priority 0. It keeps the source values
        // unchanged, including a null MTextWidth.
        var drafts = new List<CandidateDraft>
        {
            new(CadLayoutStrategy.Natural, source.Style.Height, source.Style.WidthFactor, source.MTextWidth)
        };

        if (string.Equals(source.ObjectType, "MText", StringComparison.OrdinalIgnoreCase))
        {
            // Only a positive width is expanded, so MText yields three drafts, or two when the
            // width is null or zero. For example, a width of 80 with a scale of 1.5 gives 120.
            if (source.MTextWidth is > 0)
            {
                drafts.Add(new CandidateDraft(
                    CadLayoutStrategy.ExpandMTextWidth,
                    source.Style.Height,
                    source.Style.WidthFactor,
                    source.MTextWidth.Value * layoutPolicy.ExpandedMTextWidthScale));
            }

            drafts.Add(new CandidateDraft(
                CadLayoutStrategy.ReduceTextHeight,
                source.Style.Height * layoutPolicy.ReducedTextHeightScale,
                source.Style.WidthFactor,
                source.MTextWidth));
        }
        else
        {
            // DBText always yields exactly three drafts. This second one changes only the width
            // factor.
            drafts.Add(new CandidateDraft(
                CadLayoutStrategy.AdjustWidthFactor,
                source.Style.Height,
                source.Style.WidthFactor * layoutPolicy.AdjustedWidthFactorScale,
                source.MTextWidth));
            // Combines the reduced height with the adjusted width factor. For example, height 2.5
            // and width factor 1.0 with scales 0.8 and 0.9 give 2.0 and 0.9.
            drafts.Add(new CandidateDraft(
                CadLayoutStrategy.ReduceTextHeight,
                source.Style.Height * layoutPolicy.ReducedTextHeightScale,
                source.Style.WidthFactor * layoutPolicy.AdjustedWidthFactorScale,
                source.MTextWidth));
        }

        var candidates = new List<CadLayoutCandidate>(drafts.Count);
        for (var index = 0; index < drafts.Count; index++)
        {
            var draft = drafts[index];
            var hash = ComputeCandidateHash(unit, translationCandidate, draft, layoutPolicy.Version);
            // The ID is "layout_" plus the first 24 hex characters of the hash. The full hash is
            // also stored, and the solver matches probes to candidates by that hash.
            candidates.Add(new CadLayoutCandidate(
                "layout_" + hash[..24],
                unit.Id,
                translationCandidate.Id,
                source.SourceFingerprint,
                translationCandidate.TargetText,
                draft.Strategy,
                index,
                draft.TextHeight,
                draft.WidthFactor,
                draft.MTextWidth,
                "preserve_anchor",
                layoutPolicy.Version,
                hash));
        }

        return candidates.AsReadOnly();
    }

    /// <summary>
    /// Builds a canonical string from the fields in fixed order and returns its SHA-256 as 64
    /// lowercase hex characters. Changing the order, the formatting or the field set changes every
    /// candidate ID.
    /// </summary>
    static string ComputeCandidateHash(
        TranslationUnit unit,
        TranslationCandidate translationCandidate,
        CandidateDraft draft,
        string policyVersion)
    {
        var canonical = new StringBuilder();
        Append(canonical, unit.Id.Value);
        Append(canonical, unit.SourceFingerprint);
        Append(canonical, translationCandidate.Id.Value);
        Append(canonical, translationCandidate.TargetText);
        Append(canonical, draft.Strategy.ToString());
        // Round-trip format with the invariant culture makes the text independent of locale, so
        // 0.9 hashes the same where the decimal separator is a comma.
        Append(canonical, draft.TextHeight.ToString("R", CultureInfo.InvariantCulture));
        Append(canonical, draft.WidthFactor.ToString("R", CultureInfo.InvariantCulture));
        // A null width is encoded as "0:", which no formatted number can produce.
        Append(canonical, draft.MTextWidth?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty);
        Append(canonical, "preserve_anchor");
        Append(canonical, policyVersion);
        using var sha256 = SHA256.Create();
        // ToHexString returns uppercase, and the solver requires lowercase hashes through
        // TranslationUnit.IsLowerSha256.
        return Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(canonical.ToString()))).ToLowerInvariant();
    }

    static void Append(StringBuilder builder, string value)
    {
        // The length prefix keeps field boundaries unambiguous. For example, "a" then "bc" gives
        // "1:a2:bc", while "ab" then "c" gives "2:ab1:c".
        builder.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
    }

    /// <summary>
    /// Holds one variant's strategy and layout values before its hash, ID and priority are
    /// assigned.
    /// </summary>
    sealed record CandidateDraft(
        CadLayoutStrategy Strategy,
        double TextHeight,
        double WidthFactor,
        double? MTextWidth);
}
