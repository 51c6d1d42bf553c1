/*
 * Finds the host launch manifest. An explicit path is loaded directly; otherwise the manifest is
 * looked up under the calling assembly's installation by recognizing the folder layout the
 * assembly sits in. Failures to locate a manifest return null rather than throwing, but errors in
 * a manifest that is found still surface from Load.
 */
using System;
using System.IO;

namespace Pelrenor.Client.Local
{
    public static class LocalRuntimeLocator
    {
        public const string HostManifestFileName = "host-manifest.json";

        /// <summary>
        /// Returns null only when no path was given and no bundled manifest exists. An explicit
        /// path takes precedence and is trimmed first.
        /// </summary>
        public static LocalHostLaunchManifest ResolveManifest(string explicitManifestPath, string callerAssemblyPath)
        {
            if (!string.IsNullOrWhiteSpace(explicitManifestPath))
            {
                return LocalHostLaunchManifest.Load(explicitManifestPath.Trim());
            }

            string manifestPath = FindBundledManifest(callerAssemblyPath);
            return manifestPath == null ? null : LocalHostLaunchManifest.Load(manifestPath);
        }

        public static string FindBundledManifest(string callerAssemblyPath)
        {
            if (string.IsNullOrWhiteSpace(callerAssemblyPath))
            {
                return null;
            }

            string callerDirectory;
            try
            {
                callerDirectory = Path.GetDirectoryName(Path.GetFullPath(callerAssemblyPath.Trim())) ?? string.Empty;
            }
            catch (Exception exception) when (exception is ArgumentException || exception is IOException)
            {
                return null;
            }

            if (callerDirectory.Length == 0)
            {
                return null;
            }

            string installationRoot = TryResolveInstallationRoot(callerDirectory);
            if (installationRoot == null)
            {
                return null;
            }

            string manifestPath = Path.Combine(installationRoot, "host", HostManifestFileName);
            return File.Exists(manifestPath) ? manifestPath : null;
        }

        /// <summary>
        /// Recognizes two layouts: root\desktop\&lt;assembly&gt; gives root, and
        /// root\plugins\&lt;folder starting with "autocad-"&gt; gives root. For example,
        /// C:\root\plugins\autocad-x yields C:\root, whose host\host-manifest.json is then checked.
        /// Any other folder gives null.
        /// </summary>
        private static string TryResolveInstallationRoot(string callerDirectory)
        {
            // Trailing separators are trimmed so that GetFileName returns the last folder name
            // rather than an empty string.
            string directoryName = Path.GetFileName(callerDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.Equals(directoryName, "desktop", StringComparison.OrdinalIgnoreCase))
            {
                return Directory.GetParent(callerDirectory)?.FullName;
            }

            if (!directoryName.StartsWith("autocad-", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            DirectoryInfo pluginsDirectory = Directory.GetParent(callerDirectory);
            if (pluginsDirectory == null
                || !string.Equals(Path.GetFileName(pluginsDirectory.FullName), "plugins", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return Directory.GetParent(pluginsDirectory.FullName)?.FullName;
        }
    }
}
