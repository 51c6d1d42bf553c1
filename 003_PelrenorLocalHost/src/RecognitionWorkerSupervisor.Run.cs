using Pelrenor.Application;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost;

internal sealed partial class RecognitionWorkerSupervisor
{
    /// <summary>
    /// One run through the recognition worker bundle. Not written yet (worker runs are still to
    /// come): it refuses with IOException, answered as recognition.unavailable.
    /// </summary>
    public Task<RecognitionWorkerExecution> RunAsync(
        StoredRecognitionRun run,
        byte[] geometry,
        byte[] config,
        int timeoutSeconds,
        CancellationToken token,
        byte[]? textCorrectionSource,
        string? apiKey,
        RecognitionShxInputDto? shxInput,
        RecognitionShxSettingsDto? shxSettings,
        RecognitionShxConsoleIdentity? shxIdentity) =>
        throw new IOException("Recognition worker runs are not available in this host.");
}
