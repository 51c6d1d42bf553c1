using Pelrenor.Application;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost;

internal sealed partial class RecognitionTextCorrectionCommandService
{
    /// <summary>
    /// The AI text-correction run. Not written yet (worker runs are still to come): it answers
    /// recognition.unavailable without recording a run.
    /// </summary>
    private Task<StoredRecognitionRun> RunAsync(LocalRequestEnvelope request, CancellationToken token) =>
        throw Unavailable("文本校对运行尚未接入本 Host；人工校对与普通翻译仍可使用。");
}
