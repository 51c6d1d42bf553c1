/*
 * Stores runtime settings in one JSON file and uses a revision number so that concurrent writers
 * cannot overwrite each other unnoticed. GetAsync and UpdateAsync take the same semaphore, so
 * within one store instance a read or a read-compare-write runs alone. A missing file reads as
 * revision 0 with the defaults, so the first successful update must pass expectedRevision 0.
 * Settings are checked by Validate both before a write and after every read, and a malformed file
 * raises LocalDataFormatException instead of falling back to defaults.
 */
using System.Text.Json;

namespace Pelrenor.Infrastructure.LocalData;

public sealed record RuntimeSettings(
    string ProviderId,
    string ModelId,
    string DefaultSourceLanguage,
    string DefaultTargetLanguage,
    string DefaultDomain,
    int RequestTimeoutSeconds,
    int MaxBatchSize,
    string DeepSeekThinkingMode = "disabled",
    int MaxInputTokens = 8_192,
    int MaxOutputTokens = 4_096)
{
    /// <summary>
    /// The defaults pass Validate: 120 and 32 are in range, the token limits fall back to 8192 and
    /// 4096, and the empty ModelId is allowed only because that field uses allowEmpty.
    /// </summary>
    public static RuntimeSettings Default { get; } = new(
        "unconfigured",
        string.Empty,
        "auto",
        "en",
        "general",
        120,
        32,
        "disabled");
}

/// <summary>
/// Revision 0 together with a null UpdatedAt means that no settings file existed when it was read.
/// </summary>
public sealed record RuntimeSettingsSnapshot(
    long Revision,
    RuntimeSettings Settings,
    DateTimeOffset? UpdatedAt);

public enum RuntimeSettingsWriteStatus
{
    Written,
    Unchanged,
    RevisionConflict
}

public sealed record RuntimeSettingsWriteResult(
    RuntimeSettingsWriteStatus Status,
    RuntimeSettingsSnapshot Snapshot);

public sealed class RuntimeSettingsStore
{
    private const int SchemaVersion = 1;
    private readonly string _path;
    /// <summary>
    /// Capacity one keeps the read, compare and write in UpdateAsync from interleaving with other
    /// calls on this instance; it does not coordinate separate instances or processes using the
    /// same path.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RuntimeSettingsStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("settings.json 路径不能为空。", nameof(path));
        }

        // The path is made absolute once, so a relative path resolves against the current
        // directory at construction time.
        _path = Path.GetFullPath(path.Trim());
    }

    public async Task<RuntimeSettingsSnapshot> GetAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadWithoutLockAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<RuntimeSettingsWriteResult> UpdateAsync(
        RuntimeSettings settings,
        long expectedRevision,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (expectedRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedRevision));
        }

        // Validation runs before the lock, so invalid input throws without waiting or touching the
        // file.
        Validate(settings);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await ReadWithoutLockAsync(cancellationToken).ConfigureAwait(false);
            // For example, a caller reads revision 3, another update writes 4, and a call passing
            // 3 gets RevisionConflict with the revision-4 snapshot while nothing is written.
            if (current.Revision != expectedRevision)
            {
                return new RuntimeSettingsWriteResult(RuntimeSettingsWriteStatus.RevisionConflict, current);
            }

            // Record equality compares all ten properties, so resubmitting identical settings
            // keeps the existing revision and timestamp.
            if (current.Settings == settings)
            {
                return new RuntimeSettingsWriteResult(RuntimeSettingsWriteStatus.Unchanged, current);
            }

            var now = DateTimeOffset.UtcNow;
            // checked makes an increment past long.MaxValue throw rather than wrap to a negative
            // revision, which the reader would reject.
            var document = new RuntimeSettingsDocument
            {
                SchemaVersion = SchemaVersion,
                Revision = checked(current.Revision + 1),
                UpdatedAt = now,
                Settings = settings
            };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(document, StrictLocalJson.Options);
            await AtomicFileWriter.WriteAsync(_path, bytes, cancellationToken).ConfigureAwait(false);
            return new RuntimeSettingsWriteResult(
                RuntimeSettingsWriteStatus.Written,
                new RuntimeSettingsSnapshot(document.Revision, settings, now));
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<RuntimeSettingsSnapshot> ReadWithoutLockAsync(CancellationToken cancellationToken)
    {
        // The defaults returned here are not read from disk and produce no file until an update
        // writes one.
        if (!File.Exists(_path))
        {
            return new RuntimeSettingsSnapshot(0, RuntimeSettings.Default, null);
        }

        try
        {
            var bytes = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false);
            // A file containing only the JSON literal null deserializes to null and is reported as
            // empty.
            var document = JsonSerializer.Deserialize<RuntimeSettingsDocument>(bytes, StrictLocalJson.Options)
                ?? throw new LocalDataFormatException("settings.json 不能为空。");
            if (document.SchemaVersion != SchemaVersion)
            {
                throw new LocalDataFormatException(
                    $"settings.json schema {document.SchemaVersion} 与当前 schema {SchemaVersion} 不兼容；不执行迁移。");
            }

            if (document.Revision < 1)
            {
                throw new LocalDataFormatException("settings.json revision 必须大于或等于 1。");
            }

            if (document.Settings is null)
            {
                throw new LocalDataFormatException("settings.json 缺少 settings。");
            }

            Validate(document.Settings);
            return new RuntimeSettingsSnapshot(document.Revision, document.Settings, document.UpdatedAt);
        }
        catch (JsonException exception)
        {
            throw new LocalDataFormatException("settings.json 不符合严格 JSON schema。", exception);
        }
    }

    private static void Validate(RuntimeSettings settings)
    {
        RequireToken(settings.ProviderId, 64, nameof(settings.ProviderId));
        RequireToken(settings.ModelId, 128, nameof(settings.ModelId), allowEmpty: true);
        RequireToken(settings.DefaultSourceLanguage, 32, nameof(settings.DefaultSourceLanguage));
        RequireToken(settings.DefaultTargetLanguage, 32, nameof(settings.DefaultTargetLanguage));
        RequireToken(settings.DefaultDomain, 128, nameof(settings.DefaultDomain));
        // All ranges are inclusive: 5 and 3600 pass, 4 and 3601 throw.
        if (settings.RequestTimeoutSeconds is < 5 or > 3_600)
        {
            throw new ArgumentOutOfRangeException(nameof(settings.RequestTimeoutSeconds));
        }

        if (settings.MaxBatchSize is < 1 or > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(settings.MaxBatchSize));
        }

        // The comparison is case-sensitive, so "High" is rejected.
        if (settings.DeepSeekThinkingMode is not ("disabled" or "low" or "high" or "max"))
        {
            throw new ArgumentException("DeepSeek 思考强度无效。", nameof(settings.DeepSeekThinkingMode));
        }

        if (settings.MaxInputTokens is < 1_024 or > 65_536)
        {
            throw new ArgumentOutOfRangeException(nameof(settings.MaxInputTokens));
        }

        if (settings.MaxOutputTokens is < 512 or > 32_768)
        {
            throw new ArgumentOutOfRangeException(nameof(settings.MaxOutputTokens));
        }
    }

    private static void RequireToken(
        string value,
        int maxLength,
        string parameterName,
        bool allowEmpty = false)
    {
        // With allowEmpty an empty string passes, but a whitespace-only value such as " " still
        // fails the trim check below.
        if (value is null ||
            (!allowEmpty && string.IsNullOrWhiteSpace(value)) ||
            value.Length > maxLength)
        {
            throw new ArgumentException($"{parameterName} 不符合长度约束。", parameterName);
        }

        if (!string.Equals(value, value.Trim(), StringComparison.Ordinal))
        {
            throw new ArgumentException($"{parameterName} 不能包含首尾空白。", parameterName);
        }

        // Only CR, LF and NUL are rejected here; tabs or other control characters are caught only
        // at the ends, by the trim check.
        if (value.IndexOfAny(['\r', '\n', '\0']) >= 0)
        {
            throw new ArgumentException($"{parameterName} 包含控制字符。", parameterName);
        }
    }

    /// <summary>
    /// On-disk shape: Settings is nullable so that a missing settings member can be reported
    /// explicitly after deserialization.
    /// </summary>
    private sealed class RuntimeSettingsDocument
    {
        public int SchemaVersion { get; init; }

        public long Revision { get; init; }

        public DateTimeOffset UpdatedAt { get; init; }

        public RuntimeSettings? Settings { get; init; }
    }
}
