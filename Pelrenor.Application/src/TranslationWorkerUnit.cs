/*
 * Immutable record for one source segment with its fingerprint, protected runs and context; the
 * shortening constraint defaults to null, so callers may omit it.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record TranslationWorkerUnit(
    UnitId UnitId,
    string SourceText,
    string SourceFingerprint,
    IReadOnlyList<TranslationWorkerProtectedRun> ProtectedRuns,
    TranslationWorkerContext Context,
    TranslationWorkerShorteningConstraint? ShorteningConstraint = null);
