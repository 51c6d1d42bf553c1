/*
 * Grades one translated text against its source unit and returns a list of findings, leaving the
 * text unchanged. It checks five things in turn: an empty result, whether each protected token
 * appears exactly once, whether those tokens keep source order, the glossary expectations, and a
 * length or line budget. The session calls Check once per candidate and adds its own info finding
 * through Finding. It then uses the severities of all findings to decide between passed and needs
 * review.
 */
using Pelrenor.Contracts.TranslationWorker;

namespace Pelrenor.TranslationWorker;

/// <summary>
/// Checks one candidate against its unit: empty text and lost or repeated protected runs are
/// blockers; protected runs out of source order, glossary terms not carried over, a glossary tie and
/// text longer than a shortening constraint allows are warnings.
/// </summary>
internal static class TranslationQualityChecks
{
    internal static List<WorkerQaFindingDto> Check(
        WorkerTranslationUnitDto unit,
        string target,
        IReadOnlyList<GlossaryMatch> terms)
    {
        // Checks do not stop at the first problem, so one candidate can collect several blockers
        // and warnings.
        var findings = new List<WorkerQaFindingDto>();
        if (string.IsNullOrWhiteSpace(target))
        {
            findings.Add(Finding("translation.empty", WorkerQaSeverities.Blocker, "The translation is empty."));
        }

        var intact = true;
        foreach (var run in unit.ProtectedRuns)
        {
            // Each token must occur exactly once; zero occurrences is reported as missing, and two
            // or more as duplicated with the count.
            var count = Count(target, run.Token);
            if (count != 1)
            {
                intact = false;
                findings.Add(count == 0
                    ? Finding("placeholder.missing", WorkerQaSeverities.Blocker, $"Protected run {run.Token} is missing.")
                    : Finding("placeholder.duplicate", WorkerQaSeverities.Blocker, $"Protected run {run.Token} occurs {count} times."));
            }
        }

        // Runs are sorted by where they first appear in the source, and each one is mapped to its
        // position in the target.
        var targetOrder = unit.ProtectedRuns
            .OrderBy(run => unit.SourceText.IndexOf(run.Token, StringComparison.Ordinal))
            .Select(run => target.IndexOf(run.Token, StringComparison.Ordinal))
            .ToArray();
        // The order check runs only when every run occurs once, since a missing run would give
        // position -1. Example: source "{0} a {1}" and target "{1} b {0}" give positions [6, 0],
        // and 6 > 0 raises the warning.
        if (intact && targetOrder.Zip(targetOrder.Skip(1)).Any(pair => pair.First > pair.Second))
        {
            findings.Add(Finding("placeholder.order", WorkerQaSeverities.Warning, "Protected runs are not in source order."));
        }

        foreach (var term in terms)
        {
            var rule = term.Rule;
            if (term.Conflict)
            {
                findings.Add(Finding("glossary.conflict", WorkerQaSeverities.Warning, $"Glossary term '{rule.SourceText}' has several equal targets."));
            }

            // A do-not-translate rule expects the source term itself in the target; other rules
            // expect the target term. Both matches ignore case.
            if (!target.Contains(rule.DoNotTranslate ? rule.SourceText : rule.TargetText, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(rule.DoNotTranslate
                    ? Finding("terminology.do_not_translate_missing", WorkerQaSeverities.Warning, $"'{rule.SourceText}' must stay untranslated.")
                    : Finding("terminology.target_missing", WorkerQaSeverities.Warning, $"'{rule.SourceText}' should be translated as '{rule.TargetText}'."));
            }
        }

        // Example: a reference of 20 characters with ratio 1.2 allows 24 characters, so 25 warns.
        // A MaxLineCount of 0 turns off the line limit, and "a\nb" counts as 2 lines.
        if (unit.ShorteningConstraint is { } constraint &&
            (target.Length > Math.Floor(constraint.ReferenceTargetText.Length * constraint.MaxLengthRatio) ||
                (constraint.MaxLineCount > 0 && target.Split('\n').Length > constraint.MaxLineCount)))
        {
            findings.Add(Finding("layout.overflow_risk", WorkerQaSeverities.Warning, "The shortened text exceeds its length or line limit."));
        }

        return findings;
    }

    internal static WorkerQaFindingDto Finding(string code, string severity, string message) =>
        new() { Code = code, Severity = severity, Message = message };

    private static int Count(string text, string token)
    {
        var count = 0;
        // Each search resumes after the end of the previous match, so overlaps count once: "aaa"
        // holds "aa" once. Validate rejects empty tokens before any unit gets here.
        for (var index = text.IndexOf(token, StringComparison.Ordinal); index >= 0; index = text.IndexOf(token, index + token.Length, StringComparison.Ordinal))
        {
            count++;
        }

        return count;
    }
}
