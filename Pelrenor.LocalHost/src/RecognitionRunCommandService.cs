/*
 * Handles the local recognition-run commands: looking up one run, listing a document's runs,
 * reading a stored run artifact in blocks, and starting a new run. One store object is used
 * through three interfaces, for documents, captures and runs. To start a run, RunAsync validates
 * the request and hashes it into a fingerprint. A repeated operation ID returns the run already
 * stored for it. Otherwise it loads the capture, verifies the worker, records the run as
 * "running", executes the worker, and stores the run as completed or failed. DispatchAsync turns
 * every exception into an error envelope, so callers always receive a response.
 */
using System.Text.Json;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Domain;
namespace Pelrenor.LocalHost;
/// <summary>协调原生选区、固定 worker 与暂存区。</summary>
internal sealed class RecognitionRunCommandService
{
    private readonly IRecognitionReviewStore _documents;
    private readonly IRecognitionCaptureArtifactStore _captures;
    private readonly IRecognitionRunStore _runs;
    /// <summary>
    /// May be null. Lookups, listing, artifact reads and replays of an existing operation still
    /// work, but a new run throws InvalidOperationException, which DispatchAsync reports as
    /// store.failed.
    /// </summary>
    private readonly RecognitionWorkerSupervisor? _worker;

    public RecognitionRunCommandService(IRecognitionReviewStore store, RecognitionWorkerSupervisor? worker)
    {
        _documents = store;
        // The same store instance must also implement the capture and run interfaces, or these
        // casts throw when the service is constructed.
        _captures = (IRecognitionCaptureArtifactStore)store;
        _runs = (IRecognitionRunStore)store;
        _worker = worker;
    }
    public async Task<LocalResponseEnvelope> DispatchAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        // The catch clauses map exception types to codes and messages. ArgumentException
        // subclasses such as ArgumentNullException also land on review_invalid. A cancellation is
        // only reported as canceled when the caller's token fired; any other
        // OperationCanceledException falls through to store.failed.
        try
        {
            switch (request.Command)
            {
                case "get_recognition_run":
                {
                    var input = LocalRecognitionCommandService.Read<GetRecognitionRunRequestDto>(request);
                    // The comparison is true when both identities are null or both are set. For
                    // example, RunId and OperationId both given is rejected, and so is neither.
                    if (input.RunId is null == (input.OperationId is null)) throw new ArgumentException("Choose exactly one run lookup identity.");
                    var run = input.RunId is null
                        ? await _runs.FindRunOperationAsync(input.OperationId!, token).ConfigureAwait(false)
                        : await _runs.GetRunAsync(request.Scope.Id, input.RunId, token).ConfigureAwait(false);
                    // Operation lookup is not scoped by document, so a run found for another
                    // document is reported as missing rather than returned.
                    return run is null || run.DocumentId != request.Scope.Id ? Missing(request) : LocalEnvelopeFactory.Result(request, ToDto(run));
                }
                case "list_recognition_runs":
                    LocalRecognitionCommandService.Read<EmptyLocalRequestDto>(request);
                    // Checking the document first gives an unknown document not_found instead of
                    // an empty list.
                    if (await _documents.GetDocumentAsync(request.Scope.Id, token).ConfigureAwait(false) is null) return Missing(request);
                    return LocalEnvelopeFactory.Result(request, new ListRecognitionRunsResultDto { Items = (await _runs.ListRunsAsync(request.Scope.Id, token).ConfigureAwait(false)).Select(ToDto).ToList() });
                case "read_recognition_run_artifact":
                {
                    var read = LocalRecognitionCommandService.Read<ReadRecognitionRunArtifactRequestDto>(request);
                    // Each block is limited to 1 through 65,536 bytes, and the offset must not be
                    // negative.
                    if (read.Offset < 0 || read.MaxBytes is < 1 or > 65_536) throw new ArgumentException("Invalid artifact block.");
                    var stored = await _runs.GetRunAsync(request.Scope.Id, read.RunId, token).ConfigureAwait(false);
                    var artifact = stored?.Artifacts.SingleOrDefault(x => x.Name == read.Name);
                    if (artifact is null) return Missing(request);
                    // An offset equal to the artifact's length passes and yields an empty block.
                    if (read.Offset > artifact.ByteLength) throw new ArgumentException("Invalid artifact offset.");
                    var bytes = await _runs.ReadRunArtifactAsync(request.Scope.Id, read.RunId, read.Name, token).ConfigureAwait(false) ?? throw new InvalidDataException();
                    // The block length is the smaller of MaxBytes and the bytes left. For example,
                    // 100,000 bytes at offset 65,536 with MaxBytes 65,536 returns 34,464 bytes.
                    return LocalEnvelopeFactory.Result(request, new ReadRecognitionRunArtifactResultDto { Artifact = ArtifactDto(artifact), Offset = read.Offset, Base64 = Convert.ToBase64String(bytes, checked((int)read.Offset), checked((int)Math.Min(read.MaxBytes, bytes.Length - read.Offset))) });
                }
                case "run_recognition":
                    // A run that ended failed or canceled is still returned as a result, with its
                    // status and error code inside the DTO.
                    return LocalEnvelopeFactory.Result(request, ToDto(await RunAsync(request, token).ConfigureAwait(false)));
                default: throw new ArgumentException("Unknown run command.");
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return LocalEnvelopeFactory.Canceled(request); }
        catch (ArgumentException) { return LocalEnvelopeFactory.Error(request, "recognition.review_invalid", "识别运行参数或范围无效；请检查配置和当前任务版本。"); }
        catch (FormatException) { return LocalEnvelopeFactory.Error(request, "recognition.review_invalid", "原生选区快照编码无效；没有启动新运行，请重新框选并明确识别。"); }
        catch (JsonException) { return LocalEnvelopeFactory.Error(request, "recognition.review_invalid", "识别配置 JSON 无效。"); }
        catch (InvalidDataException) { return LocalEnvelopeFactory.Error(request, "recognition.review_invalid", "识别配置或固定运行包校验失败；未启动新运行。"); }
        catch (RecognitionShxUnavailableException exception) { return LocalEnvelopeFactory.Error(request, "recognition.unavailable", exception.Message); }
        catch (IOException) { return LocalEnvelopeFactory.Error(request, "recognition.unavailable", "固定本地识别包未就绪；请检查 Host 的 recognition 目录，普通翻译仍可使用。"); }
        catch { return LocalEnvelopeFactory.Error(request, "store.failed", "识别运行未完成；可按原操作 ID 查询记录，普通翻译仍可使用。"); }
    }

    /// <summary>
    /// Idempotent per operation ID. Validation and fingerprinting happen before any store lookup,
    /// and the run is persisted as running before the worker starts, so every later outcome updates
    /// an existing record.
    /// </summary>
    private async Task<StoredRecognitionRun> RunAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        var input = LocalRecognitionCommandService.Read<RunRecognitionRequestDto>(request);
        // && binds tighter than ||. The request is rejected when OCR is off and there is no SHX
        // input, or when SHX settings arrive without SHX input.
        if (!input.EnableOcr && input.ShxInput is null || input.ShxInput is null && input.ShxSettings is not null) throw new ArgumentException("No recognition route selected.");
        // Missing SHX settings are validated as a default-constructed settings object, the same
        // one used for hashing and execution below.
        if (input.ShxInput is not null) { RecognitionShxValidation.DwgBytes(input.ShxInput); RecognitionShxValidation.Settings(input.ShxSettings ?? new()); }
        // The 8192 limit counts string characters, not UTF-8 bytes.
        if (input.TimeoutSeconds is < 1 or > 600 || input.ConfigurationJson is null || input.ConfigurationJson.Length > 8192) throw new ArgumentException("Invalid run bounds.");
        var config = System.Text.Encoding.UTF8.GetBytes(input.ConfigurationJson);
        ValidateConfiguration(config);
        // Fingerprints every input that defines the run, including scope, operation, client,
        // expected revision and SHX identities. A reused operation ID with any different field
        // therefore fails the comparison below.
        var requestSha = RecognitionWorkerFiles.Hash(JsonSerializer.SerializeToUtf8Bytes(new { document_id = request.Scope.Id, operation_id = request.OperationId, client_instance_id = request.ClientInstanceId, expected_review_revision = request.ExpectedRevision, capture_artifact_id = input.CaptureArtifactId, configuration_json = input.ConfigurationJson, timeout_seconds = input.TimeoutSeconds, enable_ocr = input.EnableOcr, shx_input = input.ShxInput is null ? null : new { dwg_sha256 = input.ShxInput.DwgSha256, capture_sha256 = input.ShxInput.CaptureSha256, input.ShxInput.Members }, shx_settings = input.ShxInput is null ? null : input.ShxSettings ?? new() }));
        var sameOperation = await _runs.FindRunOperationAsync(request.OperationId, token).ConfigureAwait(false);
        if (sameOperation is not null)
        {
            // Reusing an operation ID from another document or with different content is rejected
            // rather than returning an unrelated run.
            if (sameOperation.DocumentId != request.Scope.Id || sameOperation.RequestSha256 != requestSha) throw new ArgumentException("Operation identity differs.");
            // The existing run is returned whatever its status, so a retry never starts a second
            // execution.
            return sameOperation;
        }
        if (_worker is null) throw new InvalidOperationException("Recognition runtime is unavailable.");
        var capture = await _captures.GetCaptureArtifactAsync(request.Scope.Id, input.CaptureArtifactId, token).ConfigureAwait(false) ?? throw new ArgumentException("Capture is missing.");
        // A snapshot that cannot be decoded throws FormatException, which DispatchAsync reports as
        // an invalid selection snapshot.
        var snapshot = CadRecognitionCaptureSerialization.Read(capture.Bytes);
        var geometry = RecognitionWorkerProjection.Geometry(snapshot);
        // Ties the SHX input to this snapshot and to the capture manifest hash before any run is
        // recorded.
        if (input.ShxInput is not null) RecognitionShxValidation.Bind(input.ShxInput, snapshot, capture.Manifest.Sha256);
        var identity = await _worker.VerifyAsync(token).ConfigureAwait(false);
        // The SHX tool is only verified when an SHX route is requested, and its identity is stored
        // on the run.
        var shxIdentity = input.ShxInput is null ? null : await _worker.VerifyShxAsync(token).ConfigureAwait(false);
        var runId = "run_" + Guid.NewGuid().ToString("N");
        // InputSha256 hashes the projected geometry and ConfigSha256 hashes the UTF-8
        // configuration bytes. The mapping ID is derived from the run ID, for example run_ab12…
        // gives mapping_run_ab12….
        var run = new StoredRecognitionRun(runId, request.Scope.Id, request.OperationId, request.ClientInstanceId, request.ExpectedRevision, input.CaptureArtifactId, snapshot.RegionId, "mapping_" + runId, RecognitionWorkerFiles.Hash(geometry), RecognitionWorkerFiles.Hash(config), input.ConfigurationJson, requestSha, identity.BuildId, identity.ManifestSha256, "running", null, DateTimeOffset.UtcNow, null, null, []) { TimeoutSeconds = input.TimeoutSeconds, EnableOcr = input.EnableOcr, ShxInputSha256 = input.ShxInput?.DwgSha256, ShxConsoleSha256 = shxIdentity?.ConsoleSha256, ShxConfigurationJson = input.ShxInput is null ? null : JsonSerializer.Serialize(input.ShxSettings ?? new(), LocalJson.Options) };
        var begun = await _runs.BeginRunAsync(run, token).ConfigureAwait(false);
        // A concurrent request that already stored this operation wins, and its run is returned
        // instead.
        if (begun.Status == RecognitionRunWriteStatus.AlreadyApplied) return begun.Run!;
        if (begun.Status != RecognitionRunWriteStatus.Written) throw new ArgumentException("Run could not be established: " + begun.Status);
        // Kept outside the try so every failure path can persist whatever artifacts the worker
        // produced.
        var artifacts = new List<RecognitionRunArtifactBytes>();
        try
        {
            var execution = await _worker.RunAsync(run, geometry, config, input.TimeoutSeconds, token, null, null, input.ShxInput, input.ShxInput is null ? null : input.ShxSettings ?? new(), shxIdentity).ConfigureAwait(false);
            artifacts.AddRange(execution.Artifacts);
            // Failure writes use CancellationToken.None so the run is not left running when the
            // caller has canceled.
            if (execution.Status != "completed")
                return await _runs.FailRunAsync(run.DocumentId, run.RunId, execution.Status, execution.ErrorCode, artifacts, DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(false);
            // A cancellation arriving after the worker finishes is still recorded as canceled by
            // the catch below.
            token.ThrowIfCancellationRequested();
            // Single requires exactly one result.json. A missing or duplicated result throws and
            // is recorded as result_validation_failed.
            var review = RecognitionWorkerProjection.Review(artifacts.Single(x => x.Descriptor.Name == "result.json").Bytes, snapshot.RegionId, capture.Manifest.Sha256, run.MappingId);
            var write = await _runs.CompleteRunAsync(run.DocumentId, run.RunId, review, artifacts, DateTimeOffset.UtcNow, token).ConfigureAwait(false);
            if (write.Status is RecognitionRunWriteStatus.Written or RecognitionRunWriteStatus.AlreadyApplied) return write.Run!;
            // Any completion write outcome other than Written or AlreadyApplied is recorded as a
            // revision conflict, and the run is failed rather than left running.
            return await _runs.FailRunAsync(run.DocumentId, run.RunId, "failed", "completion_revision_conflict", artifacts, DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return await _runs.FailRunAsync(run.DocumentId, run.RunId, "canceled", "operation_canceled", artifacts, DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(false); }
        catch { return await _runs.FailRunAsync(run.DocumentId, run.RunId, "failed", "result_validation_failed", artifacts, DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(false); }
    }

    /// <summary>
    /// Checks the configuration's shape only. The root and its three sections must have exactly the
    /// listed keys. scale_mode must be one of three strings, the two flags must be Booleans, and
    /// every other value must be a finite number. No numeric ranges are enforced here.
    /// </summary>
    internal static void ValidateConfiguration(byte[] bytes)
    {
        using var document = RecognitionWorkerFiles.Json(bytes);
        var root = document.RootElement;
        Exact(root, ["render", "ocr", "alignment"]);
        var render = root.GetProperty("render"); Exact(render, ["scale_mode", "width", "pixels_per_unit", "target_text_height", "max_width", "max_pixels", "padding", "line_width", "fill_hatches", "rotation_degrees", "curve_samples", "auto_passes"]);
        if (render.GetProperty("scale_mode").GetString() is not ("auto" or "fixed_width" or "pixels_per_unit")) throw new ArgumentException("Invalid scale mode.");
        var ocr = root.GetProperty("ocr"); Exact(ocr, ["intra_op_threads", "inter_op_threads", "detection_side", "detection_threshold", "box_threshold", "unclip_ratio", "use_classification"]);
        var alignment = root.GetProperty("alignment"); Exact(alignment, ["direction_tolerance_degrees", "center_distance_ratio", "normal_overlap_ratio", "max_height_ratio", "max_fragment_gap_ratio", "space_gap_ratio", "max_candidates"]);
        // The root keys were already matched exactly, so only the three sections' properties need
        // type checks.
        foreach (var property in new[] { render, ocr, alignment }.SelectMany(value => value.EnumerateObject()))
        {
            // scale_mode was already checked as an allowed string above.
            if (property.Name == "scale_mode") continue;
            if (property.Name is "fill_hatches" or "use_classification")
            {
                if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new ArgumentException("Expected Boolean parameter.");
            }
            else if (property.Value.ValueKind != JsonValueKind.Number || !double.IsFinite(property.Value.GetDouble()))
                throw new ArgumentException("Expected finite numeric parameter.");
        }
    }
    /// <summary>
    /// Compares sorted names, so key order is ignored. A duplicated key appears twice in the sorted
    /// list and fails the match, as does any non-object value.
    /// </summary>
    private static void Exact(JsonElement value, params string[] keys)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.EnumerateObject().Select(x => x.Name).Order().SequenceEqual(keys.Order())) throw new ArgumentException("Unknown or missing configuration parameter.");
    }

    /// <summary>
    /// Copies the stored run's fields to the wire shape. The request fingerprint, document ID,
    /// client instance and expected revision are not included.
    /// </summary>
    internal static RecognitionRunDto ToDto(StoredRecognitionRun run) => new()
    {
        Stage = run.Stage, SourceRunId = run.SourceRunId, SourceMappingId = run.SourceMappingId, SourceReviewRevision = run.SourceReviewRevision, TimeoutSeconds = run.TimeoutSeconds, EnableOcr = run.EnableOcr, ShxInputSha256 = run.ShxInputSha256, ShxConsoleSha256 = run.ShxConsoleSha256, ShxConfigurationJson = run.ShxConfigurationJson,
        RunId = run.RunId, OperationId = run.OperationId, CaptureArtifactId = run.CaptureArtifactId, RegionId = run.RegionId, MappingId = run.MappingId, Status = run.Status, ErrorCode = run.ErrorCode,
        InputSha256 = run.InputSha256, ConfigSha256 = run.ConfigSha256, ConfigurationJson = run.ConfigurationJson, WorkerBuildId = run.WorkerBuildId, WorkerManifestSha256 = run.WorkerManifestSha256,
        StartedAt = run.StartedAt, FinishedAt = run.FinishedAt, ResultDocumentRevision = run.ResultDocumentRevision,
        Artifacts = run.Artifacts.Select(ArtifactDto).ToList()
    };
    /// <summary>
    /// Carries only the descriptor; artifact content is returned separately by the block read.
    /// </summary>
    private static RecognitionRunArtifactDto ArtifactDto(RecognitionRunArtifact value) => new() { Name = value.Name, MediaType = value.MediaType, ByteLength = value.ByteLength, Sha256 = value.Sha256 };
    /// <summary>
    /// A single not_found response covers a missing document, run or artifact, and a run that
    /// belongs to another document.
    /// </summary>
    private static LocalResponseEnvelope Missing(LocalRequestEnvelope request) => LocalEnvelopeFactory.Error(request, "recognition.not_found", "识别运行或工件不存在于当前任务。");
}
