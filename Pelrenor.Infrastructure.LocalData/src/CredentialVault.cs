/*
 * Keeps named secrets in one file encrypted with Windows DPAPI for the current user, together with
 * a schema version and a revision counter. Each operation takes a single async gate, then reads,
 * decrypts and strictly validates the whole file; a change rewrites the whole file through
 * AtomicFileWriter. Operations on one instance therefore run one at a time. The revision grows by
 * one on each real change, while writing an identical secret or deleting a missing name leaves the
 * file and revision as they are. Plaintext byte buffers are zeroed after every read and write.
 */
namespace Pelrenor.Infrastructure.LocalData;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public sealed class CredentialVault
{
    private const int CurrentSchemaVersion = 1;
    /// <summary>
    /// 65,536 UTF-16 characters, checked on input and again on every entry read back from the file.
    /// </summary>
    private const int MaxSecretCharacters = 64 * 1024;
    /// <summary>
    /// Passed as optional entropy to both Protect and Unprotect, so data protected with other bytes
    /// fails to decrypt and surfaces as a format error.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Pelrenor.credentials.v1");
    /// <summary>
    /// One lowercase ASCII letter followed by up to 63 lowercase letters, digits, underscores, dots
    /// or hyphens, so 1 to 64 characters; "api.key" passes, while "Api" and "1key" fail.
    /// </summary>
    private static readonly Regex NamePattern = new(
        "^[a-z][a-z0-9_.-]{0,63}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly string _path;
    /// <summary>
    /// One slot, held across each read-modify-write, so two callers on this instance cannot both
    /// read the same revision and then each write back only their own change.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CredentialVault(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("credentials.dat 路径不能为空。", nameof(path));
        }
        // Resolved once to an absolute path, so later file access does not depend on the current
        // directory.
        _path = Path.GetFullPath(path.Trim());
    }

    public async Task<CredentialPresence> HasAsync(string name, CancellationToken cancellationToken)
    {
        ValidateName(name);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Even a query reads under the gate, so the existence flag and the revision come from
            // the same file state.
            var document = await ReadWithoutLockAsync(cancellationToken).ConfigureAwait(false);
            return new CredentialPresence(name, document.Entries.ContainsKey(name), document.Revision);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<CredentialMutationResult> SetAsync(
        string name,
        string secret,
        CancellationToken cancellationToken)
    {
        ValidateName(name);
        ValidateSecret(secret);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadWithoutLockAsync(cancellationToken).ConfigureAwait(false);
            // The comparison is ordinal, so a secret that differs only in case counts as a change;
            // an equal secret returns Unchanged without touching the file or the revision.
            if (document.Entries.TryGetValue(name, out var current)
                && string.Equals(current, secret, StringComparison.Ordinal))
            {
                return new CredentialMutationResult(
                    CredentialMutationStatus.Unchanged,
                    name,
                    Exists: true,
                    document.Revision);
            }

            document.Entries[name] = secret;
            // checked makes a revision at long.MaxValue throw OverflowException before anything is
            // written, so the file keeps its last valid state.
            document.Revision = checked(document.Revision + 1);
            await WriteWithoutLockAsync(document, cancellationToken).ConfigureAwait(false);
            return new CredentialMutationResult(
                CredentialMutationStatus.Changed,
                name,
                Exists: true,
                document.Revision);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<CredentialMutationResult> DeleteAsync(string name, CancellationToken cancellationToken)
    {
        ValidateName(name);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadWithoutLockAsync(cancellationToken).ConfigureAwait(false);
            // Remove returns false for a name that is not stored; that case reports Unchanged with
            // the current revision and writes nothing.
            if (!document.Entries.Remove(name))
            {
                return new CredentialMutationResult(
                    CredentialMutationStatus.Unchanged,
                    name,
                    Exists: false,
                    document.Revision);
            }

            document.Revision = checked(document.Revision + 1);
            await WriteWithoutLockAsync(document, cancellationToken).ConfigureAwait(false);
            return new CredentialMutationResult(
                CredentialMutationStatus.Changed,
                name,
                Exists: false,
                document.Revision);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Copies those requested secrets that exist into a lease stamped with the revision they were
    /// read at; absent names are simply left out, so requesting "a", "a" and "b" when only "b" is
    /// stored yields one entry.
    /// </summary>
    internal async Task<WorkerCredentialLease> ExportForWorkerInitializationAsync(
        IReadOnlyCollection<string> names,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(names);
        // Duplicates are dropped so Add below never sees the same key twice, and all names are
        // validated before the gate is taken, so a bad name fails without reading the file.
        var requested = names.Distinct(StringComparer.Ordinal).ToArray();
        foreach (var name in requested)
        {
            ValidateName(name);
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadWithoutLockAsync(cancellationToken).ConfigureAwait(false);
            var exported = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var name in requested)
            {
                if (document.Entries.TryGetValue(name, out var secret))
                {
                    exported.Add(name, secret);
                }
            }

            return new WorkerCredentialLease(document.Revision, exported);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<CredentialDocument> ReadWithoutLockAsync(CancellationToken cancellationToken)
    {
        // A missing file counts as an empty store at schema 1 and revision 0, so the first
        // SetAsync creates the file with revision 1.
        if (!File.Exists(_path))
        {
            return CredentialDocument.Empty();
        }

        byte[]? plaintext = null;
        try
        {
            var protectedBytes = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false);
            // With CurrentUser scope, a file protected by another user or a damaged file raises
            // CryptographicException, which is rewrapped below as LocalDataFormatException.
            plaintext = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            var document = JsonSerializer.Deserialize<CredentialDocument>(plaintext, StrictLocalJson.Options)
                ?? throw new LocalDataFormatException("credentials.dat 解密后为空。");
            // Deserializing alone accepts a wrong schema, a negative revision or bad entries, so
            // the result is checked before use.
            ValidateDocument(document);
            return document;
        }
        catch (JsonException exception)
        {
            throw new LocalDataFormatException("credentials.dat 不符合严格 schema。", exception);
        }
        catch (CryptographicException exception)
        {
            throw new LocalDataFormatException("credentials.dat 无法由当前 Windows 用户解密。", exception);
        }
        finally
        {
            // The decrypted JSON holds every secret in clear, so the buffer is wiped whether
            // parsing succeeded or threw.
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    private async Task WriteWithoutLockAsync(
        CredentialDocument document,
        CancellationToken cancellationToken)
    {
        byte[]? plaintext = null;
        try
        {
            // Only the encrypted bytes reach the disk; the serialized plaintext is wiped in the
            // finally block.
            plaintext = JsonSerializer.SerializeToUtf8Bytes(document, StrictLocalJson.Options);
            var protectedBytes = ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);
            await AtomicFileWriter.WriteAsync(_path, protectedBytes, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    private static void ValidateDocument(CredentialDocument document)
    {
        // There is no migration: any version other than 1 is rejected rather than read.
        if (document.SchemaVersion != CurrentSchemaVersion)
        {
            throw new LocalDataFormatException(
                $"credentials.dat schema {document.SchemaVersion} 与当前 schema {CurrentSchemaVersion} 不兼容；不执行迁移。");
        }

        if (document.Revision < 0)
        {
            throw new LocalDataFormatException("credentials.dat revision 不能为负数。");
        }
        if (document.Entries is null)
        {
            throw new LocalDataFormatException("credentials.dat 缺少 entries。");
        }

        // Stored entries must pass the same name and secret rules as caller input, and the
        // ArgumentException from either is rewrapped so a bad file always surfaces as a format
        // error.
        foreach (var (name, secret) in document.Entries)
        {
            try
            {
                ValidateName(name);
                ValidateSecret(secret);
            }
            catch (ArgumentException exception)
            {
                throw new LocalDataFormatException("credentials.dat 包含无效条目。", exception);
            }
        }
    }

    private static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || !NamePattern.IsMatch(name))
        {
            throw new ArgumentException("凭据名称必须是稳定的小写标识。", nameof(name));
        }
    }

    private static void ValidateSecret(string secret)
    {
        // Null and empty secrets fail, but unlike names, whitespace-only secrets are allowed.
        if (string.IsNullOrEmpty(secret) || secret.Length > MaxSecretCharacters)
        {
            throw new ArgumentException("凭据值为空或超过允许长度。", nameof(secret));
        }
    }

    /// <summary>
    /// Shape of the decrypted JSON; Empty yields schema 1, an ordinal empty dictionary and revision
    /// 0.
    /// </summary>
    private sealed class CredentialDocument
    {
        public int SchemaVersion { get; init; } = CurrentSchemaVersion;
        public Dictionary<string, string> Entries { get; init; } = new(StringComparer.Ordinal);

        public long Revision { get; set; }

        public static CredentialDocument Empty() => new();
    }
}

/// <summary>
/// Holds the vault-built dictionary itself rather than a copy, and Dispose clears it so Entries no
/// longer exposes the secrets.
/// </summary>
internal sealed class WorkerCredentialLease : IDisposable
{
    private readonly Dictionary<string, string> _entries;

    internal WorkerCredentialLease(long revision, Dictionary<string, string> entries)
    {
        Revision = revision;
        _entries = entries;
    }

    internal long Revision { get; }

    internal IReadOnlyDictionary<string, string> Entries => _entries;

    public void Dispose()
    {
        _entries.Clear();
    }
}
