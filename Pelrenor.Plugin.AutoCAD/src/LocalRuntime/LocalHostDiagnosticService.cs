/*
 * Runs a self-check of the LocalHost connection from inside AutoCAD and records every step in a
 * LocalHostDiagnosticResult. RunAsync creates a client and performs the hello handshake. It then
 * probes operation status read-only, using identities taken from environment variables. Only when
 * an environment flag asks for it does it run a fixture translation, which switches settings to
 * the fixture provider, creates a throwaway workspace and translates one unit. Each step goes
 * through ReportStage, which appends to the stage list, logs it and forwards it to an optional
 * progress callback. Whatever happens, the finally block stamps timing and writes the result as
 * JSON through a temporary file.
 */
using System.Globalization;
using System.Text.Json;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using WorkspaceTranslationGroup = Pelrenor.Client.Local.WorkspaceClientExtensions;
using LocalDataTranslationGroup = Pelrenor.Client.Local.LocalDataClientExtensions;

namespace Pelrenor.Plugin.AutoCAD.LocalRuntime;

internal static class LocalHostDiagnosticService
{
    /// <summary>
    /// The status probe treats this remote error code as a success, because the route answered even
    /// though no matching operation exists.
    /// </summary>
    private const string OperationNotFoundCode = "operation.not_found";

    /// <summary>
    /// Exceptions from the steps are caught and turned into ErrorCode, ErrorType and ErrorMessage,
    /// and Success then stays false. The progress callback is optional and may be null.
    /// </summary>
    public static async Task<LocalHostDiagnosticResult> RunAsync(
        CancellationToken cancellationToken,
        Action<string>? progress = null)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Host mode and the headless initialization flags are captured before any step runs, so
        // they appear in the file even if the first step fails. ResultPath is also resolved here
        // because the finally block writes to it.
        var result = new LocalHostDiagnosticResult
        {
            StartedAt = DateTimeOffset.UtcNow,
            ResultPath = ResolveResultPath(),
            LogPath = PluginLogging.LogFilePath,
            HostMode = PluginHostEnvironment.IsHeadless
                ? "autocad_core_console"
                : "autocad",
            UiInitializationSkipped = PluginHostEnvironment.HeadlessUiInitializationSkipped,
            LegacyQuickConfigInitializationAttempted = PluginHostEnvironment.LegacyQuickConfigInitializationAttempted
        };

        try
        {
            ReportStage(result, progress, "正在创建 LocalHost Client。");
            var client = LocalClientFactory.CreateForCurrentUser(typeof(LocalHostDiagnosticService).Assembly, null);

            ReportStage(result, progress, "正在连接 LocalHost 并完成 hello 握手。");
            // HandshakeSucceeded is set only after ConnectAsync returns, so a failure here leaves
            // it false and leaves HostBuild and HostInstanceId empty.
            var hello = await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            result.HostBuild = hello.HostBuild;
            result.HostInstanceId = hello.HostInstanceId;
            result.HandshakeSucceeded = true;
            Log.Information(
                "TW_DIAG_LOCALHOST handshake succeeded: HostBuild={HostBuild}, HostInstanceId={HostInstanceId}, HostMode={HostMode}",
                result.HostBuild,
                result.HostInstanceId,
                result.HostMode);

            // When the variable is unset or blank, a fresh random id with the diagnostic-missing-
            // prefix is used, so each run asks about a different id.
            var operationId = ReadIdentity(
                "PELRENOR_DEV_DIAG_OPERATION_ID",
                "diagnostic-missing-" + Guid.NewGuid().ToString("N"));
            var workspaceId = ReadIdentity("PELRENOR_DEV_DIAG_WORKSPACE_ID", "diagnostic");
            // Falls back to 0 when the variable is missing or not a plain non-negative number.
            var expectedRevision = ReadExpectedRevision();
            try
            {
                ReportStage(result, progress, "正在读取 operation status（只读）。");
                var status = await client
                    .GetStatusAsync(operationId, workspaceId, expectedRevision, cancellationToken)
                    .ConfigureAwait(false);
                result.StatusProbe = status.Status;
                result.StatusProbeSucceeded = true;
            }
            catch (LocalRemoteException remote)
                when (string.Equals(remote.Code, OperationNotFoundCode, StringComparison.Ordinal))
            {
                // A not-found reply counts as a successful probe because it shows the status route
                // is reachable; StatusProbe then records the code instead of a status. Any other
                // exception passes to the outer handlers.
                result.StatusProbe = OperationNotFoundCode;
                result.StatusProbeSucceeded = true;
                ReportStage(result, progress, "status 路由可达，未创建诊断 operation。");
            }

            // Only the exact string "1" enables the fixture; "true", " 1" or any other value
            // leaves it off.
            result.TranslationFixtureRequested = string.Equals(
                Environment.GetEnvironmentVariable("PELRENOR_DEV_DIAG_TRANSLATE_FIXTURE"),
                "1",
                StringComparison.Ordinal);
            if (result.TranslationFixtureRequested)
            {
                ReportStage(result, progress, "正在执行已配置的 fixture 翻译。");
                await RunTranslationFixtureAsync(client, result, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                ReportStage(result, progress, "未启用 fixture 翻译，跳过 Worker 调用。");
            }

            // Example: handshake and probe succeed and no fixture was requested, so the result is
            // true. If a fixture was requested but its check failed, the result is false. This
            // line is skipped when a step throws, so Success keeps its default false.
            result.Success = result.HandshakeSucceeded
                             && result.StatusProbeSucceeded
                             && (!result.TranslationFixtureRequested || result.TranslationFixtureSucceeded);
        }
        catch (LocalClientException localClientError)
        {
            result.ErrorCode = localClientError.Code;
            result.ErrorType = localClientError.GetType().Name;
            result.ErrorMessage = FormatErrorMessage(localClientError.Message);
            // RequestAccepted is copied only on this path; the other failure paths leave it false.
            result.RequestAccepted = localClientError.RequestAccepted;
            Log.Warning(
                localClientError,
                "TW_DIAG_LOCALHOST failed in Local Client: ErrorCode={ErrorCode}, ErrorType={ErrorType}",
                result.ErrorCode,
                result.ErrorType);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets a fixed code and message and is not logged here; the result is
            // still written in finally.
            result.ErrorCode = "diagnostic.canceled";
            result.ErrorType = nameof(OperationCanceledException);
            result.ErrorMessage = "诊断已取消。";
        }
        catch (Exception unexpected)
        {
            result.ErrorCode = "diagnostic.failed";
            result.ErrorType = unexpected.GetType().Name;
            result.ErrorMessage = FormatErrorMessage(unexpected.Message);
            Log.Error(
                unexpected,
                "TW_DIAG_LOCALHOST failed unexpectedly: ErrorType={ErrorType}",
                result.ErrorType);
        }
        finally
        {
            // Runs after success and after every caught failure, so timing is recorded and a
            // result file is written either way. If WriteResultAtomically throws, that exception
            // leaves RunAsync.
            stopwatch.Stop();
            result.DurationMilliseconds = stopwatch.ElapsedMilliseconds;
            result.FinishedAt = DateTimeOffset.UtcNow;
            // This stage is added before serialization, so it is the last entry in the written
            // Stages list.
            ReportStage(result, progress, "正在写入结构化诊断结果。");
            WriteResultAtomically(result);
            Log.Information(
                "TW_DIAG_LOCALHOST completed: Success={Success}, ErrorCode={ErrorCode}, DurationMilliseconds={DurationMilliseconds}, ResultPath={ResultPath}",
                result.Success,
                result.ErrorCode,
                result.DurationMilliseconds,
                result.ResultPath);
        }

        return result;
    }

    /// <summary>
    /// Records the stage in result.Stages and the log before calling progress. An exception from
    /// the callback is logged at debug level and swallowed, so a failing editor report does not
    /// abort the diagnostic.
    /// </summary>
    private static void ReportStage(
        LocalHostDiagnosticResult result,
        Action<string>? progress,
        string stage)
    {
        result.Stages.Add(stage);
        Log.Information("TW_DIAG_LOCALHOST stage: {Stage}", stage);
        if (progress is null)
        {
            return;
        }

        try
        {
            progress(stage);
        }
        catch (Exception progressError)
        {
            Log.Debug(progressError, "Could not report LocalHost diagnostic stage to AutoCAD editor");
        }
    }

    /// <summary>
    /// Flattens line breaks and caps length for the one-line error field. Example: "a\r\nb" becomes
    /// "a  b", because \r and \n are each replaced by a space. A 600-character message keeps its
    /// first 512 characters plus an ellipsis. Null becomes empty.
    /// </summary>
    private static string FormatErrorMessage(string? message)
    {
        var singleLine = (message ?? string.Empty)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();
        return singleLine.Length <= 512
            ? singleLine
            : singleLine[..512] + "…";
    }

    /// <summary>
    /// Leaves the LocalHost settings changed to provider fixture and model core-console, passing
    /// back the revision it just read. It then creates a new workspace with one text source and one
    /// unit, translates that unit and checks the single candidate.
    /// </summary>
    private static async Task RunTranslationFixtureAsync(
        LocalClient client,
        LocalHostDiagnosticResult result,
        CancellationToken cancellationToken)
    {
        var settingsEnvelope = await LocalDataTranslationGroup.GetSettingsAsync(
            client,
            cancellationToken).ConfigureAwait(false);
        settingsEnvelope.Settings.ProviderId = "fixture";
        settingsEnvelope.Settings.ModelId = "core-console";
        await LocalDataTranslationGroup.UpdateSettingsAsync(
            client,
            settingsEnvelope.Settings,
            settingsEnvelope.Revision,
            cancellationToken).ConfigureAwait(false);

        // One random id ties together the workspace, drawing instance and scope, and the first
        // string argument of both the create and translate calls, so repeated runs use distinct
        // ids.
        var identity = Guid.NewGuid().ToString("N");
        var workspaceId = "diagnostic-workspace-" + identity;
        const string plainText = "楼层 ⟨F1⟩";
        // The same lowercase hex SHA-256 of the text is stored on the source and on the unit, and
        // is later compared with the candidate's fingerprint.
        var sourceFingerprint = ComputeSha256(plainText);
        var sourceSnapshot = new CreateWorkspaceRequestDto
        {
            CadDocument = new CadLayoutDocumentDto
            {
                DrawingIdentity = "diagnostic-no-dwg",
                DrawingInstanceId = "diagnostic-instance-" + identity,
                ExtractedAt = DateTimeOffset.UtcNow,
                Sources =
                [
                    new CadSourceSnapshotDto
                    {
                        SourceId = "source-1",
                        ObjectHandle = "1",
                        ObjectType = "DBText",
                        Space = "model",
                        LayoutName = "Model",
                        LayerName = "0",
                        LayerVisible = true,
                        RawText = plainText,
                        NormalizedText = plainText,
                        SourceFingerprint = sourceFingerprint,
                        Anchor = new CadVector3Dto(),
                        Normal = new CadVector3Dto { Z = 1 },
                        Bounds = new CadBounds3Dto(),
                        Style = new CadTextStyleSnapshotDto { StyleName = "Standard", Height = 1, WidthFactor = 1 },
                        ProtectedRuns = [new CadProtectedRunDto { Token = "⟨F1⟩", Kind = "mtext_format", OriginalText = "{" }],
                        ExtractedAt = DateTimeOffset.UtcNow
                    }
                ]
            },
            Units =
            [
                new WorkspaceUnitSeedDto
                {
                    // SourceId links this unit to the snapshot source above, and UnitId is the id
                    // named in ExplicitUnitIds of the translate request.
                    UnitId = "unit-1",
                    SourceId = "source-1",
                    SourceText = plainText,
                    SourceFingerprint = sourceFingerprint,
                    ProtectedRuns = [new ProtectedRunDto { Token = "⟨F1⟩", Kind = "mtext_format" }],
                    Context = new TranslationUnitContextDto { PreviousText = "轴网", NextText = "标高" }
                }
            ]
        };

        var created = await WorkspaceTranslationGroup.CreateWorkspaceAsync(
            client,
            "diagnostic-create-" + identity,
            workspaceId,
            sourceSnapshot,
            cancellationToken).ConfigureAwait(false);
        // Passes created.Revision as the expected revision of the workspace that was just created.
        var candidateEnvelope = await WorkspaceTranslationGroup.TranslateScopeAsync(
            client,
            "diagnostic-translate-" + identity,
            workspaceId,
            created.Revision,
            new TranslateScopeRequestDto
            {
                ScopeId = "diagnostic-scope-" + identity,
                CreatedFrom = "manual",
                ExplicitUnitIds = ["unit-1"],
                SourceLanguage = "zh-CN",
                TargetLanguage = "en",
                Domain = "cad",
                Intent = "translate",
                KnowledgeSnapshotId = "snapshot_empty"
            },
            null,
            cancellationToken).ConfigureAwait(false);
        // Zero or several candidates leave candidate null, which makes the fixture check fail, but
        // the count is still recorded.
        var candidate = candidateEnvelope.Candidates.Count == 1
            ? candidateEnvelope.Candidates[0]
            : null;
        result.TranslationOutcome = candidateEnvelope.Outcome;
        result.TranslationCandidateCount = candidateEnvelope.Candidates.Count;
        // Every condition must hold: outcome exactly "passed", exactly one candidate, a
        // fingerprint equal to the source's, and target text containing both the fixture marker
        // for core-console and en and the ⟨F1⟩ token.
        result.TranslationFixtureSucceeded = string.Equals(candidateEnvelope.Outcome, "passed", StringComparison.Ordinal)
                                            && candidate is not null
                                            && string.Equals(candidate.SourceFingerprint, sourceFingerprint, StringComparison.Ordinal)
                                            && candidate.TargetText.Contains("[fixture:core-console:en]", StringComparison.Ordinal)
                                            && candidate.TargetText.Contains("⟨F1⟩", StringComparison.Ordinal);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the value and returns 64 lowercase hex characters.
    /// </summary>
    private static string ComputeSha256(string value)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        return Convert.ToHexString(sha256.ComputeHash(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// A blank or unset variable falls back to a fixed file name in the temp directory. Otherwise
    /// the trimmed value is made absolute against the current directory.
    /// </summary>
    private static string ResolveResultPath()
    {
        var value = Environment.GetEnvironmentVariable("PELRENOR_DEV_DIAG_RESULT");
        return string.IsNullOrWhiteSpace(value)
            ? Path.Combine(Path.GetTempPath(), "pelrenor-localhost-diagnostic.json")
            : Path.GetFullPath(value.Trim());
    }

    /// <summary>
    /// Returns the trimmed value of the variable. Null, empty or whitespace-only values yield the
    /// fallback.
    /// </summary>
    private static string ReadIdentity(string environmentName, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(environmentName);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static long ReadExpectedRevision()
    {
        // NumberStyles.None accepts only plain digits, so "-3", " 5", "+5" or a value beyond the
        // range of long all give 0, while "12" gives 12.
        return long.TryParse(
            Environment.GetEnvironmentVariable("PELRENOR_DEV_DIAG_EXPECTED_REVISION"),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var value) && value >= 0
            ? value
            : 0;
    }

    /// <summary>
    /// Serializes with LocalJson.Options into a uniquely named sibling file without a BOM. It then
    /// deletes any existing destination and moves the temporary file into place, so the destination
    /// never holds a half-written file.
    /// </summary>
    private static void WriteResultAtomically(LocalHostDiagnosticResult result)
    {
        var destination = Path.GetFullPath(result.ResultPath);
        // Creates the parent directory if it is missing; a destination with no parent directory
        // throws instead.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("诊断结果路径缺少父目录。"));
        var temporary = destination + ".tmp." + Guid.NewGuid().ToString("N");
        var payload = JsonSerializer.Serialize(result, LocalJson.Options);
        File.WriteAllText(temporary, payload, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        if (File.Exists(destination))
        {
            File.Delete(destination);
        }

        File.Move(temporary, destination);
    }

    /// <summary>
    /// Uses a fixed SourceContext, so every log entry from this class carries the same context
    /// name.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(
        "SourceContext",
        "Pelrenor.Plugin.AutoCAD.LocalRuntime.LocalHostDiagnosticService",
        false);
}
