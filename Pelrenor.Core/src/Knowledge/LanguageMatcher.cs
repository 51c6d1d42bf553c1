namespace Pelrenor.Core.Knowledge;

public static class LanguageMatcher
{
    /// <summary>
    /// A blank request matches any language. Otherwise the primary subtags must be equal (case
    /// ignored, '-' or '_' as separator), and a second subtag counts only when both sides carry
    /// one: "en-US" matches "en" but not "en-GB".
    /// </summary>
    public static bool IsMatch(string? requested, string? language)
    {
        if (string.IsNullOrWhiteSpace(requested))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(language))
        {
            return false;
        }

        var left = requested.Trim().Split('-', '_');
        var right = language.Trim().Split('-', '_');
        if (!string.Equals(left[0], right[0], StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return left.Length < 2 || right.Length < 2 || string.Equals(left[1], right[1], StringComparison.OrdinalIgnoreCase);
    }
}
