/*
 * Reads a JSON launch manifest that names a host executable, its SHA-256 hash and an expected
 * build, and starts that executable only when its contents match the recorded hash. Load validates
 * every field and resolves the executable path against the manifest's folder, producing an
 * immutable instance. StartVerified hashes the file again at launch time, so a manifest can be
 * loaded once and the check still runs on each start.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Client.Local
{
    public sealed class LocalHostLaunchManifest
    {
        /// <summary>
        /// Private, so every instance comes from Load and carries values that already passed its
        /// checks.
        /// </summary>
        private LocalHostLaunchManifest(
            string manifestPath,
            string executablePath,
            string sha256,
            string expectedHostBuild)
        {
            ManifestPath = manifestPath;
            ExecutablePath = executablePath;
            Sha256 = sha256;
            ExpectedHostBuild = expectedHostBuild;
        }

        public string ManifestPath
        {
            get;
        }

        public string ExecutablePath
        {
            get;
        }

        public string Sha256
        {
            get;
        }

        public string ExpectedHostBuild
        {
            get;
        }

        /// <summary>
        /// Fails in this order: blank path, unreadable file, JSON that is null or has unknown
        /// members, schema other than 1, empty executable path, malformed hash, then a build string
        /// that LocalBuildCompatibility.TryGetMajor rejects.
        /// </summary>
        public static LocalHostLaunchManifest Load(string manifestPath)
        {
            if (string.IsNullOrWhiteSpace(manifestPath))
            {
                throw new ArgumentException("Manifest path cannot be empty.", nameof(manifestPath));
            }

            string fullManifestPath = Path.GetFullPath(manifestPath);
            string json = File.ReadAllText(fullManifestPath, Encoding.UTF8);
            ManifestDto manifest = JsonSerializer.Deserialize<ManifestDto>(json, LocalJson.Options)
                ?? throw new InvalidDataException("LocalHost manifest was empty.");
            if (manifest.SchemaVersion != 1)
            {
                throw new InvalidDataException("LocalHost manifest schema is unsupported.");
            }

            if (string.IsNullOrWhiteSpace(manifest.ExecutablePath))
            {
                throw new InvalidDataException("LocalHost manifest executable_path is empty.");
            }

            if (!IsSha256(manifest.Sha256))
            {
                throw new InvalidDataException("LocalHost manifest sha256 is invalid.");
            }

            if (!LocalBuildCompatibility.TryGetMajor(manifest.ExpectedHostBuild, out _))
            {
                throw new InvalidDataException("LocalHost manifest expected_host_build is invalid.");
            }

            string manifestDirectory = Path.GetDirectoryName(fullManifestPath)
                ?? throw new InvalidDataException("LocalHost manifest has no parent directory.");
            // Relative paths are taken from the manifest's folder, not the process's current
            // directory. A manifest in C:\root\host with executable_path bin\host.exe gives
            // C:\root\host\bin\host.exe; rooted paths are only normalized.
            string executablePath = Path.IsPathRooted(manifest.ExecutablePath)
                ? Path.GetFullPath(manifest.ExecutablePath)
                : Path.GetFullPath(Path.Combine(manifestDirectory, manifest.ExecutablePath));
            // The hash is lower-cased to match the form ComputeSha256 produces, and the build
            // string is trimmed.
            return new LocalHostLaunchManifest(
                fullManifestPath,
                executablePath,
                manifest.Sha256.ToLowerInvariant(),
                manifest.ExpectedHostBuild.Trim());
        }

        /// <summary>
        /// Checks the file on every call instead of relying on Load, because the executable can
        /// change after the manifest is read. A missing file throws FileNotFoundException and a
        /// hash mismatch throws InvalidDataException, both before anything is started.
        /// </summary>
        internal Process StartVerified()
        {
            if (!File.Exists(ExecutablePath))
            {
                throw new FileNotFoundException("Manifest LocalHost executable was not found.", ExecutablePath);
            }

            // The file is held open without write or delete sharing from hashing until the process
            // has started, so it cannot be replaced between those steps.
            using FileStream heldStream = new FileStream(ExecutablePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            string actualSha256 = ComputeSha256(heldStream);
            if (!string.Equals(actualSha256, Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Manifest LocalHost SHA256 did not match the executable.");
            }

            // UseShellExecute is off, so the verified path is launched directly as a process with
            // no console window. The working directory is the executable's own folder, or the
            // current directory when it has none.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = ExecutablePath,
                WorkingDirectory = Path.GetDirectoryName(ExecutablePath) ?? Environment.CurrentDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            return Process.Start(startInfo) ?? throw new InvalidOperationException("LocalHost process could not be started.");
        }

        private static string ComputeSha256(Stream stream)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // Hashes from the stream's current position to its end. The 32 hash bytes become
                // 64 lowercase hex characters; for example, byte 0x0A becomes "0a".
                byte[] hash = sha256.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case after surrounding whitespace is trimmed;
        /// null, blank or any other length fails.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length != 64)
            {
                return false;
            }

            foreach (char ch in value.Trim())
            {
                bool isHex = ch >= '0' && ch <= '9'
                    || ch >= 'a' && ch <= 'f'
                    || ch >= 'A' && ch <= 'F';
                if (!isHex)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Unknown JSON properties make deserialization throw, so a misspelled field is an error
        /// instead of being ignored. Missing string fields default to empty, which Load then
        /// rejects for the path and the hash.
        /// </summary>
        [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
        private sealed class ManifestDto
        {
            public int SchemaVersion
            {
                get; set;
            }

            public string ExecutablePath { get; set; } = string.Empty;

            public string Sha256 { get; set; } = string.Empty;

            public string ExpectedHostBuild { get; set; } = string.Empty;
        }
    }
}
