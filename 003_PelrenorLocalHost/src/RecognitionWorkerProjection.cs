using Pelrenor.Contracts.Local;
using Pelrenor.Domain;

namespace Pelrenor.LocalHost;

/// <summary>
/// The recognition worker's geometry input and the projection of its result into a review. Not
/// written yet (worker runs are still to come): both refuse with IOException, which the run
/// service answers as recognition.unavailable before any run is recorded.
/// </summary>
internal static class RecognitionWorkerProjection
{
    public static byte[] Geometry(CadRecognitionCaptureDto capture) =>
        throw new IOException("Recognition worker runs are not available in this host.");

    public static CadRecognitionReview Review(byte[] resultJson, string regionId, string captureSha256, string mappingId) =>
        throw new IOException("Recognition worker runs are not available in this host.");
}
