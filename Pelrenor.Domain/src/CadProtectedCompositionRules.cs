/*
 * Declares records for composed text: the text, its fingerprint, and each protected run with its
 * tokens and original text.
 */
using System.Security.Cryptography;

namespace Pelrenor.Domain;

public sealed record ComposedCadProtectedRun(
    string Token,
    SourceId SourceId,
    string SourceToken,
    string Kind,
    string OriginalText);

public sealed record CadProtectedComposition(
    string Text,
    string Fingerprint,
    IReadOnlyList<ComposedCadProtectedRun> ProtectedRuns);
