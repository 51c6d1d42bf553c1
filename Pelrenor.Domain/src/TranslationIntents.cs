/*
 * Lists the accepted intent strings; IsSupported matches them exactly and case-sensitively, and
 * rejects null.
 */
namespace Pelrenor.Domain;

public static class TranslationIntents
{
    public const string Translate = "translate";
    public const string ShortenForLayout = "shorten_for_layout";

    public static bool IsSupported(string? value)
        => value is Translate or ShortenForLayout;
}
