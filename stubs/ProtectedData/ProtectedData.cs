// Stand-in for the System.Security.Cryptography.ProtectedData package (Windows DPAPI), which
// CredentialVault (Pelrenor.Infrastructure.LocalData) calls and which works on Windows only; that
// project references it where the build runs off Windows, and the package itself on Windows.
// Only the CurrentUser scope is
// called. Data is sealed with AES-GCM under a random key of this user, kept in
// <LocalApplicationData>/Pelrenor/protected-data.key with owner-only access; the optional entropy
// is bound as associated data, so another key or other entropy fails with CryptographicException,
// as DPAPI does for another user or other entropy.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser
}

public static class ProtectedData
{
    private const byte FormatVersion = 1;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private static readonly object KeyGate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        using var aes = new AesGcm(UserKey(scope), TagBytes);
        var sealedData = new byte[1 + NonceBytes + TagBytes + userData.Length];
        sealedData[0] = FormatVersion;
        var nonce = sealedData.AsSpan(1, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        aes.Encrypt(
            nonce,
            userData,
            sealedData.AsSpan(1 + NonceBytes + TagBytes),
            sealedData.AsSpan(1 + NonceBytes, TagBytes),
            optionalEntropy ?? []);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 1 + NonceBytes + TagBytes || encryptedData[0] != FormatVersion)
        {
            throw new CryptographicException("The data is not protected data of this user.");
        }

        using var aes = new AesGcm(UserKey(scope), TagBytes);
        var plain = new byte[encryptedData.Length - 1 - NonceBytes - TagBytes];
        aes.Decrypt(
            encryptedData.AsSpan(1, NonceBytes),
            encryptedData.AsSpan(1 + NonceBytes + TagBytes),
            encryptedData.AsSpan(1 + NonceBytes, TagBytes),
            plain,
            optionalEntropy ?? []);
        return plain;
    }

    /// <summary>
    /// The key is made on first use; a second process racing to make it reads the winner's.
    /// </summary>
    private static byte[] UserKey(DataProtectionScope scope)
    {
        if (scope != DataProtectionScope.CurrentUser)
        {
            throw new ArgumentOutOfRangeException(nameof(scope));
        }

        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Pelrenor");
        var path = Path.Combine(directory, "protected-data.key");
        lock (KeyGate)
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(directory);
                var key = RandomNumberGenerator.GetBytes(32);
                try
                {
                    var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                    if (!OperatingSystem.IsWindows())
                    {
                        options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                    }

                    using var stream = new FileStream(path, options);
                    stream.Write(key);
                    stream.Flush(flushToDisk: true);
                    return key;
                }
                catch (IOException) when (File.Exists(path))
                {
                }
            }

            var stored = File.ReadAllBytes(path);
            if (stored.Length != 32)
            {
                throw new CryptographicException("The protected data key of this user is damaged.");
            }

            return stored;
        }
    }
}
