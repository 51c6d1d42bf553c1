using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Pelrenor.Core.Diagnostics;
using Pelrenor.Core.Translation;
using Pelrenor.Diagnostics.Wpf;
using Pelrenor.RuntimePrerequisites;
using Pelrenor.Stubs.ProviderServer;
using Xunit;

namespace Pelrenor.Diagnostics.Tests;

public sealed class DiagnosticsTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("pelrenor-diag-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void Parse_ReadsTheHeadlessCommandLine()
    {
        var result = DiagnosticLaunchOptions.Parse(["--HEADLESS", "--provider", " Codex ", "--config", "c.json", "--output", "out", "--baseline", "b.json", "--no-provider-test", "--timeout", "30"]);

        Assert.True(result.IsValid);
        Assert.Equal(new DiagnosticLaunchOptions(true, true, false, false, false, "composia_codex", "c.json", "out", "b.json", 30), result.Options);
        Assert.True(DiagnosticLaunchOptions.Parse(["--elevated"]).Options!.AutoRun);
    }

    [Theory]
    [InlineData("--provider", "google")]
    [InlineData("--provider", "--run")]
    [InlineData("--timeout", "1")]
    [InlineData("--timeout", "abc")]
    [InlineData("--config", " ")]
    [InlineData("stray", "--run")]
    public void Parse_RejectsBadArguments(string first, string second)
    {
        var result = DiagnosticLaunchOptions.Parse([first, second]);

        Assert.False(result.IsValid);
        Assert.Null(result.Options);
        Assert.NotEmpty(result.ErrorMessage);
    }

    [Fact]
    public async Task HeadlessRun_ChecksTheConfiguredEndpoint_WritesReports_AndComparesWithItsBaseline()
    {
        using var provider = StartStandIn("key-1");
        var config = WriteConfig("DeepSeek", new Uri(provider.Origin, "/chat/completions"), "key-1");
        var options = DiagnosticLaunchOptions.Parse(["--headless", "--config", config, "--output", _directory]).Options!;
        var reported = new List<TranslationDiagnosticStep>();

        var first = await new DiagnosticExecutionService().ExecuteAsync(options, new SyncProgress(reported.Add), CancellationToken.None);

        var report = first.Report;
        Assert.Equal("deepseek", report.Provider);
        Assert.True(report.RunId.Length >= 8);
        Assert.Equal(
            ["dns:Passed", "tcp:Passed", "tls:Skipped", "https:Passed", "provider_request:Passed"],
            report.Steps.Take(5).Select(step => $"{step.Stage}:{step.Status}"));
        // Without PowerShell 7 the optional Windows step is skipped; it never fails the run.
        Assert.Equal("powershell_runtime", report.Steps[5].Stage);
        Assert.NotEqual(DiagnosticStatus.Failed, report.OverallStatus);
        Assert.Equal(report.Steps.Select(step => step.Stage), reported.Select(step => step.Stage));
        Assert.Contains("[通过] 供应商鉴权请求", File.ReadAllText(first.Files.TextPath));

        var rerun = options with { BaselinePath = first.Files.JsonPath };
        var second = await new DiagnosticExecutionService().ExecuteAsync(rerun, new SyncProgress(_ => { }), CancellationToken.None);

        Assert.Equal(report.RunId, second.Baseline!.RunId);
        Assert.Equal(report.RunId, second.Report.BaselineRunId);
        Assert.Equal("comparison.same_result", second.Comparison!.Code);
    }

    [Fact]
    public async Task NetworkService_ReportsRejectedKey_RefusedPort_UntrustedCertificate_AndProbesTheConfiguredBaiduAddresses()
    {
        using var provider = StartStandIn("right-key");
        var service = new TranslationNetworkDiagnosticService();
        var options = new TranslationDiagnosticOptions("standalone", "deepseek", true, false, 5, "missing.json", null);

        var wrongKey = await service.RunAsync(Config(new Uri(provider.Origin, "/v1/chat/completions"), "wrong-key"), options, null, CancellationToken.None);
        Assert.Equal(("provider.authentication", DiagnosticStatus.Failed), (wrongKey.Steps[^1].Code, wrongKey.Steps[^1].Status));
        Assert.Equal(DiagnosticStatus.Failed, wrongKey.OverallStatus);

        var refused = await service.RunAsync(Config(new Uri($"http://127.0.0.1:{FreePort()}/chat/completions"), "k"), options, null, CancellationToken.None);
        Assert.Equal(
            ["dns.ok", "tcp.connection_refused", "tls.not_run", "https.not_run", "provider_request.not_run"],
            refused.Steps.Select(step => step.Code));

        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = ServeTlsOnceAsync(listener);
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var untrusted = await service.RunAsync(Config(new Uri($"https://127.0.0.1:{port}/chat/completions"), "k"), options, null, CancellationToken.None);
        await server;
        var tls = untrusted.Steps.Single(step => step.Stage == "tls");
        Assert.Equal(("tls.certificate_untrusted", DiagnosticStatus.Failed), (tls.Code, tls.Status));
        Assert.Contains("CN=pelrenor-test", tls.Detail);

        // Baidu is probed at the configured addresses, without a chat-completion request.
        var baiduConfig = TranslatorConfig.Default with { BaiduEndpoint = new Uri(provider.Origin, "/rpc/2.0/mt/texttrans/v1").ToString(), BaiduTokenEndpoint = new Uri(provider.Origin, "/oauth/2.0/token").ToString() };
        var baidu = await service.RunAsync(baiduConfig, options with { RequestedProvider = "baidu" }, null, CancellationToken.None);
        Assert.Equal((baiduConfig.BaiduEndpoint, baiduConfig.BaiduTokenEndpoint), (baidu.Endpoint, baidu.SecondaryEndpoint));
        Assert.Equal(["dns.ok", "tcp.ok", "tls.not_applicable", "https.reachable", "provider.test_not_applicable"], baidu.Steps.Select(step => step.Code));
    }

    [Fact]
    public void ReportWriter_LoadReadsWhatWriteWrote_AndComparerRanksTheRerun()
    {
        var baseline = Report("aaaaaaaa11", DiagnosticStatus.Failed,
            Step("dns", DiagnosticStatus.Passed), Step("tcp", DiagnosticStatus.Skipped), Step("tcp", DiagnosticStatus.Failed), Step("windows_firewall", DiagnosticStatus.Passed));
        var files = TranslationDiagnosticReportWriter.Write(baseline, _directory);

        var loaded = TranslationDiagnosticReportWriter.Load(files.JsonPath);
        Assert.Equal(baseline.Steps, loaded.Steps);
        Assert.Equal(baseline with { Steps = loaded.Steps }, loaded);
        Assert.Contains("\"overall_status\": \"failed\"", File.ReadAllText(files.JsonPath));

        var better = Report("bbbbbbbb22", DiagnosticStatus.Warning,
            Step("dns", DiagnosticStatus.Passed), Step("tcp", DiagnosticStatus.Passed), Step("windows_firewall", DiagnosticStatus.Warning));
        var comparison = TranslationDiagnosticComparer.Compare(loaded, better);
        Assert.Equal("comparison.mixed", comparison.Code);
        var tcp = comparison.Stages.Single(stage => stage.Stage == "tcp");
        Assert.Equal((DiagnosticStatus.Failed, DiagnosticStatus.Passed), (tcp.BaselineStatus, tcp.ElevatedStatus));
        Assert.Equal("comparison.elevation_improves", TranslationDiagnosticComparer.Compare(loaded, better with { Steps = better.Steps.Take(2).ToArray() }).Code);
    }

    [Fact]
    public void PolicyInterpreter_ReadsCollectorOutput()
    {
        var clean = new WindowsPolicyDiagnosticSnapshot(
            Result("配置文件：Domain\n  Enabled：True\n  DefaultOutboundAction：NotConfigured\n  AllowLocalFirewallRules：NotConfigured"),
            Result("有效出站阻止规则共 3 条，其中 0 条可能影响翻译服务。"),
            Result("EnableNetworkProtection：0（未启用）\n服务 mpssvc（Windows Defender Firewall）：运行中"),
            Result("最近 24 小时匹配的阻断事件：0 条"));
        Assert.All(WindowsPolicyDiagnosticInterpreter.BuildSteps(clean), step => Assert.Equal(DiagnosticStatus.Passed, step.Status));

        var blocked = new WindowsPolicyDiagnosticSnapshot(
            Result("配置文件：Domain\n  DefaultOutboundAction：Block\n  AllowLocalFirewallRules：False"),
            Result("重点检查：规则：Block 443；来源：GroupPolicy；程序：Any"),
            Result("EnableNetworkProtection：1（阻止模式）"),
            Result("EventId=5157 时间=2025-01-01T00:00:00 acad.exe\nEventId=1126 api.deepseek.com\nSecurity 日志读取失败：Attempted to perform an unauthorized operation."));
        var steps = WindowsPolicyDiagnosticInterpreter.BuildSteps(blocked);
        Assert.All(steps, step => Assert.Equal(DiagnosticStatus.Warning, step.Status));
        Assert.Equal(6, steps[^1].Detail.Split(Environment.NewLine).Length);

        var report = Report("cccccccc33", DiagnosticStatus.Passed, Step("dns", DiagnosticStatus.Passed) with { Detail = "10.0.0.7, ::1" });
        Assert.Equal(@"api\.example\.com|10\.0\.0\.7|::1|Pelrenor\.Diagnostics\.Wpf\.exe|Pelrenor|acad\.exe", WindowsPolicyCollector.BuildEventPattern(report));
    }

    [Theory]
    [InlineData(null, PowerShellRuntimeStatus.NotInstalled)]
    [InlineData("5.1", PowerShellRuntimeStatus.VersionTooLow)]
    [InlineData("", PowerShellRuntimeStatus.ProbeFailed)]
    [InlineData("7.4.6", PowerShellRuntimeStatus.Ready)]
    public async Task PowerShellPrerequisite_GatesTheOptionalPolicySteps(string? version, PowerShellRuntimeStatus expected)
    {
        var pwsh = Path.Combine(_directory, "pwsh");
        if (version is not null)
        {
            File.WriteAllText(pwsh, string.Empty);
        }

        var prerequisite = new PowerShellRuntimePrerequisite(new FakeEnvironment(version is null ? null : pwsh, version));
        Assert.Equal(expected, prerequisite.Check().Status);

        if (expected != PowerShellRuntimeStatus.Ready)
        {
            var steps = await new WindowsPolicyDiagnosticService(runtimePrerequisite: prerequisite).RunAsync(Report("dddddddd44", DiagnosticStatus.Passed), null, CancellationToken.None);
            Assert.Equal(("powershell_runtime", DiagnosticStatus.Skipped), (steps.Single().Stage, steps.Single().Status));
        }
    }

    private string WriteConfig(string translator, Uri endpoint, string apiKey)
    {
        var path = Path.Combine(_directory, "pelrenor.p1.json");
        File.WriteAllText(path, $$$"""{"translation":{"translator":"{{{translator}}}","endpoint":"{{{endpoint}}}","api_key":"{{{apiKey}}}","model":"m"}}""");
        return path;
    }

    private static TranslatorConfig Config(Uri endpoint, string apiKey) => TranslatorConfig.Default with { Endpoint = endpoint.ToString(), ApiKey = apiKey };

    private static ProviderStandIn StartStandIn(string apiKey) => new(FreePort(), apiKey, apiKey, apiKey);

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static async Task ServeTlsOnceAsync(TcpListener listener)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=pelrenor-test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The TCP stage connects and closes first; the TLS stage's connection is the one to serve.
        for (var served = false; !served;)
        {
            using var client = await listener.AcceptTcpClientAsync();
            await using var stream = new SslStream(client.GetStream());
            served = await stream.AuthenticateAsServerAsync(certificate).ContinueWith(task => task.IsCompletedSuccessfully);
        }
    }

    private static TranslationDiagnosticReport Report(string runId, DiagnosticStatus overall, params TranslationDiagnosticStep[] steps) => new(
        TranslationNetworkDiagnosticService.ReportSchema, runId, new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.FromHours(8)), "standalone", "deepseek",
        "https://api.example.com/chat/completions", "", "Pelrenor.Diagnostics.Wpf.exe", ".NET", "Windows", false, "default", "", overall, steps);

    private static TranslationDiagnosticStep Step(string stage, DiagnosticStatus status) => new(stage, stage.ToUpperInvariant(), status, stage + ".code", "摘要", "第一行\n第二行", 12);

    private static WindowsPolicyCommandResult Result(string output) => new(output, 5);

    private sealed class SyncProgress(Action<TranslationDiagnosticStep> report) : IProgress<TranslationDiagnosticStep>
    {
        public void Report(TranslationDiagnosticStep value) => report(value);
    }

    private sealed class FakeEnvironment(string? path, string? version) : IPowerShellRuntimeEnvironment
    {
        public string? ResolveFromPath(string executableName) => path;

        public IReadOnlyList<string> GetKnownExecutablePaths() => [];

        public PowerShellVersionProbeResult ProbeVersion(string executablePath) =>
            Version.TryParse(version, out var parsed) ? new(true, parsed, version!) : new(false, null, "bad output");
    }
}
