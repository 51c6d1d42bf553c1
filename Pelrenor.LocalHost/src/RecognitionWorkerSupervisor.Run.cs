using System.Diagnostics;
using System.Text.Json;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost;

internal sealed partial class RecognitionWorkerSupervisor
{
    /// <summary>
    /// One run through the verified bundle, one at a time. The inputs are staged in a fresh folder
    /// under the staging root (its name is the job id; an SHX job runs first in its native-shx
    /// folder), the worker gets one request frame naming them and answers one frame naming its
    /// output. A text-correction run passes its frozen source, the model key of a live run, and in
    /// the geometry slot the replay package (empty for a live run). The worker is killed at the
    /// deadline (timed_out) or on cancellation, which is rethrown; every outcome carries whatever
    /// evidence the staging folder holds.
    /// </summary>
    public async Task<RecognitionWorkerExecution> RunAsync(
        StoredRecognitionRun run,
        byte[] geometry,
        byte[] config,
        int timeoutSeconds,
        CancellationToken token,
        byte[]? textCorrectionSource,
        string? apiKey,
        RecognitionShxInputDto? shxInput,
        RecognitionShxSettingsDto? shxSettings,
        RecognitionShxConsoleIdentity? shxIdentity)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        var artifacts = new List<RecognitionRunArtifactBytes>();
        var jobId = Guid.NewGuid().ToString("N");
        var root = Path.Combine(_stagingRoot, jobId);
        try { await _cpu.WaitAsync(deadline.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return new("timed_out", "worker_timed_out", artifacts); }
        try
        {
            Directory.CreateDirectory(root);
            RecognitionWorkerFiles.NoReparse(_stagingRoot); RecognitionWorkerFiles.NoReparse(root);
            object Stage(string name, byte[] bytes, string schema) { File.WriteAllBytes(Path.Combine(root, name), bytes); return Reference(name, bytes, schema); }
            object payload;
            string type;
            if (textCorrectionSource is not null)
            {
                type = "correct_text";
                payload = new
                {
                    job_id = jobId,
                    source = Stage("source.json", textCorrectionSource, "pelrenor.recognition-text-input.v1"),
                    config = Stage("config.json", config, "pelrenor.recognition-text-config.v1"),
                    replay = geometry.Length == 0 ? null : Stage("replay.json", geometry, "pelrenor.recognition-text-replay.v1"),
                    api_key = apiKey
                };
            }
            else
            {
                type = "recognize";
                var staged = (Geometry: Stage("geometry.json", geometry, "pelrenor.recognition-geometry.v1"), Config: Stage("config.json", config, "pelrenor.recognition-config.v1"));
                object? candidates = null;
                if (shxInput is not null)
                {
                    // The SHX job runs first; the worker then takes its candidates with the geometry.
                    var shx = await _shx.RunAsync(Path.Combine(root, "native-shx"), jobId, shxInput, shxSettings!, geometry, shxIdentity!, deadline.Token).ConfigureAwait(false);
                    artifacts.AddRange(shx.Artifacts);
                    if (shx.Candidates is null) return Finish(root, "failed", SafeCode(shx.ErrorCode), artifacts);
                    candidates = Stage("shx-candidates.json", shx.Candidates, "pelrenor.recognition-shx-candidates.v1");
                }
                payload = new { job_id = jobId, geometry = staged.Geometry, config = staged.Config, shx_candidates = candidates, enable_ocr = run.EnableOcr != false };
            }

            var start = new ProcessStartInfo(Path.Combine(_bundleRoot, "Pelrenor.RecognitionWorker.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var child = Process.Start(start) ?? throw new IOException("Recognition worker did not start.");
            // A deadline or a cancel kills the worker, which also ends a read waiting on its output.
            using var stop = deadline.Token.Register(() => Stop(child));
            try
            {
                var errors = DrainAsync(child.StandardError.BaseStream, CancellationToken.None);
                var requestId = "request_" + Guid.NewGuid().ToString("N");
                await SendAsync(child, type, requestId, run.OperationId, payload, deadline.Token).ConfigureAwait(false);
                child.StandardInput.Close();
                var frame = await ReadFrameAsync(child.StandardOutput.BaseStream, deadline.Token).ConfigureAwait(false);
                var answer = frame.GetProperty("type").GetString() == "failed" ? "failed" : "result";
                ValidateFrame(frame, answer, requestId, run.OperationId);
                var result = frame.GetProperty("payload");
                await child.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
                await errors.ConfigureAwait(false);
                if (answer == "failed")
                    return Finish(root, "failed", SafeCode(result.TryGetProperty("error_code", out var code) ? code.GetString() : null), artifacts);
                if (textCorrectionSource is not null)
                {
                    ReadTextCorrectionArtifacts(root, run, result, artifacts);
                }
                else
                {
                    var resultBytes = ReadReference(root, result.GetProperty("result"), "result.json", "pelrenor.recognition-result.v1");
                    // The result must name the very geometry and configuration this run recorded.
                    using (var bound = RecognitionWorkerFiles.Json(resultBytes))
                        if (bound.RootElement.GetProperty("geometry_sha256").GetString() != run.InputSha256 || bound.RootElement.GetProperty("config_sha256").GetString() != run.ConfigSha256)
                            throw new InvalidDataException("recognition_result_identity");
                    artifacts.Add(RecognitionWorkerFiles.Artifact("result.json", resultBytes));
                    artifacts.Add(RecognitionWorkerFiles.Artifact("image.png", ReadReference(root, result.GetProperty("image"), "image.png", "image/png")));
                    artifacts.Add(RecognitionWorkerFiles.Artifact("image-initial.png", ReadReference(root, result.GetProperty("image_initial"), "image-initial.png", "image/png")));
                }
                return Finish(root, "completed", null, artifacts);
            }
            // Once the worker has been stopped for the deadline or a cancel, whatever its reads
            // report is that stop.
            catch (Exception) when (deadline.IsCancellationRequested)
            {
                token.ThrowIfCancellationRequested();
                return Finish(root, "timed_out", "worker_timed_out", artifacts);
            }
            catch (Exception exception) when (exception is InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException or IOException)
            {
                // Output that breaks the protocol or its references ends the run with the check's
                // own code (or worker_invalid_output).
                return Finish(root, "failed", SafeCode(exception.Message), artifacts);
            }
            finally
            {
                Stop(child);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return Finish(root, "timed_out", "worker_timed_out", artifacts);
        }
        catch (OperationCanceledException)
        {
            Finish(root, "canceled", null, artifacts);
            throw;
        }
        catch (InvalidDataException exception)
        {
            return Finish(root, "failed", SafeCode(exception.Message), artifacts);
        }
        finally
        {
            _cpu.Release();
        }
    }

    /// <summary>
    /// Adds the staged inputs and any intermediate files as diagnostics, then removes the staging
    /// folder.
    /// </summary>
    private static RecognitionWorkerExecution Finish(string root, string status, string? errorCode, List<RecognitionRunArtifactBytes> artifacts)
    {
        CollectDiagnostics(root, artifacts);
        try { Directory.Delete(root, true); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return new(status, errorCode, artifacts);
    }
}
