/*
 * Strips a base directory from the front of a path, ignoring case, after adding a trailing
 * separator to the base; any other path comes back unchanged.
 */
namespace Pelrenor.Core.Compat;

internal static class PathCompat
{
    public static string GetRelativePath(string relativeTo, string path)
    {
        if (!relativeTo.EndsWith(Path.DirectorySeparatorChar.ToString()))
            relativeTo += Path.DirectorySeparatorChar;

        return path.StartsWith(relativeTo, StringComparison.OrdinalIgnoreCase)
            ? path.Substring(relativeTo.Length)
            : path;
    }
}
