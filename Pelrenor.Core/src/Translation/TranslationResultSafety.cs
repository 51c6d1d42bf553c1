using System.Security.Cryptography;
using System.Text;
using Pelrenor.Core.Sessions;

namespace Pelrenor.Core.Translation;

/// <summary>
/// Rules that keep a translation tied to the source text it was made from.
/// </summary>
public static class TranslationResultSafety
{
    /// <summary>
    /// Lower-case hex SHA-256 of the raw source text (UTF-8).
    /// </summary>
    public static string ComputeSourceFingerprint(string sourceText)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sourceText ?? string.Empty)));

    public static TranslationUnit MarkTargetCurrent(TranslationUnit unit)
        => unit with { TargetSourceFingerprint = ComputeSourceFingerprint(unit.SourceText) };

    /// <summary>
    /// A target is stale when it records a fingerprint that no longer fits the source text; a
    /// target without a fingerprint is not judged.
    /// </summary>
    public static bool HasStaleTarget(TranslationUnit unit)
        => !string.IsNullOrWhiteSpace(unit.TargetText)
           && !string.IsNullOrEmpty(unit.TargetSourceFingerprint)
           && !string.Equals(unit.TargetSourceFingerprint, ComputeSourceFingerprint(unit.SourceText), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The units WritebackPlanBuilder would write: a target that is not empty, failed, stale or
    /// already written.
    /// </summary>
    public static bool IsWritebackEligible(TranslationUnit unit)
        => !string.IsNullOrWhiteSpace(unit.TargetText)
           && unit.Status is not (TranslationUnitStatus.Failed or TranslationUnitStatus.Written)
           && !HasStaleTarget(unit);

    /// <summary>
    /// Units without a usable translation: no target, a failed one, a mock placeholder or a stale
    /// one. Everything else (translated, approved, written, manual) is kept.
    /// </summary>
    public static bool NeedsAutomaticTranslation(TranslationUnit unit)
        => string.IsNullOrWhiteSpace(unit.TargetText)
           || unit.Status == TranslationUnitStatus.Failed
           || IsSyntheticMock(unit)
           || HasStaleTarget(unit);

    /// <summary>
    /// Clears a mock translator's placeholder target so the unit is translated afresh; any other
    /// unit is returned as it is.
    /// </summary>
    public static TranslationUnit ResetSyntheticMock(TranslationUnit unit)
        => IsSyntheticMock(unit)
            ? unit with
            {
                TargetText = string.Empty,
                Status = TranslationUnitStatus.Extracted,
                TranslationSource = string.Empty,
                Confidence = null,
                TargetSourceFingerprint = string.Empty
            }
            : unit;

    private static bool IsSyntheticMock(TranslationUnit unit)
        => string.Equals(unit.TranslationSource, MockTranslator.Label, StringComparison.OrdinalIgnoreCase)
           || unit.TargetText.StartsWith(MockTranslator.Prefix, StringComparison.Ordinal);
}
