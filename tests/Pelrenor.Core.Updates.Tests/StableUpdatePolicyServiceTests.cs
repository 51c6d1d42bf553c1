using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Pelrenor.Core.Updates;
using Xunit;

namespace Pelrenor.Core.Updates.Tests;

public sealed class StableUpdatePolicyServiceTests : IDisposable
{
    const string Product = "Pelrenor-AutoCAD";
    readonly string _dir = Directory.CreateTempSubdirectory("pelrenor-updates-").FullName;
    string CachePath => Path.Combine(_dir, Product + ".stable-policy.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    static string Policy(string minimum = "1.2.0", double? graceDays = 10, string product = Product,
        string download = "https://downloads.example.com/pelrenor") =>
        new JsonObject
        {
            ["schema_version"] = 1, ["product_id"] = product, ["policy_revision"] = 7,
            ["latest_version"] = "1.4.0", ["minimum_supported_version"] = minimum,
            ["grace_until_utc"] = graceDays is null ? null : DateTimeOffset.UtcNow.AddDays(graceDays.Value).ToString("O"),
            ["download_uri"] = download, ["headline"] = "新版本", ["highlights"] = new JsonArray("更快", "更稳")
        }.ToJsonString();

    StableUpdatePolicyService Service(string current, Uri? policyUri) =>
        new(Version.Parse(current), Product, CachePath, policyUri);

    [Fact]
    public async Task Refresh_adopts_the_served_policy_and_decides_available_or_grace()
    {
        using var server = new PolicyServer(Policy());
        var upToDate = Service("1.4.0", server.Uri);
        Assert.Equal(UpdateAvailability.Available, upToDate.CurrentEvaluation.Availability);
        Assert.Null(upToDate.CurrentEvaluation.Policy);

        var refreshed = await upToDate.RefreshAsync();
        Assert.Equal(UpdatePolicyRefreshStatus.Updated, refreshed.Status);
        Assert.Equal(UpdateAvailability.Available, refreshed.Evaluation.Availability);
        Assert.Equal("1.4.0", refreshed.Evaluation.Policy!.LatestVersion.ToString(3));
        Assert.Equal("• 更快\n• 更稳", refreshed.Evaluation.Policy.FormatHighlights());

        // 1.2 equals the minimum "1.2.0" once versions are normalized.
        Assert.Equal(UpdateAvailability.Available, (await Service("1.2", server.Uri).RefreshAsync()).Evaluation.Availability);

        var old = (await Service("1.1.9", server.Uri).RefreshAsync()).Evaluation;
        Assert.Equal(UpdateAvailability.GracePeriod, old.Availability);
        Assert.Equal(10, old.RemainingDays);
        Assert.Equal(old.Policy!.GraceUntilUtc, old.GraceUntilUtc);
    }

    [Fact]
    public async Task Cached_block_stays_in_force_when_the_server_is_unreachable()
    {
        // A cutoff in the past blocks, and so does a below-minimum policy without any cutoff.
        using (var noGrace = new PolicyServer(Policy(graceDays: null)))
        {
            Assert.Equal(UpdateAvailability.Blocked, (await Service("1.0.0", noGrace.Uri).RefreshAsync()).Evaluation.Availability);
        }

        using (var server = new PolicyServer(Policy(graceDays: -1)))
        {
            Assert.Equal(UpdateAvailability.Blocked, (await Service("1.0.0", server.Uri).RefreshAsync()).Evaluation.Availability);
        }

        var offline = Service("1.0.0", UnreachableUri());
        Assert.Equal(UpdateAvailability.Blocked, offline.CurrentEvaluation.Availability);
        var refresh = await offline.RefreshAsync();
        Assert.Equal(UpdatePolicyRefreshStatus.Failed, refresh.Status);
        Assert.Equal(UpdateAvailability.Blocked, refresh.Evaluation.Availability);
        Assert.Equal(7, refresh.Evaluation.Policy!.PolicyRevision);

        // With neither cache nor address there is no policy, and use is allowed.
        File.Delete(CachePath);
        var none = await Service("1.0.0", null).RefreshAsync();
        Assert.Equal((UpdatePolicyRefreshStatus.Failed, UpdateAvailability.Available, null),
            (none.Status, none.Evaluation.Availability, none.Evaluation.Policy));
    }

    [Theory]
    [InlineData("http://downloads.example.com/pelrenor", Product)]
    [InlineData("https://downloads.example.com/pelrenor", "Pelrenor-Other")]
    public async Task Refresh_rejects_a_policy_with_an_untrusted_download_or_for_another_product(string download, string product)
    {
        using (var good = new PolicyServer(Policy(graceDays: -1)))
        {
            await Service("1.0.0", good.Uri).RefreshAsync();
        }

        using var bad = new PolicyServer(Policy(minimum: "0.1.0", download: download, product: product));
        var refresh = await Service("1.0.0", bad.Uri).RefreshAsync();
        Assert.Equal(UpdatePolicyRefreshStatus.Failed, refresh.Status);
        Assert.Equal(UpdateAvailability.Blocked, refresh.Evaluation.Availability);
    }

    [Theory]
    [InlineData("https://downloads.example.com/pelrenor?v=1.4", true)]
    [InlineData("http://downloads.example.com/pelrenor", false)]
    [InlineData("file:///C:/Windows/System32/calc.exe", false)]
    [InlineData("https://user:secret@downloads.example.com/", false)]
    [InlineData("https://10.0.0.5/pelrenor", false)]
    [InlineData("https://downloads.example.com:8443/pelrenor", false)]
    [InlineData("/pelrenor/download", false)]
    public void Only_plain_https_download_pages_are_trusted(string value, bool trusted) =>
        Assert.Equal(trusted, StableUpdatePolicy.TryCreateTrustedDownloadUri(value, out _));

    [Fact]
    public async Task Cancelled_refresh_reports_cancelled()
    {
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        var refresh = await Service("1.0.0", UnreachableUri()).RefreshAsync(cancelled.Token);
        Assert.Equal(UpdatePolicyRefreshStatus.Cancelled, refresh.Status);
    }

    [Fact]
    public void Product_version_uses_the_numeric_informational_version()
    {
        // The test assembly carries Directory.Build.props' Version 1.0.0 (informational "1.0.0+<commit>" or "1.0.0").
        var assembly = typeof(StableUpdatePolicyServiceTests).Assembly;
        Assert.Equal(new Version(1, 0, 0, 0), PelrenorProductVersion.Resolve(assembly));
        Assert.StartsWith("1.0.0", PelrenorProductVersion.ResolveInformationalVersion(assembly));
    }

    static Uri UnreachableUri()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new Uri($"http://127.0.0.1:{port}/stable/{Product}.json");
    }

    /// <summary>A 127.0.0.1 listener answering every GET with one policy document.</summary>
    sealed class PolicyServer : IDisposable
    {
        readonly HttpListener _listener = new();

        public PolicyServer(string body)
        {
            var port = UnreachableUri().Port;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Uri = new Uri($"http://127.0.0.1:{port}/stable/{Product}.json");
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = await _listener.GetContextAsync();
                        var bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.ContentType = "application/json";
                        await context.Response.OutputStream.WriteAsync(bytes);
                        context.Response.Close();
                    }
                    catch (Exception) when (!_listener.IsListening) { }
                }
            });
        }

        public Uri Uri { get; }

        public void Dispose() => _listener.Close();
    }
}
