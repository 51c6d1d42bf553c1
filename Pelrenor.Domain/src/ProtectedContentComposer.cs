/*
 * Builds one protected source text for a group of CAD translation units, with a content
 * fingerprint. Compose first checks that each unit still matches its CAD snapshot. It then
 * replaces every protected token with an id ⟨G1⟩, ⟨G2⟩ and so on, numbered across all members in
 * order. The rewritten member texts are joined with language-aware spacing. Finally the member
 * ids, the source fingerprints and the joined text are hashed together.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Pelrenor.Domain;

public static class ProtectedContentComposer
{
    public static CadProtectedComposition Compose(
        IReadOnlyList<(TranslationUnit Unit, CadSourceSnapshot Source)> members,
        string sourceLanguage)
    {
        // Members are processed in list order, so reordering them changes both the ⟨Gn⟩ numbering
        // and the fingerprint.
        ArgumentNullException.ThrowIfNull(members);
        if (members.Count == 0)
            throw new ArgumentException("Protected composition requires at least one member.", nameof(members));
        if (string.IsNullOrWhiteSpace(sourceLanguage) || sourceLanguage.Length > 64)
            throw new ArgumentException("Source language is invalid.", nameof(sourceLanguage));

        var globalTokenIndex = 0;
        var runs = new List<ComposedCadProtectedRun>();
        var protectedParts = new List<string>(members.Count);
        foreach (var member in members)
        {
            if (member.Unit.SourceId != member.Source.Id
                || !string.Equals(member.Unit.SourceText, member.Source.NormalizedText, StringComparison.Ordinal)
                || !string.Equals(member.Unit.SourceFingerprint, member.Source.SourceFingerprint, StringComparison.Ordinal))
                throw new InvalidOperationException("Grouping member no longer matches its CAD source snapshot.");

            // The run lists must match pairwise by position on Token and Kind, not merely as sets.
            if (member.Unit.ProtectedRuns.Count != member.Source.ProtectedRuns.Count
                || member.Unit.ProtectedRuns.Where((run, index)
                    => !string.Equals(run.Token, member.Source.ProtectedRuns[index].Token, StringComparison.Ordinal)
                       || !string.Equals(run.Kind, member.Source.ProtectedRuns[index].Kind, StringComparison.Ordinal)).Any())
                throw new InvalidOperationException("Translation and CAD protected runs no longer match.");

            var protectedSource = member.Source.NormalizedText;
            var localTokenMap = new List<(string Sentinel, string ComposedId)>();
            var previousPosition = -1;
            foreach (var run in member.Source.ProtectedRuns)
            {
                // The count runs on the partly rewritten text, so it also catches a token that
                // appears inside an earlier replacement. Overlapping matches are counted once: in
                // "aaa", "aa" counts 1.
                if (CountOccurrences(protectedSource, run.Token) != 1)
                    throw new InvalidOperationException("Protected source token must occur exactly once in its source.");
                var position = protectedSource.IndexOf(run.Token, StringComparison.Ordinal);
                // Positions only increase, so runs must be listed in the order they appear in the
                // text.
                if (position <= previousPosition)
                    throw new InvalidOperationException("Protected source tokens must follow their text order.");
                previousPosition = position;
                // A temporary sentinel is inserted first, so already-inserted ⟨Gn⟩ ids never take
                // part in later token searches. The sentinel uses the index before increment, so
                // the first run gets sentinel 0 and then ⟨G1⟩.
                var sentinel = CreateSentinel(protectedSource, globalTokenIndex);
                protectedSource = protectedSource.Replace(run.Token, sentinel, StringComparison.Ordinal);
                var composed = "⟨G" + ++globalTokenIndex + "⟩";
                localTokenMap.Add((sentinel, composed));
                runs.Add(new ComposedCadProtectedRun(
                    composed,
                    member.Source.Id,
                    run.Token,
                    run.Kind,
                    run.OriginalText));
            }
            // Sentinels are swapped for their composed ids only after every run of this member has
            // been placed.
            foreach (var (sentinel, composed) in localTokenMap)
                protectedSource = protectedSource.Replace(sentinel, composed, StringComparison.Ordinal);
            protectedParts.Add(protectedSource);
        }

        var origin = JoinText(protectedParts, sourceLanguage);
        var fingerprintInput = new StringBuilder();
        // Each value is length-prefixed so that the boundaries between values cannot shift. For
        // example, "ab"+"c" gives "2:ab1:c", while "a"+"bc" gives "1:a2:bc".
        foreach (var member in members)
        {
            AppendFingerprintPart(fingerprintInput, member.Source.Id.Value);
            AppendFingerprintPart(fingerprintInput, member.Source.SourceFingerprint);
        }
        AppendFingerprintPart(fingerprintInput, origin);
        return new CadProtectedComposition(
            origin,
            Sha256(fingerprintInput.ToString()),
            new ReadOnlyCollection<ComposedCadProtectedRun>(runs));
    }

    private static int CountOccurrences(string text, string value)
    {
        var count = 0;
        var index = 0;
        // Each search resumes after the previous match, so matches never overlap.
        while ((index = text.IndexOf(value, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            index += value.Length;
        }
        return count;
    }

    private static string CreateSentinel(string text, int index)
    {
        var sentinel = "\uE000TW_GROUP_" + index.ToString(CultureInfo.InvariantCulture) + "\uE001";
        while (text.IndexOf(sentinel, StringComparison.Ordinal) >= 0)
            sentinel = "\uE000" + sentinel;
        return sentinel;
    }

    private static string JoinText(IEnumerable<string> parts, string sourceLanguage)
    {
        var builder = new StringBuilder();
        // Languages whose code starts with zh, ja, jp or ko are joined with no separator at all.
        var concatenatedScript = sourceLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                                 || sourceLanguage.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
                                 || sourceLanguage.StartsWith("jp", StringComparison.OrdinalIgnoreCase)
                                 || sourceLanguage.StartsWith("ko", StringComparison.OrdinalIgnoreCase);
        foreach (var part in parts)
        {
            // A space is added only between parts when the previous character and the next part's
            // first character both call for one.
            if (builder.Length > 0 && !concatenatedScript
                                   && NeedsSpace(builder[^1], part[0]))
                builder.Append(' ');
            builder.Append(part);
        }
        return builder.ToString();
    }

    private static bool NeedsSpace(char previous, char next)
    {
        if (char.IsWhiteSpace(previous) || char.IsWhiteSpace(next)) return false;
        const string noLeadingSpace = ".,!?;:)]}，。！？；：、）】》";
        const string noTrailingSpace = "([{<【《";
        // A space is never added before closing punctuation or after opening brackets. The check
        // covers both ASCII and full-width forms.
        if (noLeadingSpace.IndexOf(next) >= 0) return false;
        if (noTrailingSpace.IndexOf(previous) >= 0) return false;
        // Only letter or digit on both sides gets a space. "Hello" and "World" become "Hello
        // World", while "Hello" and "." become "Hello.".
        return char.IsLetterOrDigit(previous) && char.IsLetterOrDigit(next);
    }

    private static void AppendFingerprintPart(StringBuilder builder, string value)
        => builder.Append(value.Length.ToString(CultureInfo.InvariantCulture))
            .Append(':').Append(value);

    private static string Sha256(string value)
    {
        using var sha = SHA256.Create();
        // The result is the UTF-8 bytes hashed and written as 64 lowercase hex characters.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
