using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using Pelrenor.Core.Translation;

namespace Pelrenor.Core.Diagnostics;

/// <summary>
/// Settings of one run. RuntimePlatform becomes the report's HostContext; BaselineRunId names the
/// run this one will be compared with, if any.
/// </summary>
public sealed record TranslationDiagnosticOptions(
    string RuntimePlatform,
    string RequestedProvider,
    bool IncludeProviderTest,
    bool Elevated,
    int TimeoutSeconds,
    string ConfigPath,
    string? BaselineRunId);

/// <summary>
/// Checks the configured translation endpoint stage by stage: DNS, TCP, TLS, an unauthenticated
/// HTTP(S) request, then one minimal authenticated provider request. Each stage is bounded by
/// TimeoutSeconds and reported through progress as it ends; after a failed stage the later ones
/// are skipped, since they would fail for the same reason.
/// </summary>
public sealed class TranslationNetworkDiagnosticService
{
    public const string ReportSchema = "pelrenor.translation-diagnostic.v1";

    private const string DnsStage = "dns";
    private const string TcpStage = "tcp";
    private const string TlsStage = "tls";
    private const string HttpsStage = "https";
    private const string ProviderStage = "provider_request";

    private static readonly (string Stage, string Name)[] Stages =
    [
        (DnsStage, "DNS 解析"),
        (TcpStage, "TCP 连接"),
        (TlsStage, "TLS 握手"),
        (HttpsStage, "HTTPS 请求"),
        (ProviderStage, "供应商鉴权请求"),
    ];

    private static readonly HttpClient ProviderClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly ITranslationDiagnosticTransport _transport;

    public TranslationNetworkDiagnosticService(ITranslationDiagnosticTransport? transport = null)
    {
        _transport = transport ?? new TranslationDiagnosticTransport();
    }

    public async Task<TranslationDiagnosticReport> RunAsync(
        TranslatorConfig config,
        TranslationDiagnosticOptions options,
        IProgress<TranslationDiagnosticStep>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(options);

        var provider = NormalizeProvider(options.RequestedProvider);
        var target = ResolveTarget(provider, config);
        var timeout = TimeSpan.FromSeconds(Math.Clamp(options.TimeoutSeconds, 2, 120));
        var steps = new List<TranslationDiagnosticStep>();

        void Report(string stage, DiagnosticStatus status, string code, string summary, string detail = "", long durationMilliseconds = 0)
        {
            var step = new TranslationDiagnosticStep(stage, StageName(stage), status, code, summary, detail, durationMilliseconds);
            steps.Add(step);
            progress?.Report(step);
        }

        if (target is null)
        {
            Report(DnsStage, DiagnosticStatus.Failed, "config.provider_unsupported", $"不支持的翻译服务：{provider}。");
        }
        else if (target.Endpoint.Length == 0)
        {
            Report(DnsStage, DiagnosticStatus.Skipped, "network.not_required", "Mock 翻译不访问网络。");
        }
        else if (!Uri.TryCreate(target.Endpoint, UriKind.Absolute, out var endpoint) || endpoint.Scheme is not ("http" or "https"))
        {
            Report(DnsStage, DiagnosticStatus.Failed, "config.endpoint_invalid", $"配置的端点不是有效的 HTTP(S) 地址：{target.Endpoint}");
        }
        else
        {
            await RunStagesAsync(endpoint, target, options.IncludeProviderTest, timeout, Report, cancellationToken).ConfigureAwait(false);
        }

        // Stages that never ran still get a row, so every report lists the same stages.
        foreach (var (stage, _) in Stages.Where(stage => steps.All(step => step.Stage != stage.Stage)))
        {
            Report(stage, DiagnosticStatus.Skipped, stage + ".not_run", "前一阶段未通过或无需执行，未运行。");
        }

        return new TranslationDiagnosticReport(
            ReportSchema,
            Guid.NewGuid().ToString("N"),
            DateTimeOffset.Now,
            options.RuntimePlatform,
            provider,
            target?.Endpoint ?? string.Empty,
            target?.SecondaryEndpoint ?? string.Empty,
            Path.GetFileName(Environment.ProcessPath) ?? "unknown",
            $"{RuntimeInformation.FrameworkDescription} {RuntimeInformation.ProcessArchitecture}",
            RuntimeInformation.OSDescription,
            options.Elevated,
            File.Exists(options.ConfigPath) ? Path.GetFullPath(options.ConfigPath) : $"default（未找到 {options.ConfigPath}）",
            options.BaselineRunId ?? string.Empty,
            DetermineOverallStatus(steps),
            steps);
    }

    private async Task RunStagesAsync(
        Uri endpoint,
        ProviderTarget target,
        bool includeProviderTest,
        TimeSpan timeout,
        Action<string, DiagnosticStatus, string, string, string, long> report,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var host = endpoint.IdnHost;
        IReadOnlyList<IPAddress> addresses;
        try
        {
            addresses = await _transport.ResolveAsync(host, timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            report(DnsStage, DiagnosticStatus.Failed, FailureCode(DnsStage, exception), $"无法解析 {host}。", Describe(exception), stopwatch.ElapsedMilliseconds);
            return;
        }

        if (addresses.Count == 0)
        {
            report(DnsStage, DiagnosticStatus.Failed, "dns.no_address", $"{host} 没有可用地址。", string.Empty, stopwatch.ElapsedMilliseconds);
            return;
        }

        report(DnsStage, DiagnosticStatus.Passed, "dns.ok", $"{host} 解析为 {addresses.Count} 个地址。", string.Join(", ", addresses), stopwatch.ElapsedMilliseconds);

        // Addresses are tried in resolver order within one stage timeout; the first that accepts
        // the connection is used for TLS.
        stopwatch.Restart();
        var attempts = new List<string>();
        TcpDiagnosticResult? connected = null;
        Exception? lastFailure = null;
        foreach (var address in addresses)
        {
            var remaining = timeout - stopwatch.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                lastFailure = new TimeoutException($"超过 {timeout.TotalSeconds:0} 秒未完成。");
                break;
            }

            try
            {
                connected = await _transport.ConnectTcpAsync(address, endpoint.Port, remaining, cancellationToken).ConfigureAwait(false);
                attempts.Add($"{address}:{endpoint.Port} 已连接（{connected.DurationMilliseconds} ms）");
                break;
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                lastFailure = exception;
                attempts.Add($"{address}:{endpoint.Port} {Describe(exception)}");
            }
        }

        if (connected is null)
        {
            report(TcpStage, DiagnosticStatus.Failed, FailureCode(TcpStage, lastFailure!), $"无法连接 {host} 的端口 {endpoint.Port}。", string.Join(Environment.NewLine, attempts), stopwatch.ElapsedMilliseconds);
            return;
        }

        report(TcpStage, DiagnosticStatus.Passed, "tcp.ok", $"已连接 {connected.Address}:{connected.Port}。", string.Join(Environment.NewLine, attempts), stopwatch.ElapsedMilliseconds);

        stopwatch.Restart();
        if (endpoint.Scheme != Uri.UriSchemeHttps)
        {
            report(TlsStage, DiagnosticStatus.Skipped, "tls.not_applicable", "端点使用 HTTP，不进行 TLS 握手。", string.Empty, 0);
        }
        else
        {
            TlsDiagnosticResult tls;
            try
            {
                tls = await _transport.NegotiateTlsAsync(connected.Address, host, endpoint.Port, timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                report(TlsStage, DiagnosticStatus.Failed, FailureCode(TlsStage, exception), "TLS 握手失败，连接可能被代理或安全软件中断。", Describe(exception), stopwatch.ElapsedMilliseconds);
                return;
            }

            var certificate = $"协议：{tls.Protocol}；加密套件：{tls.CipherSuite}{Environment.NewLine}" +
                $"证书主题：{tls.CertificateSubject}{Environment.NewLine}颁发者：{tls.CertificateIssuer}{Environment.NewLine}" +
                $"有效期至：{tls.CertificateNotAfter:yyyy-MM-dd HH:mm:ss zzz}；指纹：{tls.CertificateThumbprint}";
            if (tls.PolicyErrors != SslPolicyErrors.None)
            {
                // A certificate the system does not trust usually means HTTPS inspection by a proxy
                // or security product; the issuer in the detail tells whose.
                report(TlsStage, DiagnosticStatus.Failed, "tls.certificate_untrusted", $"服务器证书校验未通过（{tls.PolicyErrors}），HTTPS 可能被代理或安全软件拦截。", certificate, tls.DurationMilliseconds);
                return;
            }

            report(TlsStage, DiagnosticStatus.Passed, "tls.ok", $"已协商 {tls.Protocol}，证书校验通过。", certificate, tls.DurationMilliseconds);
        }

        stopwatch.Restart();
        HttpDiagnosticResult http;
        try
        {
            http = await _transport.SendHttpProbeAsync(endpoint, timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            report(HttpsStage, DiagnosticStatus.Failed, FailureCode(HttpsStage, exception), "HTTP 请求没有得到响应。", Describe(exception), stopwatch.ElapsedMilliseconds);
            return;
        }

        var httpDetail = $"Server：{Blank(http.Server)}；Via：{Blank(http.Via)}";
        if (http.StatusCode == (int)HttpStatusCode.ProxyAuthenticationRequired)
        {
            report(HttpsStage, DiagnosticStatus.Failed, "https.proxy_authentication_required", "代理服务器要求身份验证（HTTP 407）。", httpDetail, http.DurationMilliseconds);
            return;
        }

        if (http.StatusCode >= 500)
        {
            report(HttpsStage, DiagnosticStatus.Warning, "https.server_error", $"服务端返回 HTTP {http.StatusCode} {http.ReasonPhrase}。", httpDetail, http.DurationMilliseconds);
        }
        else
        {
            // Any other answer, 404 or 405 for a bare GET included, shows that HTTP gets through.
            report(HttpsStage, DiagnosticStatus.Passed, "https.reachable", $"服务端已响应 HTTP {http.StatusCode} {http.ReasonPhrase}。", httpDetail, http.DurationMilliseconds);
        }

        stopwatch.Restart();
        if (!includeProviderTest)
        {
            report(ProviderStage, DiagnosticStatus.Skipped, "provider.test_skipped", "已按参数跳过鉴权请求。", string.Empty, 0);
        }
        else if (target.ApiKey is null)
        {
            report(ProviderStage, DiagnosticStatus.Skipped, "provider.test_not_applicable", "该服务不接受对话补全鉴权请求，未发送。", string.Empty, 0);
        }
        else if (string.IsNullOrWhiteSpace(target.ApiKey))
        {
            report(ProviderStage, DiagnosticStatus.Warning, "provider.api_key_missing", "未配置 API Key，翻译会回退到 Mock。", string.Empty, 0);
        }
        else
        {
            var (status, code, summary, detail) = await SendProviderRequestAsync(endpoint, target, timeout, cancellationToken).ConfigureAwait(false);
            report(ProviderStage, status, code, summary, detail, stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// One chat completion of a single output token, enough to prove that the key, the model and
    /// the route to the service all work.
    /// </summary>
    private static async Task<(DiagnosticStatus, string, string, string)> SendProviderRequestAsync(
        Uri endpoint,
        ProviderTarget target,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(JsonSerializer.Serialize(new
                {
                    model = target.Model,
                    messages = new[] { new { role = "user", content = "ping" } },
                    max_tokens = 1,
                    stream = false
                }), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", target.ApiKey);
            using var response = await ProviderClient.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(timeoutSource.Token).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            var detail = $"模型：{target.Model}；HTTP {status}{Environment.NewLine}{(body.Length > 300 ? body[..300] : body)}";
            return status switch
            {
                >= 200 and < 300 => (DiagnosticStatus.Passed, "provider.ok", $"鉴权请求成功（HTTP {status}）。", detail),
                401 or 403 => (DiagnosticStatus.Failed, "provider.authentication", $"服务拒绝了 API Key（HTTP {status}）。", detail),
                429 => (DiagnosticStatus.Warning, "provider.rate_limited", "请求被限流（HTTP 429），网络本身可达。", detail),
                >= 500 => (DiagnosticStatus.Failed, "provider.server_error", $"服务端错误（HTTP {status}）。", detail),
                _ => (DiagnosticStatus.Failed, "provider.request_rejected", $"请求被拒绝（HTTP {status}）。", detail),
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (DiagnosticStatus.Failed, "provider.timeout", $"鉴权请求超过 {timeout.TotalSeconds:0} 秒未完成。", string.Empty);
        }
        catch (HttpRequestException exception)
        {
            return (DiagnosticStatus.Failed, "provider.request_failed", "鉴权请求未能完成。", Describe(exception));
        }
    }

    /// <summary>
    /// Same ids as the diagnostics app's --provider values, so a report's Provider can be passed
    /// back on its command line; a blank name means the mock translator.
    /// </summary>
    private static string NormalizeProvider(string? value)
    {
        var provider = (value ?? string.Empty).Trim().ToLowerInvariant();
        return provider switch
        {
            "" => "mock",
            "composia" or "codex" => "composia_codex",
            "baidu" => "baidu_translator",
            "azure" => "azure_translator",
            _ => provider,
        };
    }

    /// <summary>
    /// DeepSeek and ComposiaStack take endpoint, key and model from the config; Baidu takes its
    /// translation and token endpoints from it, as BaiduTranslator does. The config holds no Azure
    /// settings, so Azure is checked at its public endpoint. Baidu and Azure take no chat-completion
    /// provider request (ApiKey null).
    /// </summary>
    private static ProviderTarget? ResolveTarget(string provider, TranslatorConfig config) => provider switch
    {
        "mock" => new ProviderTarget(string.Empty, string.Empty, null, string.Empty),
        "deepseek" => new ProviderTarget(config.Endpoint, string.Empty, config.ApiKey, config.Model),
        "composia_codex" => new ProviderTarget(config.ComposiaEndpoint, string.Empty, config.ComposiaApiKey, config.ComposiaModel),
        "baidu_translator" => new ProviderTarget(config.BaiduEndpoint, config.BaiduTokenEndpoint, null, string.Empty),
        "azure_translator" => new ProviderTarget("https://api.cognitive.microsofttranslator.com/translate?api-version=3.0", string.Empty, null, string.Empty),
        _ => null,
    };

    private static string FailureCode(string stage, Exception exception) => exception switch
    {
        TimeoutException => stage + ".timeout",
        SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData } => stage + ".host_not_found",
        SocketException { SocketErrorCode: SocketError.ConnectionRefused } => stage + ".connection_refused",
        SocketException { SocketErrorCode: SocketError.ConnectionReset } => stage + ".connection_reset",
        AuthenticationException => stage + ".handshake_failed",
        _ => stage + ".failed",
    };

    private static string Describe(Exception exception)
    {
        return exception.InnerException is null
            ? $"{exception.GetType().Name}: {exception.Message}"
            : $"{exception.GetType().Name}: {exception.Message}（{exception.InnerException.GetType().Name}: {exception.InnerException.Message}）";
    }

    private static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? "无" : value;

    private static string StageName(string stage) => Stages.First(item => item.Stage == stage).Name;

    /// <summary>
    /// Failed outranks Warning, Warning outranks Passed; only a run whose steps were all skipped is
    /// Skipped.
    /// </summary>
    private static DiagnosticStatus DetermineOverallStatus(IReadOnlyList<TranslationDiagnosticStep> steps)
    {
        if (steps.Any(step => step.Status == DiagnosticStatus.Failed))
        {
            return DiagnosticStatus.Failed;
        }

        if (steps.Any(step => step.Status == DiagnosticStatus.Warning))
        {
            return DiagnosticStatus.Warning;
        }

        return steps.All(step => step.Status == DiagnosticStatus.Skipped) ? DiagnosticStatus.Skipped : DiagnosticStatus.Passed;
    }

    private sealed record ProviderTarget(string Endpoint, string SecondaryEndpoint, string? ApiKey, string Model);
}
