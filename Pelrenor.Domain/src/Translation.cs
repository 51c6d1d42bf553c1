/*
 * Domain records that describe one translation result: timing and token metrics, a candidate
 * translation, a protected run, and the text around a unit. TranslationCandidate and ProtectedRun
 * can only be built through their static Create methods, which check every argument and throw
 * ArgumentException or ArgumentOutOfRangeException before anything is stored.
 * TranslationUnitContext checks its input in its constructor. TranslationOperationMetrics, by
 * contrast, checks nothing when it is built, so callers must call Validate themselves.
 */
using System.Security.Cryptography;

namespace Pelrenor.Domain;

public sealed record TranslationOperationMetrics(
    long TotalElapsedMs,
    long ProviderElapsedMs,
    int InputUnitCount,
    int OutputUnitCount,
    int PromptCharacters,
    int ResponseCharacters,
    long? PromptTokens = null,
    long? CompletionTokens = null,
    long? CacheHitTokens = null,
    long? CacheMissTokens = null,
    long? ReasoningTokens = null,
    string? ActualModel = null,
    int? ProviderRequestCount = null)
{
    /// <summary>
    /// All counts are zero and all optional fields are null, which passes Validate.
    /// </summary>
    public static TranslationOperationMetrics Empty { get; } = new(0, 0, 0, 0, 0, 0);

    public void Validate()
    {
        // Comparisons between nullable values are false when either side is null, so a rule such
        // as CacheHitTokens > PromptTokens applies only when both values are present. The cache
        // rule needs all three token fields: hit 30, miss 70 and prompt 100 passes, but hit 40
        // with the same miss and prompt fails.
        if (TotalElapsedMs < 0 ||
            ProviderElapsedMs < 0 ||
            ProviderElapsedMs > TotalElapsedMs ||
            InputUnitCount < 0 ||
            OutputUnitCount < 0 ||
            OutputUnitCount > InputUnitCount ||
            PromptCharacters < 0 ||
            ResponseCharacters < 0 ||
            PromptTokens is < 0 ||
            CompletionTokens is < 0 ||
            CacheHitTokens is < 0 ||
            CacheMissTokens is < 0 ||
            ReasoningTokens is < 0 ||
            ReasoningTokens > CompletionTokens ||
            CacheHitTokens > PromptTokens ||
            CacheMissTokens > PromptTokens ||
            CacheHitTokens is not null && CacheMissTokens is not null &&
                PromptTokens is not null && CacheHitTokens !=
                    PromptTokens - CacheMissTokens ||
            ProviderRequestCount is < 0 ||
            ActualModel?.Length > 128 ||
            ActualModel?.Any(char.IsControl) == true)
        {
            // One combined check gives one exception, named after the type, so the error does not
            // say which field broke a rule.
            throw new ArgumentOutOfRangeException(nameof(TranslationOperationMetrics));
        }
    }
}

public sealed record TranslationCandidate
{
    private TranslationCandidate(
        CandidateId id,
        UnitId unitId,
        string sourceFingerprint,
        string targetText,
        string source,
        string targetLanguage,
        DateTimeOffset createdAt,
        double? confidence,
        IReadOnlyList<TranslationQaFinding> qaFindings,
        string intent)
    {
        Id = id;
        UnitId = unitId;
        SourceFingerprint = sourceFingerprint;
        TargetText = targetText;
        Source = source;
        TargetLanguage = targetLanguage;
        CreatedAt = createdAt;
        Confidence = confidence;
        QaFindings = qaFindings;
        Intent = intent;
    }

    public CandidateId Id { get; }

    public UnitId UnitId { get; }

    public string SourceFingerprint { get; }

    public string TargetText { get; }

    public string Source { get; }

    public string TargetLanguage { get; }

    public DateTimeOffset CreatedAt { get; }

    public double? Confidence { get; }

    public IReadOnlyList<TranslationQaFinding> QaFindings { get; }

    public string Intent { get; }

    /// <summary>
    /// Arguments are checked in a fixed order, and the first failure throws. The confidence, QA
    /// findings and intent arguments are optional; intent defaults to "translate".
    /// </summary>
    public static TranslationCandidate Create(
        CandidateId id,
        UnitId unitId,
        string sourceFingerprint,
        string targetText,
        string source,
        string targetLanguage,
        DateTimeOffset createdAt,
        double? confidence = null,
        IEnumerable<TranslationQaFinding>? qaFindings = null,
        string intent = "translate")
    {
        // The fingerprint must be exactly 64 characters of 0-9 and a-f. Uppercase hex, surrounding
        // spaces and null all fail here.
        if (sourceFingerprint is not { Length: 64 } ||
            sourceFingerprint.Any(character =>
                !(character is >= '0' and <= '9' or
                    >= 'a' and <= 'f')))
        {
            throw new ArgumentException(
                "Candidate source fingerprint must be lowercase SHA256.",
                nameof(sourceFingerprint));
        }

        // Whitespace-only text is rejected, but valid target text is stored as given, without
        // trimming, unlike the source and target language.
        if (string.IsNullOrWhiteSpace(targetText))
        {
            throw new ArgumentException(
                "Candidate target text cannot be empty.",
                nameof(targetText));
        }

        if (string.IsNullOrWhiteSpace(source))
        {
            throw new ArgumentException(
                "Candidate source cannot be empty.",
                nameof(source));
        }

        // The length limit is checked before trimming, so spaces around the value count toward the
        // 64 characters.
        if (string.IsNullOrWhiteSpace(targetLanguage) ||
            targetLanguage.Length > 64 ||
            targetLanguage.Any(char.IsControl))
        {
            throw new ArgumentException(
                "Candidate target language is invalid.",
                nameof(targetLanguage));
        }

        // A null confidence matches neither bound and is allowed; 0 and 1 themselves are valid.
        if (confidence is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(confidence));
        }

        if (!TranslationIntents.IsSupported(intent))
        {
            throw new ArgumentException(
                "Candidate translation intent is unsupported.",
                nameof(intent));
        }

        // Copying the findings into an array fixes their contents when Create runs. Later changes
        // to the caller's sequence do not reach the candidate, which exposes the copy only as
        // read-only.
        var findings = (qaFindings ?? Array.Empty<TranslationQaFinding>())
            .ToArray();

        if (findings.Any(finding => finding is null))
        {
            throw new ArgumentException(
                "Candidate QA findings cannot contain null.",
                nameof(qaFindings));
        }

        return new TranslationCandidate(
            id,
            unitId,
            sourceFingerprint.Trim(),
            targetText,
            source.Trim(),
            targetLanguage.Trim(),
            createdAt,
            confidence,
            Array.AsReadOnly(findings),
            intent);
    }
}

public sealed record ProtectedRun
{
    private ProtectedRun(string token, string kind)
    {
        Token = token;
        Kind = kind;
    }

    public string Token { get; }

    public string Kind { get; }

    /// <summary>
    /// Both values must be non-blank and free of CR, LF and NUL, with at most 128 characters for
    /// the token and 64 for the kind.
    /// </summary>
    public static ProtectedRun Create(string token, string kind)
    {
        if (string.IsNullOrWhiteSpace(token) ||
            token.Length > 128 ||
            token.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            throw new ArgumentException(
                "ProtectedRun token is invalid.",
                nameof(token));
        }

        if (string.IsNullOrWhiteSpace(kind) ||
            kind.Length > 64 ||
            kind.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            throw new ArgumentException(
                "ProtectedRun kind is invalid.",
                nameof(kind));
        }

        // Only the kind is trimmed; the token keeps any leading or trailing spaces exactly as
        // passed.
        return new ProtectedRun(token, kind.Trim());
    }
}

public sealed record TranslationUnitContext
{
    /// <summary>
    /// Applies to the previous and next text separately.
    /// </summary>
    private const int MaxContextCharacters = 2048;

    public TranslationUnitContext(
        string? previousText,
        string? nextText)
    {
        PreviousText = Normalize(previousText, nameof(previousText));
        NextText = Normalize(nextText, nameof(nextText));
    }

    public string? PreviousText { get; }

    public string? NextText { get; }

    public static TranslationUnitContext Empty { get; } =
        new(null, null);

    /// <summary>
    /// Null stays null, meaning no context. Empty or whitespace text is kept unchanged. Text over
    /// 2048 characters, or text holding a NUL character, throws with the name of the failing
    /// parameter.
    /// </summary>
    private static string? Normalize(string? value, string name)
    {
        if (value is null)
        {
            return null;
        }

        if (value.Length > MaxContextCharacters ||
            value.IndexOf('\0') >= 0)
        {
            throw new ArgumentException(
                "Translation unit context is invalid.",
                name);
        }

        return value;
    }
}
