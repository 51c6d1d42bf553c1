/*
 * A QA finding that can only be built through Create, after its code, severity and message pass
 * validation.
 */
namespace Pelrenor.Domain;

public sealed record TranslationQaFinding
{
    private TranslationQaFinding(string code, string severity, string message)
    {
        Code = code;
        Severity = severity;
        Message = message;
    }

    public string Code { get; }

    public string Severity { get; }

    public string Message { get; }

    public static TranslationQaFinding Create(string code, string severity, string message)
    {
        // Lengths are checked before trimming, so 127 characters plus two padding spaces fails at
        // 129.
        if (string.IsNullOrWhiteSpace(code) || code.Length > 128) throw new ArgumentException("QA code is invalid.", nameof(code));
        // Severity is neither trimmed nor case-folded, so "Warning" is rejected.
        if (severity is not ("info" or "warning" or "blocker")) throw new ArgumentException("QA severity is invalid.", nameof(severity));
        if (string.IsNullOrWhiteSpace(message) || message.Length > 1024) throw new ArgumentException("QA message is invalid.", nameof(message));
        return new TranslationQaFinding(code.Trim(), severity, message.Trim());
    }
}
