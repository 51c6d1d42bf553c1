/*
 * Records hold a token-restore outcome and each transport token's original text and order, and the
 * exception reports a failed restore.
 */
using System.Collections.Concurrent;

namespace Pelrenor.Core.Translation;

public sealed record TranslationTokenRestoreResult(
    string Text,
    bool FormatPreserved,
    string ErrorCode,
    string ErrorToken);

internal sealed record TranslationTokenReplacement(
    string TransportToken,
    string OriginalText,
    int Order);

/// <summary>
/// Code and Token keep the failing error code and token, while the message goes to the base
/// exception.
/// </summary>
public sealed class TranslationTokenIntegrityException(
    string code,
    string token,
    string message) : InvalidOperationException(message)
{
    public string Code { get; } = code;
    public string Token { get; } = token;
}
