/*
 * Enumerates three layout decision outcomes; PreviewReady is the zero default value.
 */
namespace Pelrenor.Domain;

public enum CadLayoutDecisionStatus
{
    PreviewReady,
    ShorterTranslationRequired,
    ManualLayoutRequired
}
