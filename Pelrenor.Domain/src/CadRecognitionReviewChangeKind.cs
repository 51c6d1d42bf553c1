/*
 * Enumerates eight kinds of recognition review change; Edit is the default.
 */
namespace Pelrenor.Domain;

public enum CadRecognitionReviewChangeKind
{
    Edit,
    Adopt,
    Exclude,
    Confirm,
    Merge,
    Split,
    Reorder,
    AdoptTextSuggestion
}
