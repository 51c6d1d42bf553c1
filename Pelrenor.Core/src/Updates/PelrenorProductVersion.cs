using System.Reflection;

namespace Pelrenor.Core.Updates;

/// <summary>
/// Product name and version as shown to users and compared against the stable update policy.
/// </summary>
public static class PelrenorProductVersion
{
    /// <summary>
    /// Product name used in window titles, command-line output and update notices.
    /// </summary>
    public const string DisplayName = "同文";

    /// <summary>
    /// Version compared with the update policy: the numeric part of the informational version
    /// (so "1.4.2-beta+abc" counts as 1.4.2), else the assembly version. Always four components,
    /// so 1.4.2 and 1.4.2.0 compare equal.
    /// </summary>
    public static Version Resolve(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var end = informational.IndexOfAny(['-', '+', ' ']);
            if (Version.TryParse(end < 0 ? informational : informational[..end], out var parsed))
            {
                return Normalize(parsed);
            }
        }

        // An assembly without any version compares as 0.0.0.0, below every policy minimum.
        return Normalize(assembly.GetName().Version ?? new Version(0, 0, 0, 0));
    }

    /// <summary>
    /// Version text for display: the informational version when present, else the assembly version.
    /// </summary>
    public static string ResolveInformationalVersion(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            return informational;
        }

        return assembly.GetName().Version?.ToString() ?? "1.0.0";
    }

    /// <summary>
    /// Fills missing build and revision parts with 0; System.Version ranks an absent part below 0.
    /// </summary>
    internal static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
