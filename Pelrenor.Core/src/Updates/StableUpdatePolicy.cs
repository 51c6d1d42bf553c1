using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrenor.Core.Updates;

/// <summary>
/// The stable-channel update policy for one product, as published by the policy server and kept
/// in the local grace cache. A version below MinimumSupportedVersion may still be used until
/// GraceUntilUtc (not at all when it is absent); after that it is blocked.
/// </summary>
public sealed record StableUpdatePolicy
{
    public const int CurrentSchemaVersion = 1;

    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("product_id")]
    public string ProductId { get; init; } = string.Empty;

    [JsonPropertyName("policy_revision")]
    public long PolicyRevision { get; init; }

    [JsonPropertyName("latest_version")]
    public Version LatestVersion { get; init; } = new(0, 0, 0, 0);

    [JsonPropertyName("minimum_supported_version")]
    public Version MinimumSupportedVersion { get; init; } = new(0, 0, 0, 0);

    [JsonPropertyName("grace_until_utc")]
    public DateTimeOffset? GraceUntilUtc { get; init; }

    [JsonPropertyName("download_uri")]
    public Uri? DownloadUri { get; init; }

    [JsonPropertyName("headline")]
    public string Headline { get; init; } = string.Empty;

    [JsonPropertyName("highlights")]
    public IReadOnlyList<string> Highlights { get; init; } = [];

    /// <summary>
    /// One bullet line per highlight, for notices.
    /// </summary>
    public string FormatHighlights() =>
        string.Join("\n", Highlights.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => "• " + h.Trim()));

    /// <summary>
    /// Accepts only an absolute https address on a named host with the default port and no user
    /// information, so a policy can never make the plug-in open a local file, a script URI or a
    /// credential-carrying link.
    /// </summary>
    public static bool TryCreateTrustedDownloadUri(string? value, [NotNullWhen(true)] out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(value) ||
            !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var candidate) ||
            candidate.Scheme != Uri.UriSchemeHttps ||
            candidate.HostNameType != UriHostNameType.Dns ||
            !candidate.IsDefaultPort ||
            candidate.UserInfo.Length != 0)
        {
            return false;
        }

        uri = candidate;
        return true;
    }

    /// <summary>
    /// Parses and validates a policy document for the given product. Returns null for anything
    /// that is not a complete schema-1 policy of that product with a trusted download address.
    /// </summary>
    internal static StableUpdatePolicy? TryRead(JsonElement element, string productId)
    {
        StableUpdatePolicy? policy;
        try
        {
            policy = element.Deserialize<StableUpdatePolicy>();
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentException or OverflowException)
        {
            return null;
        }

        if (policy is null ||
            policy.SchemaVersion != CurrentSchemaVersion ||
            !string.Equals(policy.ProductId, productId, StringComparison.Ordinal) ||
            policy.LatestVersion is null ||
            policy.MinimumSupportedVersion is null ||
            !TryCreateTrustedDownloadUri(policy.DownloadUri?.OriginalString, out var downloadUri))
        {
            return null;
        }

        // Normalized so 1.4 and 1.4.0.0 compare equal; LatestVersion is also printed with
        // ToString(3), which needs at least three parts.
        var latest = PelrenorProductVersion.Normalize(policy.LatestVersion);
        var minimum = PelrenorProductVersion.Normalize(policy.MinimumSupportedVersion);
        if (latest < minimum)
        {
            return null;
        }

        return policy with
        {
            LatestVersion = latest,
            MinimumSupportedVersion = minimum,
            DownloadUri = downloadUri,
            Headline = policy.Headline ?? string.Empty,
            Highlights = policy.Highlights ?? []
        };
    }
}
