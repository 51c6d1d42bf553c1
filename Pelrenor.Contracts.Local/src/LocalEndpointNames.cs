using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Pelrenor.Contracts.Local;

/// <summary>
/// Pipe and mutex names derived from a user identity (the Windows SID). Host and client derive
/// them alike, so both reach the same endpoint. The identity is hashed, which keeps the names
/// short enough for a Unix socket path and keeps the SID out of them. A development host passes
/// sid + "|development|" + suffix and so gets endpoints of its own.
/// </summary>
public sealed class LocalEndpointNames
{
    private const string Prefix = "Pelrenor.LocalHost.";

    private LocalEndpointNames(string pipeName, string mutexName)
    {
        PipeName = pipeName;
        MutexName = mutexName;
    }

    public string PipeName { get; }

    public string MutexName { get; }

    public static LocalEndpointNames FromSid(string sid)
    {
        if (string.IsNullOrWhiteSpace(sid))
            throw new ArgumentException("User identity cannot be empty.", nameof(sid));
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(sid));
        // 16 bytes give 32 lowercase hex characters.
        var builder = new StringBuilder(32);
        for (int i = 0; i < 16; i++) builder.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
        string key = builder.ToString();
        return new LocalEndpointNames(Prefix + key, "Local\\" + Prefix + key);
    }
}

/// <summary>
/// Builds are version strings such as "1.4.2" or "1.4.2+8c1f0a". Client and host are compatible
/// when both have the same major version.
/// </summary>
public static class LocalBuildCompatibility
{
    /// <summary>
    /// The major is the leading run of digits, which must end the text or be followed by '.', '+'
    /// or '-'. Blank text, a missing number or an overflow fail.
    /// </summary>
    public static bool TryGetMajor(string? build, out int major)
    {
        major = 0;
        if (string.IsNullOrWhiteSpace(build)) return false;
        string text = build.Trim();
        int end = 0;
        while (end < text.Length && text[end] is >= '0' and <= '9') end++;
        if (end == 0 || end < text.Length && text[end] is not ('.' or '+' or '-')) return false;
        return int.TryParse(text.AsSpan(0, end), NumberStyles.None, CultureInfo.InvariantCulture, out major);
    }

    public static bool AreCompatible(string? clientBuild, string? hostBuild) =>
        TryGetMajor(clientBuild, out int client) && TryGetMajor(hostBuild, out int host) && client == host;
}
