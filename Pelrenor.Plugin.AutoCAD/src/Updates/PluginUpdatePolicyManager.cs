/*
 * Gates plugin features on a remote stable-update policy. Initialize builds the policy service
 * from the assembly version, keeps its cached evaluation and starts a network refresh.
 * EnsureAvailable is the per-feature check: it returns false when the evaluation is Blocked and
 * shows the update-required panel and a notice. Outside headless hosts, an AutoCAD Idle handler
 * later collects the finished refresh and rechecks a grace period about once a minute, so a lapse
 * switches the UI to blocked. Flags keep the blocked panel and the grace notice from repeating,
 * and Terminate cancels the refresh and drops the Idle handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Pelrenor.Core.Updates;
using Pelrenor.Plugin.AutoCAD.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Pelrenor.Plugin.AutoCAD.Updates;

/// <summary>
/// Validates the remote stable-update policy at the plugin process boundary.
/// </summary>
public sealed class PluginUpdatePolicyManager
{
    private static readonly ILogger Log = Serilog.Log.ForContext<PluginUpdatePolicyManager>();

    /// <summary>Gets the shared instance for the current AutoCAD process.</summary>
    public static PluginUpdatePolicyManager Instance { get; } = new();

    /// <summary>
    /// Null until Initialize runs; while it is null, EnsureAvailable lets all work through.
    /// </summary>
    private StableUpdatePolicyService? _service;
    /// <summary>
    /// The Idle handler polls this refresh and clears it once the outcome is applied, so null means
    /// there is nothing left to collect.
    /// </summary>
    private Task<UpdatePolicyRefreshResult>? _refreshTask;
    private readonly CancellationTokenSource _shutdown = new();
    private bool _idleSubscribed;
    private bool _graceNoticeShown;
    /// <summary>
    /// True when the start-up evaluation was Blocked, so a later non-blocked refresh must switch
    /// the panel back to normal.
    /// </summary>
    private bool _initiallyBlocked;
    private bool _blockedUiApplied;
    /// <summary>
    /// Grace deadline watched from Idle; null when there is no grace period or the state is already
    /// blocked.
    /// </summary>
    private DateTimeOffset? _graceUntilUtc;
    private DateTimeOffset? _nextGraceCheckUtc;

    private PluginUpdatePolicyManager()
    {
    }

    /// <summary>Loads the local grace state and starts the network refresh without blocking startup.</summary>
    public UpdatePolicyEvaluation Initialize()
    {
        // Repeat calls reuse the first service and start no second refresh.
        if (_service is not null)
        {
            return _service.CurrentEvaluation;
        }

        var currentVersion = PelrenorProductVersion.Resolve(typeof(PelrenorPluginApplication).Assembly);
        _service = new StableUpdatePolicyService(currentVersion, "Pelrenor-AutoCAD");
        var evaluation = _service.CurrentEvaluation;
        _initiallyBlocked = evaluation.Availability == UpdateAvailability.Blocked;
        // A start-up block counts as already applied, so ApplyBlockedUi skips ShowUpdateRequired
        // while that block stands.
        _blockedUiApplied = _initiallyBlocked;
        _graceUntilUtc = evaluation.Availability == UpdateAvailability.GracePeriod ? evaluation.GraceUntilUtc : null;
        ScheduleNextGraceCheck();

        // The value returned below is the local evaluation; the refresh outcome arrives only
        // through OnApplicationIdle.
        _refreshTask = _service.RefreshAsync(_shutdown.Token);
        SubscribeToIdle();
        Log.Information(
            "Plugin update policy initialized: CurrentVersion={CurrentVersion}, Availability={Availability}, PolicyRevision={PolicyRevision}",
            currentVersion,
            evaluation.Availability,
            evaluation.Policy?.PolicyRevision);
        return evaluation;
    }

    /// <summary>Gets the current policy evaluation.</summary>
    public UpdatePolicyEvaluation? CurrentEvaluation => _service?.CurrentEvaluation;

    /// <summary>
    /// Returns whether work may run. Blocked state opens the Pelrenor
    /// panel, explains why the feature is unavailable, and offers the public
    /// download page when the user chooses.
    /// </summary>
    public bool EnsureAvailable(bool reportHeadlessNotice = true)
    {
        var evaluation = _service?.CurrentEvaluation;
        if (evaluation is null)
        {
            // Before Initialize there is no evaluation, so nothing is gated.
            return true;
        }

        if (evaluation.Availability == UpdateAvailability.Blocked)
        {
            ApplyBlockedUi(evaluation);
            if (!PluginHostEnvironment.IsHeadless)
            {
                PaletteSetManager.Instance.Show();
            }

            ShowNotice(evaluation, reportHeadlessNotice);
            return false;
        }

        // The grace notice is shown once per process. In a headless host the flag is set only when
        // the caller asks for the message, so a quiet check leaves the notice for a later one.
        if (evaluation.Availability == UpdateAvailability.GracePeriod &&
            !_graceNoticeShown &&
            (!PluginHostEnvironment.IsHeadless || reportHeadlessNotice))
        {
            _graceNoticeShown = true;
            ShowNotice(evaluation, reportHeadlessNotice);
        }

        return true;
    }

    /// <summary>Opens the validated public download page, never an arbitrary URL.</summary>
    public void OpenDownload(UpdatePolicyEvaluation evaluation)
    {
        var rawUri = evaluation.Policy?.DownloadUri;
        // Only a download URI accepted by TryCreateTrustedDownloadUri is opened; a missing or
        // rejected one returns without any message.
        if (rawUri is null ||
            !StableUpdatePolicy.TryCreateTrustedDownloadUri(rawUri.AbsoluteUri, out var trustedUri))
        {
            return;
        }

        try
        {
            // UseShellExecute hands the URL to the default browser instead of trying to run it as
            // a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(trustedUri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open the stable release download page");
            WriteMessage("\n无法打开同文下载页面，请稍后重试。");
        }
    }

    /// <summary>Stops the asynchronous update refresh before plugin shutdown.</summary>
    public void Terminate()
    {
        // Cancels the token given to RefreshAsync and removes the Idle handler, so no result is
        // collected after shutdown.
        _shutdown.Cancel();
        UnsubscribeFromIdle();
    }

    private void SubscribeToIdle()
    {
        // Headless hosts get no Idle handler, so this class applies no refresh results or grace
        // expiry there.
        if (_idleSubscribed || PluginHostEnvironment.IsHeadless)
        {
            return;
        }

        _idleSubscribed = true;
        Application.Idle += OnApplicationIdle;
    }

    private void UnsubscribeFromIdle()
    {
        if (!_idleSubscribed)
        {
            return;
        }

        Application.Idle -= OnApplicationIdle;
        _idleSubscribed = false;
    }

    private void OnApplicationIdle(object? sender, EventArgs e)
    {
        // A local copy keeps the null check and the IsCompleted test on the same task.
        var refreshTask = _refreshTask;
        if (refreshTask is not null)
        {
            if (!refreshTask.IsCompleted)
            {
                // While the refresh is still running, the whole handler returns, so the grace
                // check below waits as well.
                return;
            }

            // Cleared before the result is read, so a failed refresh is handled once rather than
            // on every idle tick.
            _refreshTask = null;
            try
            {
                // The task is complete, so GetResult returns at once or rethrows its exception,
                // including cancellation, without an AggregateException wrapper.
                var result = refreshTask.GetAwaiter().GetResult();
                Log.Information(
                    "Plugin update policy refresh completed: Status={Status}, Availability={Availability}, PolicyRevision={PolicyRevision}",
                    result.Status,
                    result.Evaluation.Availability,
                    result.Evaluation.Policy?.PolicyRevision);
                ApplyRefreshedEvaluation(result.Evaluation);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Plugin update policy refresh could not complete");
                // After a failure, the service's current evaluation is applied instead, so a
                // start-up block is still enforced or lifted.
                ApplyRefreshedEvaluation(_service!.CurrentEvaluation);
            }
        }

        // Example: at 10:29:30 with grace ending at 10:30:00, the next check is 10:30:00. After
        // the deadline, each rescheduled check equals the deadline, so every idle tick rechecks
        // until the evaluation turns Blocked.
        if (_graceUntilUtc is not null &&
            _nextGraceCheckUtc is not null &&
            DateTimeOffset.UtcNow >= _nextGraceCheckUtc.Value)
        {
            var currentEvaluation = _service!.CurrentEvaluation;
            if (currentEvaluation.Availability == UpdateAvailability.Blocked)
            {
                _graceUntilUtc = null;
                _nextGraceCheckUtc = null;
                ApplyBlockedUi(currentEvaluation);
                ShowNotice(currentEvaluation);
            }
            else
            {
                ScheduleNextGraceCheck();
            }
        }

        // The handler removes itself once there is neither a refresh to collect nor a grace
        // deadline to watch.
        if (_refreshTask is null && _graceUntilUtc is null)
        {
            UnsubscribeFromIdle();
        }
    }

    private void ApplyRefreshedEvaluation(UpdatePolicyEvaluation evaluation)
    {
        // Blocked ends grace tracking and shows the blocked panel and notice.
        if (evaluation.Availability == UpdateAvailability.Blocked)
        {
            _graceUntilUtc = null;
            _nextGraceCheckUtc = null;
            ApplyBlockedUi(evaluation);
            ShowNotice(evaluation);
            return;
        }

        // The refresh lifted a start-up block. Both flags are cleared and the normal panel is
        // restored, so a later block can show the update-required panel again.
        if (_initiallyBlocked)
        {
            _initiallyBlocked = false;
            _blockedUiApplied = false;
            PaletteSetManager.Instance.ShowNormalPanel();
        }

        // A grace state without a deadline is treated as no grace period.
        if (evaluation.Availability == UpdateAvailability.GracePeriod && evaluation.GraceUntilUtc is not null)
        {
            _graceUntilUtc = evaluation.GraceUntilUtc;
            ScheduleNextGraceCheck();
            // This flag is shared with EnsureAvailable, so the grace notice appears once whichever
            // path reaches it.
            if (!_graceNoticeShown)
            {
                _graceNoticeShown = true;
                ShowNotice(evaluation);
            }
        }
        else
        {
            _graceUntilUtc = null;
            _nextGraceCheckUtc = null;
        }
    }

    private void ScheduleNextGraceCheck()
    {
        if (_graceUntilUtc is null)
        {
            _nextGraceCheckUtc = null;
            return;
        }

        // Example: at 10:00, a grace end of 10:00:40 gives a check at 10:00:40, while a grace end
        // of 12:00 gives 10:01.
        var nextCheck = DateTimeOffset.UtcNow.AddMinutes(1);
        _nextGraceCheckUtc = nextCheck < _graceUntilUtc.Value ? nextCheck : _graceUntilUtc.Value;
    }

    private void ApplyBlockedUi(UpdatePolicyEvaluation evaluation)
    {
        // Headless hosts have no panel; the flag runs ShowUpdateRequired at most once until a
        // lifted start-up block clears it.
        if (_blockedUiApplied || PluginHostEnvironment.IsHeadless)
        {
            return;
        }

        _blockedUiApplied = true;
        PaletteSetManager.Instance.ShowUpdateRequired(evaluation);
    }

    private void ShowNotice(UpdatePolicyEvaluation evaluation, bool reportHeadlessNotice = true)
    {
        // Without a policy there is no text, so neither a message nor a dialog appears.
        var downloadPrompt = Notice(evaluation);
        if (downloadPrompt is null)
        {
            return;
        }

        if (PluginHostEnvironment.IsHeadless)
        {
            if (reportHeadlessNotice)
            {
                // Newlines become spaces so the notice fits on one command-line line.
                WriteMessage($"\n{downloadPrompt.Replace("\n", " ")}");
            }

            return;
        }

        // The download page opens only after the user answers Yes.
        if (AskToOpenDownload(evaluation, downloadPrompt))
        {
            OpenDownload(evaluation);
        }
    }

    /// <summary>The blocked or grace-period notice with the policy's headline and highlights; null without a policy.</summary>
    internal static string? Notice(UpdatePolicyEvaluation evaluation)
    {
        var policy = evaluation.Policy;
        if (policy is null) return null;
        // The blocked and grace texts differ; the version shows three parts, for example 2.4.1.
        var downloadPrompt = evaluation.Availability == UpdateAvailability.Blocked
            ? $"当前同文版本的使用期限已结束，所有同文功能已停用。\n\n请安装 v{policy.LatestVersion.ToString(3)} 或更高版本。"
            : $"发现同文 v{policy.LatestVersion.ToString(3)}。当前版本将在 {evaluation.RemainingDays} 天后停止使用。";

        // The policy's headline and formatted highlights are appended below the prompt.
        return downloadPrompt + $"\n\n{policy.Headline}\n{policy.FormatHighlights()}";
    }

    /// <summary>
    /// NoInlining keeps the WPF message box out of ShowNotice's JIT, so headless hosts never load
    /// the UI assemblies.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool AskToOpenDownload(UpdatePolicyEvaluation evaluation, string downloadPrompt)
    {
        var result = System.Windows.MessageBox.Show(
            $"{downloadPrompt}\n\n是否前往公开下载页面？",
            evaluation.Availability == UpdateAvailability.Blocked ? "同文需要更新" : "发现同文新版本",
            System.Windows.MessageBoxButton.YesNo,
            evaluation.Availability == UpdateAvailability.Blocked
                ? System.Windows.MessageBoxImage.Warning
                : System.Windows.MessageBoxImage.Information);
        return result == System.Windows.MessageBoxResult.Yes;
    }

    private static void WriteMessage(string message)
    {
        // Without an active drawing the message is dropped.
        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(message);
    }
}
