/*
 * Chooses one layout candidate by checking each against native probe results. Select first
 * validates that the candidates form one consistent set and that the expected probe identity is
 * well formed. It then walks the candidates in ascending priority, matches probes by exact
 * candidate hash and collects blocking reason codes for each candidate. Every candidate gets an
 * evaluation, even after one has been selected. The first accepted candidate wins; if none passes,
 * a flag decides between asking for a shorter translation and requiring manual layout.
 */
namespace Pelrenor.Domain;

public sealed class CadLayoutSolver
{
    public CadLayoutDecision Select(
        IReadOnlyList<CadLayoutCandidate> candidates,
        IReadOnlyList<CadLayoutProbeResult> probes,
        string expectedProbeVersion,
        string drawingInstanceId,
        string sourceFingerprint,
        string styleFingerprint,
        string geometryFingerprint,
        bool shorterTranslationAlreadyTried)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(probes);
        // An empty set throws rather than producing a decision with no evaluations.
        if (candidates.Count == 0)
        {
            throw new ArgumentException("Layout candidate set cannot be empty.", nameof(candidates));
        }

        // Duplicate IDs (compared ordinally) or duplicate priorities would make the ordering and
        // the chosen candidate ambiguous.
        if (candidates.Select(static item => item.CandidateId).Distinct(StringComparer.Ordinal).Count() != candidates.Count
            || candidates.Select(static item => item.Priority).Distinct().Count() != candidates.Count)
        {
            throw new ArgumentException("Layout candidates require unique IDs and priorities.", nameof(candidates));
        }

        var first = candidates[0];
        // Every candidate is compared with the first one and must share its unit, translation,
        // source fingerprint and policy version. Each hash must be lowercase SHA-256, and height
        // and width factor must be finite and positive. A null MTextWidth is allowed, but a
        // present one must be finite and positive.
        if (candidates.Any(item => item.UnitId != first.UnitId
                                   || item.TranslationCandidateId != first.TranslationCandidateId
                                   || !string.Equals(item.SourceFingerprint, first.SourceFingerprint, StringComparison.Ordinal)
                                   || !string.Equals(item.PolicyVersion, first.PolicyVersion, StringComparison.Ordinal)
                                   || !TranslationUnit.IsLowerSha256(item.CandidateHash)
                                   || !double.IsFinite(item.TextHeight) || item.TextHeight <= 0
                                   || !double.IsFinite(item.WidthFactor) || item.WidthFactor <= 0
                                   || item.MTextWidth is { } width && (!double.IsFinite(width) || width <= 0)))
        {
            throw new ArgumentException("Layout candidates must describe one valid source and translation.", nameof(candidates));
        }

        // All five values are compared ordinally against each probe, so the three fingerprints
        // must already be in lowercase SHA-256 form.
        if (string.IsNullOrWhiteSpace(expectedProbeVersion)
            || string.IsNullOrWhiteSpace(drawingInstanceId)
            || !TranslationUnit.IsLowerSha256(sourceFingerprint)
            || !TranslationUnit.IsLowerSha256(styleFingerprint)
            || !TranslationUnit.IsLowerSha256(geometryFingerprint))
        {
            throw new ArgumentException("Expected native probe identity is invalid.");
        }

        var evaluations = new List<CadLayoutCandidateEvaluation>();
        CadLayoutCandidate? selected = null;
        CadLayoutProbeResult? selectedProbe = null;

        // Order comes from Priority, not list position. Candidates from the factory therefore
        // start with index 0, the natural layout.
        foreach (var candidate in candidates.OrderBy(item => item.Priority))
        {
            // Probes are matched by hash, not by candidate ID. With zero or several matches, no
            // other checks run for that candidate.
            var matching = probes.Where(item => string.Equals(item.CandidateHash, candidate.CandidateHash, StringComparison.Ordinal)).ToArray();
            var blocking = new List<string>();
            if (matching.Length == 0)
            {
                blocking.Add("probe.missing");
            }
            else if (matching.Length > 1)
            {
                blocking.Add("probe.ambiguous");
            }
            else
            {
                var probe = matching[0];
                // Any identity mismatch marks the probe stale. Its source fingerprint must equal
                // both the expected value and the candidate's own.
                if (!string.Equals(probe.ProbeVersion, expectedProbeVersion, StringComparison.Ordinal)
                    || !string.Equals(probe.DrawingInstanceId, drawingInstanceId, StringComparison.Ordinal)
                    || !string.Equals(probe.SourceFingerprint, sourceFingerprint, StringComparison.Ordinal)
                    || !string.Equals(probe.SourceFingerprint, candidate.SourceFingerprint, StringComparison.Ordinal)
                    || !string.Equals(probe.StyleFingerprint, styleFingerprint, StringComparison.Ordinal)
                    || !string.Equals(probe.GeometryFingerprint, geometryFingerprint, StringComparison.Ordinal))
                {
                    blocking.Add("probe.stale");
                }

                // These checks are not exclusive, so one probe can collect several codes, for
                // example probe.stale together with region.overflow.
                if (!probe.MeasurementSucceeded)
                {
                    blocking.Add("probe.measurement_failed");
                }

                // A null FitEvidence counts as an overflow, the same as a false fit.
                if (probe.FitEvidence is not { FitsAvailableRegion: true })
                {
                    blocking.Add("region.overflow");
                }

                // Only collisions flagged Blocking reject a candidate; non-blocking collisions are
                // ignored.
                if (probe.Collisions.Any(static item => item.Blocking))
                {
                    blocking.Add("collision.blocking");
                }
            }

            var accepted = blocking.Count == 0;
            evaluations.Add(new CadLayoutCandidateEvaluation(
                candidate.CandidateId,
                accepted,
                blocking.AsReadOnly()));
            // Later accepted candidates are still recorded as accepted but are not selected.
            // Indexing matching[0] is sound here, because acceptance implies exactly one match.
            if (accepted && selected is null)
            {
                selected = candidate;
                selectedProbe = matching[0];
            }
        }

        if (selected is not null)
        {
            return new CadLayoutDecision(
                CadLayoutDecisionStatus.PreviewReady,
                selected,
                selectedProbe,
                evaluations.AsReadOnly());
        }

        // No candidate passed, so there is no selection or probe. The flag decides whether a
        // shorter translation is requested or manual layout is required.
        return new CadLayoutDecision(
            shorterTranslationAlreadyTried
                ? CadLayoutDecisionStatus.ManualLayoutRequired
                : CadLayoutDecisionStatus.ShorterTranslationRequired,
            null,
            null,
            evaluations.AsReadOnly());
    }
}
