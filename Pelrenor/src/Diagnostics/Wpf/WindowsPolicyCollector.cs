using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Pelrenor.Core.Diagnostics;
using Pelrenor.RuntimePrerequisites;

namespace Pelrenor.Diagnostics.Wpf;

/// <summary>
/// 通过 PowerShell 7 采集 Windows 防火墙、有效出站阻止规则、Defender 与相关服务，以及最近 24 小时的阻断事件。
/// 输出中的标记（如 AllowLocalFirewallRules：False、重点检查、EventId=5152）由
/// WindowsPolicyDiagnosticInterpreter 识别；读取受限时输出“读取失败”等字样。
/// </summary>
public sealed class WindowsPolicyCollector
{
    /// <summary>
    /// The event pattern reaches the scripts through this variable, so no quoting is needed.
    /// </summary>
    private const string PatternVariable = "PELRENOR_DIAGNOSTIC_PATTERN";

    /// <summary>
    /// Applies to each script separately. The four scripts run one after another, so a full
    /// collection can take up to about four minutes.
    /// </summary>
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// With 'Stop', cmdlet errors become terminating, so each script's catch turns them into a
    /// read-failure line. Output is written as UTF-8 without a byte order mark.
    /// </summary>
    private const string Prelude = """
        $ErrorActionPreference = 'Stop'
        $ProgressPreference = 'SilentlyContinue'
        [Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)
        $pattern = $env:PELRENOR_DIAGNOSTIC_PATTERN

        """;

    private const string FirewallProfilesScript = """
        try {
            foreach ($item in Get-NetFirewallProfile -PolicyStore ActiveStore) {
                "配置文件：$($item.Name)"
                "  Enabled：$($item.Enabled)"
                "  DefaultOutboundAction：$($item.DefaultOutboundAction)"
                "  AllowLocalFirewallRules：$($item.AllowLocalFirewallRules)"
            }
        } catch {
            "防火墙配置读取失败：$($_.Exception.Message)"
        }
        """;

    /// <summary>
    /// A rule is flagged when it blocks any program, port and address at once, lists remote port
    /// 443, or its line matches the pattern.
    /// </summary>
    private const string OutboundBlockRulesScript = """
        try {
            $rules = @(Get-NetFirewallRule -PolicyStore ActiveStore -Direction Outbound -Action Block -Enabled True)
            $flagged = 0
            foreach ($rule in $rules) {
                $program = ($rule | Get-NetFirewallApplicationFilter).Program
                $ports = $rule | Get-NetFirewallPortFilter
                $remotePort = @($ports.RemotePort) -join ','
                $remoteAddress = @(($rule | Get-NetFirewallAddressFilter).RemoteAddress) -join ','
                $line = "规则：$($rule.DisplayName)；来源：$($rule.PolicyStoreSourceType)；程序：$program；协议：$($ports.Protocol)；远程端口：$remotePort；远程地址：$remoteAddress"
                $coversAll = ($program -eq 'Any') -and ($remotePort -eq 'Any') -and ($remoteAddress -eq 'Any')
                if ($coversAll -or (@($ports.RemotePort) -contains '443') -or ($line -match $pattern)) {
                    $flagged++
                    "重点检查：$line"
                }
            }
            "有效出站阻止规则共 $($rules.Count) 条，其中 $flagged 条可能影响翻译服务。"
        } catch {
            "出站规则读取失败：$($_.Exception.Message)"
        }
        """;

    private const string DefenderAndServicesScript = """
        try {
            $preference = Get-MpPreference
            $mode = switch ($preference.EnableNetworkProtection) {
                1 { '1（阻止模式）' }
                2 { '2（审核模式）' }
                default { "$($preference.EnableNetworkProtection)（未启用）" }
            }
            "EnableNetworkProtection：$mode"
        } catch {
            "Defender 配置读取失败：$($_.Exception.Message)"
        }
        foreach ($name in 'mpssvc', 'BFE', 'WinDefend') {
            try {
                $service = Get-Service -Name $name
                $state = if ($service.Status -eq 'Running') { '运行中' } elseif ($service.Status -eq 'Stopped') { '已停止' } else { "$($service.Status)" }
                "服务 $($service.Name)（$($service.DisplayName)）：$state"
            } catch {
                "服务 $name 读取失败：$($_.Exception.Message)"
            }
        }
        """;

    /// <summary>
    /// Reads at most 500 events per query and prints at most 20 matches in total, so the closing
    /// count never exceeds 20. Each message is collapsed to single spaces and cut to 400
    /// characters. NoMatchingEventsFound just means an empty window and prints nothing.
    /// </summary>
    private const string BlockEventsScript = """
        $since = (Get-Date).AddHours(-24)
        $found = 0
        $queries = @(
            @{ LogName = 'Security'; Id = 5152, 5157; StartTime = $since },
            @{ LogName = 'Microsoft-Windows-Windows Defender/Operational'; Id = 1126; StartTime = $since }
        )
        foreach ($query in $queries) {
            try {
                foreach ($record in Get-WinEvent -FilterHashtable $query -MaxEvents 500) {
                    $text = if ($record.Message) { $record.Message } else { ($record.Properties | ForEach-Object { $_.Value }) -join ' ' }
                    $text = $text -replace '\s+', ' '
                    if ($found -lt 20 -and $text -match $pattern) {
                        $found++
                        "EventId=$($record.Id) 时间=$($record.TimeCreated.ToString('s')) $($text.Substring(0, [Math]::Min(400, $text.Length)))"
                    }
                }
            } catch {
                if ($_.FullyQualifiedErrorId -notlike 'NoMatchingEventsFound*') {
                    "$($query.LogName) 日志读取失败：$($_.Exception.Message)"
                }
            }
        }
        "最近 24 小时匹配的阻断事件：$found 条"
        """;

    /// <summary>
    /// Builds a regular expression (for PowerShell -match) of the endpoint hosts, the addresses the
    /// DNS stage found, this process and the product and AutoCAD processes, so only events and rules
    /// that can touch the translation traffic are reported.
    /// </summary>
    public static string BuildEventPattern(TranslationDiagnosticReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var terms = new List<string>();
        foreach (var endpoint in new[] { report.Endpoint, report.SecondaryEndpoint })
        {
            // Endpoints that are not absolute URIs are skipped. IdnHost gives a non-ASCII host in
            // its ASCII form.
            if (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            {
                terms.Add(uri.IdnHost);
            }
        }

        terms.AddRange(report.Steps
            .Where(step => step.Stage == "dns")
            .SelectMany(step => step.Detail.Split([',', ' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            .Where(token => IPAddress.TryParse(token, out _)));
        if (!string.IsNullOrWhiteSpace(report.ProcessName) && report.ProcessName != "unknown")
        {
            terms.Add(report.ProcessName);
        }

        // The two fixed terms keep the pattern from ever being empty.
        terms.Add("Pelrenor");
        terms.Add("acad.exe");
        // Terms are escaped as literal text, and duplicates are dropped ignoring case.
        return string.Join("|", terms.Distinct(StringComparer.OrdinalIgnoreCase).Select(Regex.Escape));
    }

    public async Task<WindowsPolicyDiagnosticSnapshot> CollectAsync(string pattern, string pwshPath, CancellationToken cancellationToken)
    {
        // Run in sequence. A cancel between scripts stops the rest.
        var firewallProfiles = await RunScriptAsync(pwshPath, FirewallProfilesScript, pattern, cancellationToken);
        var outboundBlockRules = await RunScriptAsync(pwshPath, OutboundBlockRulesScript, pattern, cancellationToken);
        var defenderAndServices = await RunScriptAsync(pwshPath, DefenderAndServicesScript, pattern, cancellationToken);
        var relevantBlockEvents = await RunScriptAsync(pwshPath, BlockEventsScript, pattern, cancellationToken);
        return new WindowsPolicyDiagnosticSnapshot(firewallProfiles, outboundBlockRules, defenderAndServices, relevantBlockEvents);
    }

    /// <summary>
    /// Runs one script and returns its output, cleared of local paths, names and secrets. A start
    /// failure, a timeout or a nonzero exit becomes a read-limitation line in the output rather than
    /// an exception; only cancellation escapes.
    /// </summary>
    private static async Task<WindowsPolicyCommandResult> RunScriptAsync(string pwshPath, string script, string pattern, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var startInfo = DefaultPowerShellRuntimeEnvironment.CreateStartInfo(
            pwshPath, "-ExecutionPolicy", "Bypass", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(Prelude + script)));
        startInfo.Environment[PatternVariable] = pattern;

        string output;
        try
        {
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException(pwshPath);
            // Both streams are drained before waiting, so a full pipe cannot stall the script.
            var standardOutput = process.StandardOutput.ReadToEndAsync();
            var standardError = process.StandardError.ReadToEndAsync();
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(ScriptTimeout);
            try
            {
                await process.WaitForExitAsync(timeoutSource.Token);
                output = await standardOutput;
                var error = (await standardError).Trim();
                if (process.ExitCode != 0)
                {
                    // Standard error reaches the output only with a nonzero exit.
                    output += Environment.NewLine + $"策略检查异常：退出代码 {process.ExitCode}。{error}";
                }
            }
            catch (OperationCanceledException)
            {
                // The whole tree is killed on a timeout or a caller cancel. The caller's cancel is
                // rethrown, and only a timeout becomes a line; partial output is dropped.
                process.Kill(entireProcessTree: true);
                cancellationToken.ThrowIfCancellationRequested();
                output = $"策略检查异常：超过 {ScriptTimeout.TotalSeconds:0} 秒未完成。";
            }
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            output = "无法启动 PowerShell：" + exception.Message;
        }

        // Redaction covers the error and timeout lines as well as the script output.
        return new WindowsPolicyCommandResult(WindowsDiagnosticRedactor.SanitizeReportText(output), stopwatch.ElapsedMilliseconds);
    }
}
