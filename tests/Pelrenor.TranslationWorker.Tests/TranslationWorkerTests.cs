using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Pelrenor.Contracts.TranslationWorker;
using Pelrenor.Stubs.ProviderServer;
using Xunit;

namespace Pelrenor.TranslationWorker.Tests;

/// <summary>
/// Drives the built worker process over stdin/stdout as the host does; HTTP providers talk to the
/// provider stand-in started on a free 127.0.0.1 port.
/// </summary>
public sealed class TranslationWorkerTests
{
    [Fact]
    public async Task FixtureProviderTranslatesKeepingProtectedRunsAndReusesRepeats()
    {
        // The fixture provider is accepted only when the worker is started with the development
        // flag.
        await using var worker = WorkerProcess.Start(allowFixture: true);
        var initialized = await worker.InitializeAsync("fixture", [], model: "core-console");
        Assert.Equal(WorkerMessageKinds.Initialized, initialized.Kind);

        // Two units with identical text and the same protected token.
        await worker.SendAsync(Translate("r1", Unit("u1", "楼层 ⟨F1⟩", "⟨F1⟩"), Unit("u2", "楼层 ⟨F1⟩", "⟨F1⟩")));
        var events = await worker.ReadUntilTerminalAsync();
        // A successful translation yields exactly started, progress and result, in that order.
        Assert.Equal(
            [WorkerMessageKinds.Started, WorkerMessageKinds.Progress, WorkerMessageKinds.Result],
            events.Select(e => WorkerJson.ReadIdentity(e).Kind));
        var result = WorkerJson.Deserialize<WorkerResultEvent>(events[^1]);
        Assert.Equal(("r1", WorkerOutcomes.Passed), (result.RequestId, result.Outcome));
        // Fixture output is the source text, token included, behind a prefix made of the provider,
        // the model id and the target language.
        Assert.All(result.Candidates, c => Assert.Equal("[fixture:core-console:en] 楼层 ⟨F1⟩", c.TargetText));
        // The second unit repeats the first one's text, so it reuses that translation and carries
        // a single request_reused finding.
        Assert.Equal("translation.request_reused", Assert.Single(result.Candidates[1].QaFindings).Code);
        Assert.Equal((2, 2), (result.Metrics.InputUnitCount, result.Metrics.OutputUnitCount));
    }

    [Theory]
    [InlineData("deepseek", "deepseek-flash")]
    [InlineData("composia_codex", "gpt-5.6-sol")]
    [InlineData("baidu", null)]
    public async Task HttpProviderTranslatesThroughItsServiceApi(string providerId, string? model)
    {
        using var server = ProviderStandIn.OnFreePort("sk-test");
        await using var worker = WorkerProcess.Start(server.Origin.ToString());
        // InitializeAsync returns an InitializationFailedEvent even on success, with only Kind
        // set, so the test checks Kind.
        Assert.Equal(WorkerMessageKinds.Initialized, (await worker.InitializeAsync(providerId, Credentials(providerId, "sk-test"))).Kind);

        // The second unit spans two lines and has no protected runs.
        await worker.SendAsync(Translate("r1", Unit("u1", "楼层 ⟨F1⟩", "⟨F1⟩"), Unit("u2", "门窗表\n标高")));
        var result = WorkerJson.Deserialize<WorkerResultEvent>((await worker.ReadUntilTerminalAsync())[^1]);

        Assert.Equal(WorkerOutcomes.Passed, result.Outcome);
        // The expected texts put "[en] " before each line and reverse that line's characters,
        // leaving the protected token as it was.
        Assert.Equal(["[en] 层楼 ⟨F1⟩", "[en] 表窗门\n[en] 高标"], result.Candidates.Select(c => c.TargetText));
        Assert.All(result.Candidates, c => Assert.Equal(providerId, c.Source));
        // The expected ActualModel is the model passed for that provider, and null for the
        // provider given none.
        Assert.Equal(model, result.Metrics.ActualModel);
        Assert.True(result.Metrics.ProviderRequestCount >= 1);
    }

    [Fact]
    public async Task ProviderAndInitializationErrorsComeBackAsTheirCodes()
    {
        using var server = ProviderStandIn.OnFreePort("sk-test");
        await using var worker = WorkerProcess.Start(server.Origin.ToString());

        // A translate sent before any initialize ends in a failed event with
        // worker.not_initialized.
        await worker.SendAsync(Translate("early", Unit("u1", "楼层")));
        Assert.Equal("worker.not_initialized", WorkerJson.Deserialize<WorkerFailedEvent>((await worker.ReadUntilTerminalAsync())[^1]).ErrorCode);
        // This worker was started without the development flag, so the fixture provider is
        // refused.
        Assert.Equal("provider.fixture_not_allowed", (await worker.InitializeAsync("fixture", [])).ErrorCode);
        // One api_key credential is not enough for this provider, so initialization reports
        // credential_missing.
        Assert.Equal("provider.credential_missing", (await worker.InitializeAsync("baidu", new() { ["baidu.api_key"] = "sk-test" })).ErrorCode);
        Assert.Equal("provider.unsupported", (await worker.InitializeAsync("unconfigured", [])).ErrorCode);

        // The same worker is initialized again for each provider; the initialize outcome is not
        // checked here.
        foreach (var providerId in new[] { "deepseek", "baidu" })
        {
            await worker.InitializeAsync(providerId, Credentials(providerId, "wrong-key"));
            await worker.SendAsync(Translate("bad-" + providerId, Unit("u1", "楼层")));
            var result = WorkerJson.Deserialize<WorkerResultEvent>((await worker.ReadUntilTerminalAsync())[^1]);
            Assert.Equal(WorkerOutcomes.ProviderFailed, result.Outcome);
            // A rejected key maps to the authentication category, not retryable, with HTTP 401,
            // and yields no candidates.
            Assert.Equal(("authentication", false, 401), (result.ProviderFailure!.Category, result.ProviderFailure.Retryable, result.ProviderFailure.HttpStatus));
            Assert.Empty(result.Candidates);
        }
    }

    [Fact]
    public async Task ProtocolLimitsRejectTooManyUnitsAndOversizedLines()
    {
        await using var worker = WorkerProcess.Start(allowFixture: true);
        await worker.InitializeAsync("fixture", []);
        // One unit more than MaxRequestUnits allows.
        var units = Enumerable.Range(0, WorkerProtocol.MaxRequestUnits + 1).Select(i => Unit("u" + i, "楼层")).ToArray();
        await worker.SendAsync(Translate("many", units));
        // The oversized request is answered with a failed event and the worker keeps running,
        // since the same process gets the raw line next.
        Assert.Equal("worker.request_too_large", WorkerJson.Deserialize<WorkerFailedEvent>((await worker.ReadUntilTerminalAsync())[^1]).ErrorCode);

        // MaxLineBytes + 1 spaces and then a newline, so the line content is one byte over the
        // limit.
        var oversized = new byte[WorkerProtocol.MaxLineBytes + 2];
        oversized.AsSpan().Fill((byte)' ');
        oversized[^1] = (byte)'\n';
        await worker.SendRawAsync(oversized);
        // An oversized line makes the worker exit with code 3 and write a message about the
        // maximum size to stderr.
        Assert.Equal(3, await worker.WaitForExitAsync());
        Assert.Contains("maximum size", worker.StandardError);
    }

    [Fact]
    public async Task GlossaryRulesPickByScopeAndPriorityAndCheckTheTranslation()
    {
        var directory = Directory.CreateTempSubdirectory("worker-glossary-");
        try
        {
            var path = Path.Combine(directory.FullName, "content.csv");
            // The source 门 has three rules: priority 0, priority 5, and a fr-only rule at priority
            // 9. With target en the fr rule is out of scope and priority 5 wins, giving gate. BIM
            // is marked do_not_translate and has no target.
            await File.WriteAllTextAsync(path,
                "source_text,target_text,target_language,priority,do_not_translate\n" +
                "门,door,,0,\n门,gate,,5,\n门,porte,fr,9,\n防火门,fire door,,,\n\"BIM\",,,,true\n");
            var bytes = await File.ReadAllBytesAsync(path);
            // The digest and size come from the bytes as written, so the worker's integrity check
            // can match them.
            var asset = new WorkerKnowledgeAssetDto
            {
                AssetId = "asset_000000000000000000000001",
                Kind = "glossary",
                ContentSha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                ContentSizeBytes = bytes.Length,
                ManagedContentPath = path,
            };
            await using var worker = WorkerProcess.Start(allowFixture: true);
            await worker.InitializeAsync("fixture", [], model: "m");

            var request = Translate("g1", Unit("u1", "门"), Unit("u2", "防火门 ⟨F1⟩", "⟨F1⟩"), Unit("u3", "BIM 模型"));
            request.KnowledgeSnapshot = new WorkerKnowledgeSnapshotDto { SnapshotId = "snapshot_000000000000000000000001", Assets = [asset] };
            await worker.SendAsync(request);
            var result = WorkerJson.Deserialize<WorkerResultEvent>((await worker.ReadUntilTerminalAsync())[^1]);

            // The request as a whole needs review because of the finding on the second unit.
            Assert.Equal(WorkerOutcomes.NeedsReview, result.Outcome);
            // The whole text of u1 matches a glossary source, so the glossary target replaces the
            // provider output and the source is glossary_exact.
            Assert.Equal(("gate", "glossary_exact"), (result.Candidates[0].TargetText, result.Candidates[0].Source));
            // u2 contains a glossary source term, but its translation lacks that term's target,
            // which gives a single target_missing finding.
            Assert.Equal(["terminology.target_missing"], result.Candidates[1].QaFindings.Select(f => f.Code));
            // The do-not-translate term in u3 raises no finding.
            Assert.Empty(result.Candidates[2].QaFindings);

            // The recorded digest is changed so it no longer agrees with the file, and the same
            // request resent with a new request id and snapshot id is expected to fail
            // knowledge.integrity_failed.
            asset.ContentSha256 = new string('0', 64);
            request.RequestId = "g2";
            request.KnowledgeSnapshot.SnapshotId = "snapshot_000000000000000000000002";
            await worker.SendAsync(request);
            Assert.Equal("knowledge.integrity_failed", WorkerJson.Deserialize<WorkerFailedEvent>((await worker.ReadUntilTerminalAsync())[^1]).ErrorCode);
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task CancelAndDeadlineStopARequestWaitingOnItsProvider()
    {
        // A server that accepts connections and never answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 gives a free loopback port.
        silent.Start();
        var held = new List<Socket>();
        // Accepted sockets are kept open in held and never answered, so a provider call hangs
        // until it is canceled or times out.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                held.Add(await silent.AcceptSocketAsync());
            }
        });
        try
        {
            await using var worker = WorkerProcess.Start($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
            await worker.InitializeAsync("deepseek", Credentials("deepseek", "sk-test"));

            await worker.SendAsync(Translate("c1", Unit("u1", "楼层")));
            // Waiting for Started makes sure the cancel reaches a request that is already waiting
            // on its provider.
            Assert.Equal(WorkerMessageKinds.Started, WorkerJson.ReadIdentity(await worker.ReadLineAsync()).Kind);
            // The cancel names the running request id, and the canceled event echoes back both
            // that id and the reason.
            await worker.SendAsync(new WorkerCancelRequest { Protocol = WorkerProtocol.Name, ProtocolVersion = WorkerProtocol.Version, Kind = WorkerMessageKinds.Cancel, RequestId = "c1", Reason = "user_cancel" });
            var canceled = WorkerJson.Deserialize<WorkerCanceledEvent>((await worker.ReadUntilTerminalAsync())[^1]);
            Assert.Equal(("c1", "user_cancel"), (canceled.RequestId, canceled.Reason));

            var timed = Translate("c2", Unit("u1", "楼层"));
            // A 500 ms deadline with a provider that never answers ends in worker.timed_out,
            // marked retryable.
            timed.DeadlineUtc = DateTimeOffset.UtcNow.AddMilliseconds(500);
            await worker.SendAsync(timed);
            var failed = WorkerJson.Deserialize<WorkerFailedEvent>((await worker.ReadUntilTerminalAsync())[^1]);
            Assert.Equal(("c2", "worker.timed_out", true), (failed.RequestId, failed.ErrorCode, failed.Retryable));
        }
        finally
        {
            silent.Stop();
            // Stopping the listener ends the accept loop; the held sockets are disposed
            // afterwards.
            held.ForEach(socket => socket.Dispose());
        }
    }

    /// <summary>
    /// Every credential name the contract lists for the provider gets the same key.
    /// </summary>
    private static Dictionary<string, string> Credentials(string providerId, string key) =>
        WorkerCredentialNames.ForProvider(providerId).ToDictionary(name => name, _ => key);

    /// <summary>
    /// The fingerprint is the lowercase hex SHA-256 of the UTF-8 source text. Each token becomes a
    /// protected run of kind mtext_format.
    /// </summary>
    private static WorkerTranslationUnitDto Unit(string id, string text, params string[] tokens) => new()
    {
        UnitId = id,
        SourceText = text,
        SourceFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant(),
        ProtectedRuns = tokens.Select(token => new WorkerProtectedRunDto { Token = token, Kind = "mtext_format" }).ToList(),
    };

    /// <summary>
    /// Every request is zh-CN to en in the cad domain, with an operation id built from the request
    /// id and an empty snapshot named snapshot_empty.
    /// </summary>
    private static WorkerTranslateRequest Translate(string requestId, params WorkerTranslationUnitDto[] units) => new()
    {
        Protocol = WorkerProtocol.Name,
        ProtocolVersion = WorkerProtocol.Version,
        Kind = WorkerMessageKinds.Translate,
        RequestId = requestId,
        OperationId = "operation-" + requestId,
        SourceLanguage = "zh-CN",
        TargetLanguage = "en",
        Domain = "cad",
        Units = units.ToList(),
        KnowledgeSnapshot = new WorkerKnowledgeSnapshotDto { SnapshotId = "snapshot_empty" },
    };

    private sealed class WorkerProcess : IAsyncDisposable
    {
        /// <summary>
        /// Kinds that end an exchange: Initialized and InitializationFailed end an initialize;
        /// Result, Failed and Canceled end a translate. Started and Progress are not in the list.
        /// </summary>
        private static readonly string[] Terminal =
        [
            WorkerMessageKinds.Result, WorkerMessageKinds.Failed, WorkerMessageKinds.Canceled,
            WorkerMessageKinds.Initialized, WorkerMessageKinds.InitializationFailed,
        ];

        private readonly Process _process;
        private readonly WorkerNdjsonReader _reader = new();
        private readonly StringBuilder _error = new();

        private WorkerProcess(Process process)
        {
            _process = process;
            // stderr is collected on a background callback under a lock on _error; StandardError
            // reads it under the same lock.
            _process.ErrorDataReceived += (_, e) => { lock (_error) { _error.AppendLine(e.Data); } };
            _process.BeginErrorReadLine();
        }

        internal string StandardError
        {
            get { lock (_error) { return _error.ToString(); } }
        }

        /// <summary>
        /// The provider origin always points at 127.0.0.1 (a closed port unless a test gives one).
        /// </summary>
        internal static WorkerProcess Start(string origin = "http://127.0.0.1:9", bool allowFixture = false)
        {
            // Uses DOTNET_HOST_PATH when it is set, otherwise dotnet from the path, to run the
            // worker dll that sits next to the tests.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Pelrenor.TranslationWorker.dll"));
            if (allowFixture)
            {
                start.ArgumentList.Add("--development-allow-fixture-provider");
            }

            start.Environment["PELRENOR_DEV_PROVIDER_ORIGIN"] = origin;
            return new WorkerProcess(Process.Start(start)!);
        }

        internal async Task<WorkerInitializationFailedEvent> InitializeAsync(string providerId, Dictionary<string, string> credentials, string model = "")
        {
            await SendAsync(new WorkerInitializationRequest
            {
                Protocol = WorkerProtocol.Name,
                ProtocolVersion = WorkerProtocol.Version,
                Kind = WorkerMessageKinds.Initialize,
                InitializationId = "init-" + providerId,
                HostBuild = "1.0.0",
                Settings = new WorkerRuntimeSettingsDto { ProviderId = providerId, ModelId = model, MaxBatchSize = 1 },
                Credentials = credentials,
            });
            // Exactly one line is read as the answer to initialize.
            var line = await ReadLineAsync();
            var identity = WorkerJson.ReadIdentity(line);
            return identity.Kind == WorkerMessageKinds.Initialized
                ? new WorkerInitializationFailedEvent { Kind = identity.Kind }
                : WorkerJson.Deserialize<WorkerInitializationFailedEvent>(line);
        }

        internal Task SendAsync<T>(T message) =>
            WorkerNdjsonWriter.WriteAsync(_process.StandardInput.BaseStream, message, false, CancellationToken.None);

        internal async Task SendRawAsync(byte[] bytes)
        {
            try
            {
                await _process.StandardInput.BaseStream.WriteAsync(bytes);
                await _process.StandardInput.BaseStream.FlushAsync();
            }
            catch (IOException)
            {
                // The worker stops reading once the line passes the limit.
            }
        }

        internal async Task<byte[]> ReadLineAsync()
        {
            // Each line is waited on for at most 30 seconds. A null read means the worker closed
            // its output, and the thrown exception includes the stderr collected so far.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            return await _reader.ReadLineAsync(_process.StandardOutput.BaseStream, timeout.Token)
                ?? throw new InvalidOperationException("Worker closed its output. " + StandardError);
        }

        internal async Task<List<byte[]>> ReadUntilTerminalAsync()
        {
            var lines = new List<byte[]>();
            // Reads at least one line and stops at the first one with a terminal kind, so the last
            // line returned is always the terminal event.
            do
            {
                lines.Add(await ReadLineAsync());
            }
            while (!Terminal.Contains(WorkerJson.ReadIdentity(lines[^1]).Kind));
            return lines;
        }

        internal async Task<int> WaitForExitAsync()
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Waits at most 30 seconds for the worker to exit before the exit code is read.
            await _process.WaitForExitAsync(timeout.Token);
            return _process.ExitCode;
        }

        public async ValueTask DisposeAsync()
        {
            // The process is killed only if it is still running; after the oversized-line test it
            // has already exited.
            if (!_process.HasExited)
            {
                _process.Kill();
                await _process.WaitForExitAsync();
            }

            _process.Dispose();
        }
    }
}
