/*
 * Defines recognition results as validated values: candidates with text, optional score, planar
 * bounds and angle; issues attached to results; and visual lines that group candidate IDs. Each
 * type has a private constructor and a static Create that runs CadRecognitionGuard checks first,
 * so Create is the only way to obtain an instance. The guard holds the shared rules for
 * identities, Unicode well-formedness, bounds and angle, and bounded, duplicate-free lists.
 */
namespace Pelrenor.Domain;

public sealed class CadRecognitionCandidate
{
    CadRecognitionCandidate(string id, CadRecognitionRoute route, string text,
        double? score, CadBounds3 bounds, double angleDegrees,
        IReadOnlyList<CadRecognitionIssue> issues)
    {
        Id = id;
        Route = route;
        Text = text;
        Score = score;
        Bounds = bounds;
        AngleDegrees = angleDegrees;
        Issues = issues;
    }

    public string Id { get; }
    public CadRecognitionRoute Route { get; }
    public string Text { get; }
    public double? Score { get; }
    public CadBounds3 Bounds { get; }
    public double AngleDegrees { get; }
    public IReadOnlyList<CadRecognitionIssue> Issues { get; }

    /// <summary>
    /// The text may be empty and may hold up to 20,000 characters. Unlike SourceText, it allows
    /// control characters other than NUL and keeps line endings as given. A score is optional and
    /// has no range limit, but a present score must be finite.
    /// </summary>
    public static CadRecognitionCandidate Create(string id, CadRecognitionRoute route,
        string text, double? score, CadBounds3 bounds, double angleDegrees,
        IEnumerable<CadRecognitionIssue>? issues = null)
    {
        CadRecognitionGuard.Id(id, nameof(id));
        if (!Enum.IsDefined(route)) throw new ArgumentOutOfRangeException(nameof(route));
        if (text is null || text.Length > 20_000 || text.Contains('\0'))
            throw new ArgumentException("Recognition candidate text is invalid.", nameof(text));
        CadRecognitionGuard.Unicode(text);
        if (score is not null && !double.IsFinite(score.Value))
            throw new ArgumentOutOfRangeException(nameof(score));
        CadRecognitionGuard.Geometry(bounds, angleDegrees);
        // A null issue list becomes an empty read-only list.
        return new CadRecognitionCandidate(id, route, text, score, bounds, angleDegrees,
            CadRecognitionGuard.Issues(issues));
    }
}

public sealed record CadRecognitionIssue
{
    CadRecognitionIssue(string id, CadRecognitionIssueKind kind, string reason)
    {
        Id = id;
        Kind = kind;
        Reason = reason;
    }

    public string Id { get; }
    public CadRecognitionIssueKind Kind { get; }
    public string Reason { get; }

    /// <summary>
    /// The reason must be non-blank, at most 2048 characters and free of NUL. The kind must be a
    /// defined enum value, so a cast integer outside the enum throws.
    /// </summary>
    public static CadRecognitionIssue Create(string id, CadRecognitionIssueKind kind,
        string reason)
    {
        CadRecognitionGuard.Id(id, nameof(id));
        if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 2048 || reason.Contains('\0'))
            throw new ArgumentException("Recognition issue reason is invalid.", nameof(reason));
        return new CadRecognitionIssue(id, kind, reason);
    }
}

public sealed class CadRecognitionVisualLine
{
    CadRecognitionVisualLine(string id, string initialText, CadBounds3 bounds,
        double angleDegrees, IReadOnlyList<string> candidateIds,
        IReadOnlyList<CadRecognitionIssue> issues)
    {
        Id = id;
        InitialText = initialText;
        Bounds = bounds;
        AngleDegrees = angleDegrees;
        CandidateIds = candidateIds;
        Issues = issues;
    }

    public string Id { get; }
    public string InitialText { get; }
    public CadBounds3 Bounds { get; }
    public double AngleDegrees { get; }
    public IReadOnlyList<string> CandidateIds { get; }
    public IReadOnlyList<CadRecognitionIssue> Issues { get; }

    /// <summary>
    /// A visual line must reference at least one candidate ID, with no repeats. Its initial text is
    /// stored with line endings normalized.
    /// </summary>
    public static CadRecognitionVisualLine Create(string id, string initialText,
        CadBounds3 bounds, double angleDegrees, IEnumerable<string> candidateIds,
        IEnumerable<CadRecognitionIssue>? issues = null)
    {
        CadRecognitionGuard.Id(id, nameof(id));
        CadRecognitionGuard.Geometry(bounds, angleDegrees);
        return new CadRecognitionVisualLine(id, CadRecognitionGuard.SourceText(initialText),
            bounds, angleDegrees, CadRecognitionGuard.Ids(candidateIds, nameof(candidateIds), true),
            CadRecognitionGuard.Issues(issues));
    }
}

static class CadRecognitionGuard
{
    /// <summary>
    /// An identity must be non-blank, at most 128 characters, free of control characters and
    /// without surrounding whitespace. For example, " a" is rejected because trimming changes it.
    /// </summary>
    public static void Id(string value, string name = "id")
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || value != value.Trim()
            || value.Any(char.IsControl))
            throw new ArgumentException("Recognition identity is invalid.", name);
    }

    /// <summary>
    /// The value must be exactly 64 characters of 0-9 and a-f. An uppercase "A" is rejected.
    /// </summary>
    public static void Sha256(string value, string name)
    {
        if (value is null || value.Length != 64 || value.Any(static c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new ArgumentException("Lowercase SHA256 is required.", name);
    }

    /// <summary>
    /// Rejects control characters except CR and LF, then returns the text with all line breaks as
    /// LF. For example, "a\r\nb\rc" becomes "a\nb\nc". Replacing CRLF first keeps a CRLF pair from
    /// turning into two LFs.
    /// </summary>
    public static string SourceText(string text)
    {
        if (text is null || text.Length > 20_000 || text.Any(static c => char.IsControl(c) && c is not ('\n' or '\r')))
            throw new ArgumentException("Recognition source text is invalid.", nameof(text));
        Unicode(text);
        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }

    /// <summary>
    /// Walks the UTF-16 units so that each high surrogate is immediately followed by a low one, and
    /// the index then steps past the pair. A lone high surrogate at the end, or any unpaired low
    /// surrogate, throws.
    /// </summary>
    public static void Unicode(string text)
    {
        for (var index = 0; index < text.Length; index++)
        {
            if (char.IsHighSurrogate(text[index]))
            {
                if (++index >= text.Length || !char.IsLowSurrogate(text[index]))
                    throw new ArgumentException("Recognition source contains invalid Unicode.", nameof(text));
            }
            else if (char.IsLowSurrogate(text[index]))
            {
                throw new ArgumentException("Recognition source contains invalid Unicode.", nameof(text));
            }
        }
    }

    /// <summary>
    /// The bounds must pass their own validation, lie on Z = 0 and have positive extent in both X
    /// and Y. The angle must be finite and within 0 up to but not including 360, so a full turn
    /// must be given as 0.
    /// </summary>
    public static void Geometry(CadBounds3 bounds, double angleDegrees)
    {
        ArgumentNullException.ThrowIfNull(bounds);
        bounds.Validate();
        if (bounds.Min.Z != 0.0 || bounds.Max.Z != 0.0
            || bounds.Min.X >= bounds.Max.X || bounds.Min.Y >= bounds.Max.Y
            || !double.IsFinite(angleDegrees) || angleDegrees < 0.0 || angleDegrees >= 360.0)
        {
            throw new ArgumentException("Recognition line requires finite WCS XY bounds and directed degrees.");
        }
    }

    /// <summary>
    /// Taking 2001 reads at most one item past the limit, so a very long sequence is not fully
    /// enumerated. Each item must pass Id, and ordinal duplicates throw.
    /// </summary>
    public static IReadOnlyList<string> Ids(IEnumerable<string> values, string name,
        bool requireNonEmpty)
    {
        ArgumentNullException.ThrowIfNull(values);
        var result = values.Take(2001).ToArray();
        if (result.Length > 2000 || requireNonEmpty && result.Length == 0)
            throw new ArgumentException("Recognition identity list is outside its limit.", name);
        foreach (var item in result) Id(item, name);
        if (result.Distinct(StringComparer.Ordinal).Count() != result.Length)
            throw new ArgumentException("Recognition identities cannot repeat.", name);
        return Array.AsReadOnly(result);
    }

    /// <summary>
    /// A null sequence becomes empty, and at most 256 issues are allowed. The null-element check
    /// runs before the ID projection, so a null entry throws this ArgumentException instead of a
    /// NullReferenceException. Issue IDs must be unique ordinally.
    /// </summary>
    public static IReadOnlyList<CadRecognitionIssue> Issues(IEnumerable<CadRecognitionIssue>? values)
    {
        var result = (values ?? []).Take(257).ToArray();
        if (result.Length > 256 || result.Any(x => x is null)
            || result.Select(static x => x.Id).Distinct(StringComparer.Ordinal).Count() != result.Length)
            throw new ArgumentException("Recognition issues must be bounded and unique.", nameof(values));
        return Array.AsReadOnly(result);
    }
}
