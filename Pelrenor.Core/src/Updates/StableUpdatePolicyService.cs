using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Serilog;

[assembly: InternalsVisibleTo("Pelrenor.Core.Updates.Tests")]

namespace Pelrenor.Core.Updates;

/// <summary>
/// Evaluates the running version against the stable update policy. The last valid policy received
/// is kept in a local grace cache (%LocalAppData%\Pelrenor\updates), so a running grace period
/// and a block stay in force while the policy server cannot be reached. With no policy received
/// yet, use is allowed.
/// </summary>
public sealed class StableUpdatePolicyService
{
    /// <summary>
    /// Environment variable holding the address of the stable policy document (http or https).
    /// Without it no refresh is attempted and only the cached policy applies.
    /// </summary>
    public const string PolicyUrlVariable = "PELRENOR_UPDATE_POLICY_URL";

    private static readonly ILogger Log = Serilog.Log.ForContext<StableUpdatePolicyService>();
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    private static readonly JsonSerializerOptions CacheJsonOptions = new() { WriteIndented = true };

    private readonly object _gate = new();
    private readonly Version _currentVersion;
    private readonly string _productId;
    private readonly string _cachePath;
    private readonly Uri? _policyUri;
    private StableUpdatePolicy? _policy;

    public StableUpdatePolicyService(Version currentVersion, string productId)
        : this(currentVersion, productId, DefaultCachePath(productId), ReadPolicyUri())
    {
    }

    internal StableUpdatePolicyService(Version currentVersion, string productId, string cachePath, Uri? policyUri)
    {
        ArgumentNullException.ThrowIfNull(currentVersion);
        if (string.IsNullOrWhiteSpace(productId))
        {
            throw new ArgumentException("Product id is required.", nameof(productId));
        }

        _currentVersion = PelrenorProductVersion.Normalize(currentVersion);
        _productId = productId;
        _cachePath = cachePath;
        _policyUri = policyUri;
        LoadCache();
    }

    /// <summary>
    /// Evaluated on every read, so a grace period turns into Blocked once its cutoff passes.
    /// </summary>
    public UpdatePolicyEvaluation CurrentEvaluation
    {
        get
        {
            lock (_gate)
            {
                return Evaluate(DateTimeOffset.UtcNow);
            }
        }
    }

    /// <summary>
    /// Fetches the remote stable policy and, when it is valid for this product, adopts and caches
    /// it. A failed or rejected fetch leaves the cached policy in force.
    /// </summary>
    public async Task<UpdatePolicyRefreshResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (_policyUri is null)
        {
            Log.Warning("Stable update policy address is not configured ({Variable}); the cached policy stays in force", PolicyUrlVariable);
            return new UpdatePolicyRefreshResult(UpdatePolicyRefreshStatus.Failed, CurrentEvaluation);
        }

        try
        {
            using var client = new HttpClient { Timeout = RequestTimeout };
            using var response = await client.GetAsync(_policyUri, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(body);
            var policy = StableUpdatePolicy.TryRead(document.RootElement, _productId);
            if (policy is null)
            {
                Log.Warning("Stable update policy from {PolicyUri} was rejected as invalid for {ProductId}", _policyUri, _productId);
                return new UpdatePolicyRefreshResult(UpdatePolicyRefreshStatus.Failed, CurrentEvaluation);
            }

            lock (_gate)
            {
                _policy = policy;
                SaveCache();
            }

            return new UpdatePolicyRefreshResult(UpdatePolicyRefreshStatus.Updated, CurrentEvaluation);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new UpdatePolicyRefreshResult(UpdatePolicyRefreshStatus.Cancelled, CurrentEvaluation);
        }
        catch (Exception exception)
        {
            // Network errors, timeouts and malformed documents all keep the cached state.
            Log.Warning(exception, "Stable update policy refresh from {PolicyUri} failed", _policyUri);
            return new UpdatePolicyRefreshResult(UpdatePolicyRefreshStatus.Failed, CurrentEvaluation);
        }
    }

    private UpdatePolicyEvaluation Evaluate(DateTimeOffset now)
    {
        if (_policy is null || _currentVersion >= _policy.MinimumSupportedVersion)
        {
            return new UpdatePolicyEvaluation(UpdateAvailability.Available, _policy, null, 0);
        }

        if (_policy.GraceUntilUtc is DateTimeOffset graceUntil && now < graceUntil)
        {
            return new UpdatePolicyEvaluation(
                UpdateAvailability.GracePeriod,
                _policy,
                graceUntil,
                (int)Math.Ceiling((graceUntil - now).TotalDays));
        }

        return new UpdatePolicyEvaluation(UpdateAvailability.Blocked, _policy, null, 0);
    }

    private void LoadCache()
    {
        if (!File.Exists(_cachePath))
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(_cachePath));
            _policy = StableUpdatePolicy.TryRead(document.RootElement, _productId);
            if (_policy is null)
            {
                Log.Warning("Update policy cache {CachePath} holds no valid policy for {ProductId}", _cachePath, _productId);
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Warning(exception, "Update policy cache {CachePath} could not be read", _cachePath);
        }
    }

    private void SaveCache()
    {
        try
        {
            var directory = Path.GetDirectoryName(_cachePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Written beside the target and moved over it, so a crash never leaves half a cache.
            var temp = _cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_policy, CacheJsonOptions));
            File.Move(temp, _cachePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warning(exception, "Update policy cache {CachePath} could not be written", _cachePath);
        }
    }

    private static string DefaultCachePath(string productId) =>
        Path.Combine(
            // Create: without it a missing folder yields "" and the cache would land in the
            // working directory.
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Pelrenor",
            "updates",
            productId + ".stable-policy.json");

    private static Uri? ReadPolicyUri()
    {
        var value = Environment.GetEnvironmentVariable(PolicyUrlVariable);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            return uri;
        }

        Log.Warning("{Variable} is not an http(s) address and is ignored", PolicyUrlVariable);
        return null;
    }
}
