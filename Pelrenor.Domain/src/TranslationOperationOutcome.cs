/*
 * Enumerates two translation operation outcomes; Passed is the zero default.
 */
namespace Pelrenor.Domain;

public enum TranslationOperationOutcome
{
    Passed,
    NeedsReview
}
