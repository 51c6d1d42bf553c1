/*
 * Defines three lowercase string constants naming translation QA severity levels.
 */
namespace Pelrenor.Domain;

public static class TranslationQaSeverities
{
    public const string Info = "info";
    public const string Warning = "warning";
    public const string Blocker = "blocker";
}
