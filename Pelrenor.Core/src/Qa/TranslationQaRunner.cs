using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Sessions;

namespace Pelrenor.Core.Qa;

/// <summary>
/// Deterministic checks of each unit's translation. Validate replaces the findings of its own codes
/// (translation.empty, placeholder.*, terminology.*, layout.overflow_risk, glossary.conflict) and
/// keeps every other finding, so running it again gives the same result.
/// </summary>
public sealed class TranslationQaRunner
{
    /// <summary>
    /// Estimated target width above this multiple of the source width risks overflowing the
    /// source's space in the drawing.
    /// </summary>
    private const double OverflowWidthRatio = 2.0;

    public TranslationSession Validate(
        TranslationSession session,
        TranslationKnowledgeBase knowledgeBase,
        string sourceLanguage,
        string targetLanguage)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(knowledgeBase);
        return session with
        {
            Units = session.Units
                .Select(unit => unit with
                {
                    QaFindings = unit.QaFindings
                        .Where(static finding => !IsOwnCode(finding.Code))
                        .Concat(Check(unit, knowledgeBase.Glossary, sourceLanguage, targetLanguage))
                        .ToArray()
                })
                .ToArray()
        };
    }

    private static IEnumerable<QaFinding> Check(TranslationUnit unit, Glossary glossary, string sourceLanguage, string targetLanguage)
    {
        var source = string.IsNullOrWhiteSpace(unit.NormalizedText) ? unit.SourceText : unit.NormalizedText;
        var target = unit.TargetText ?? string.Empty;
        var terms = glossary.FindTerms(source, sourceLanguage, targetLanguage, string.Empty)
            .GroupBy(static term => term.SourceText, StringComparer.Ordinal)
            .ToArray();

        foreach (var group in terms)
        {
            var targets = group.Where(static term => !term.DoNotTranslate).Select(static term => term.TargetText).Distinct(StringComparer.Ordinal).ToArray();
            if (targets.Length > 1)
            {
                yield return new QaFinding("glossary.conflict", "low", $"术语“{group.Key}”有多个译文候选：{string.Join(" / ", targets)}");
            }
        }

        var placeholders = unit.SourceEntity.Placeholders;
        foreach (var token in placeholders.Where(static token => string.IsNullOrWhiteSpace(token.OriginalText) || string.IsNullOrWhiteSpace(token.NormalizedText)))
        {
            yield return new QaFinding("placeholder.empty_token", "medium", $"占位符（{token.Kind}）缺少内容。");
        }

        if (string.IsNullOrWhiteSpace(target))
        {
            if (!string.IsNullOrWhiteSpace(source))
            {
                yield return new QaFinding("translation.empty", "blocker", "译文为空。");
            }

            yield break;
        }

        var tokens = placeholders
            .Select(static token => token.NormalizedText)
            .Where(static text => !string.IsNullOrWhiteSpace(text))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var missing = tokens.Where(token => !target.Contains(token, StringComparison.Ordinal)).ToArray();
        foreach (var token in missing)
        {
            yield return new QaFinding("placeholder.missing", "blocker", $"译文缺少占位符 {token}。");
        }

        foreach (var token in tokens.Where(token => Count(target, token) > Count(source, token)))
        {
            yield return new QaFinding("placeholder.duplicate", "high", $"占位符 {token} 在译文中重复出现。");
        }

        if (missing.Length == 0 && !tokens.OrderBy(token => source.IndexOf(token, StringComparison.Ordinal))
                .SequenceEqual(tokens.OrderBy(token => target.IndexOf(token, StringComparison.Ordinal))))
        {
            yield return new QaFinding("placeholder.order", "high", "译文中的占位符顺序与原文不一致。");
        }

        foreach (var group in terms)
        {
            var term = group.First();
            if (term.DoNotTranslate)
            {
                if (!target.Contains(term.SourceText, StringComparison.Ordinal))
                {
                    yield return new QaFinding("terminology.do_not_translate_missing", "high", $"译文缺少禁译词“{term.SourceText}”。");
                }
            }
            else if (!group.Any(candidate => target.Contains(candidate.TargetText, StringComparison.OrdinalIgnoreCase)))
            {
                yield return new QaFinding("terminology.target_missing", "high", $"术语“{term.SourceText}”应译为“{term.TargetText}”。");
            }
        }

        var sourceWidth = EstimateWidth(source);
        if (sourceWidth > 0 && EstimateWidth(target) > sourceWidth * OverflowWidthRatio)
        {
            yield return new QaFinding("layout.overflow_risk", "medium", "译文明显长于原文，写回后可能超出原有文字范围。");
        }
    }

    private static bool IsOwnCode(string code)
        => string.Equals(code, "translation.empty", StringComparison.OrdinalIgnoreCase)
           || string.Equals(code, "layout.overflow_risk", StringComparison.OrdinalIgnoreCase)
           || string.Equals(code, "glossary.conflict", StringComparison.OrdinalIgnoreCase)
           || code.StartsWith("placeholder.", StringComparison.OrdinalIgnoreCase)
           || code.StartsWith("terminology.", StringComparison.OrdinalIgnoreCase);

    private static int Count(string text, string token)
    {
        var count = 0;
        for (var index = text.IndexOf(token, StringComparison.Ordinal); index >= 0; index = text.IndexOf(token, index + token.Length, StringComparison.Ordinal))
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Width in em: CJK and full-width characters count 1, everything else about half.
    /// </summary>
    private static double EstimateWidth(string text)
        => text.Sum(static character => character >= '\u2E80' ? 1.0 : char.IsWhiteSpace(character) ? 0.3 : 0.55);
}
