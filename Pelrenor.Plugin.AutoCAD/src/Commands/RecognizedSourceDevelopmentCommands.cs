/*
 * Runs a development check of the recognized-source pipeline against the active drawing and a
 * local host process, reading a JSON request and writing a JSON result whose paths come from
 * environment variables. It captures strokes around the lines of a stored reference review and
 * assigns each stroke to its nearest line. It then sends the capture and review to the host to get
 * an original and an offset plan, probes both natively, and confirms that edits made inside
 * uncommitted transactions are rejected and leave the source unchanged. The host must then record
 * rollback-only previews and refuse to adopt them. When the request asks for it, the offset plan
 * is instead materialized, saved and reopened to check its markers, and a failure on either path
 * is written as a "failed" result.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using Pelrenor.Plugin.AutoCAD.Updates;

namespace Pelrenor.Plugin.AutoCAD.Commands;

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed class RecognizedSourceDevelopmentCommands
{
    /// <summary>
    /// Request body deserialized with LocalJson.Options. ReferenceTexts is paired with the
    /// reference review's lines by position, so its order must follow those lines and its count
    /// must equal theirs. GenerationSavePath is used only when VerifyGeneration is true.
    /// </summary>
    private sealed class Input
    {
        public string EndpointSuffix { get; set; } = string.Empty;
        public string ReferenceReviewPath { get; set; } = string.Empty;
        public List<string> ReferenceTexts { get; set; } = new();
        public bool VerifyGeneration { get; set; }
        public string GenerationSavePath { get; set; } = string.Empty;
    }

    /// <summary>
    /// Command entry point. It blocks on host calls through GetAwaiter().GetResult(), and it
    /// reports its outcome through the output file rather than to the command line.
    /// </summary>
    [CommandMethod("TW_DEV_RECOGNIZED_SOURCE_PLAN")]
    public void VerifySourcePlan()
    {
        // When the update policy refuses, the command returns before the output path is read, so
        // no result file is written at all.
        if (!PluginUpdatePolicyManager.Instance.EnsureAvailable())
        {
            return;
        }

        // Read before the try block so the catch can still report failures from the configuration
        // check and from input parsing.
        var outputPath = Environment.GetEnvironmentVariable("PELRENOR_DEV_RECOGNIZED_SOURCE_OUTPUT");
        try
        {
            var nativeConfiguration = CadInternalConfiguration.Load(GetType().Assembly);
            nativeConfiguration.EnsureEnabled();
            var inputPath = Environment.GetEnvironmentVariable("PELRENOR_DEV_RECOGNIZED_SOURCE_REQUEST");
            // Both paths must be present and rooted. A bad output path also makes the catch skip
            // writing, because the catch repeats the rooted check.
            if (inputPath is null || !Path.IsPathRooted(inputPath) || outputPath is null ||
                !Path.IsPathRooted(outputPath))
            {
                throw new ArgumentException("Explicit development input/output paths are required.");
            }
            var input = JsonSerializer.Deserialize<Input>(File.ReadAllBytes(inputPath), LocalJson.Options)
                ?? throw new ArgumentException("Input missing.");

            var document = Application.DocumentManager.MdiActiveDocument
                ?? throw new InvalidOperationException("Document missing.");
            // The path hash and the lease's instance id and activation epoch are reused by every
            // later capture, so recaptures are comparable with the first one.
            var drawingHash = CadDrawingIdentity.ComputePathHash(document.Name);
            var lease = CadDocumentControllerRegistry.Capture(document, drawingHash);
            var reference = JsonSerializer.Deserialize<GetRecognitionReviewResultDto>(
                    File.ReadAllBytes(input.ReferenceReviewPath),
                    LocalJson.Options)
                ?? throw new ArgumentException("Reference missing.");
            // Capture window is the union of all reference line bounds padded by 2 drawing units
            // on each side. For example, a smallest Min.X of 5 gives a window Min.X of 3. A review
            // with no lines makes Min throw, which is reported as a failure.
            var referenceBounds = reference.Original.Lines.Select(x => x.Bounds).ToArray();
            var captureBounds = new CadBounds3Dto
            {
                Min = new CadVector3Dto
                {
                    X = referenceBounds.Min(x => x.Min.X) - 2,
                    Y = referenceBounds.Min(x => x.Min.Y) - 2,
                },
                Max = new CadVector3Dto
                {
                    X = referenceBounds.Max(x => x.Max.X) + 2,
                    Y = referenceBounds.Max(x => x.Max.Y) + 2,
                },
            };
            var capture = new CadRecognitionCaptureExtractor().Capture(
                document.Database,
                drawingHash,
                lease.DrawingInstanceId,
                lease.ActivationEpoch,
                "source-plan-fixture",
                captureBounds,
                CancellationToken.None);
            // The count check is needed because ReferenceTexts is later indexed by line position.
            if (!CadRecognitionCaptureValidation.IsUsable(capture) ||
                reference.Original.Lines.Count != input.ReferenceTexts.Count)
            {
                throw new InvalidDataException("Reference geometry is not usable.");
            }

            var style = CadRecognizedSourceNative.ReadStyle(document.Database, null);
            // One empty bucket per reference line id, compared ordinally. Duplicate line ids make
            // ToDictionary throw.
            var groups = reference.Original.Lines.ToDictionary(
                x => x.Id,
                _ => new List<CadRecognitionCaptureMemberDto>(),
                StringComparer.Ordinal);
            foreach (var member in capture.Members)
            {
                // Each stroke goes to the line whose vertical centre is nearest to its own. For
                // example, a stroke spanning Y 10..14 (centre 12), with line centres at 11 and 20,
                // goes to the first line (distance 1 against 8). On a tie, OrderBy is stable and
                // First keeps the earlier line.
                var center = (member.Bounds.Min.Y + member.Bounds.Max.Y) / 2;
                var target = reference.Original.Lines.OrderBy(x =>
                    Math.Abs((x.Bounds.Min.Y + x.Bounds.Max.Y) / 2 - center)).First();
                groups[target.Id].Add(member);
            }
            // Each line's bounds are replaced by the tight union of its assigned strokes. This
            // changes the reference before it is uploaded, and a line with no strokes aborts the
            // run.
            foreach (var line in reference.Original.Lines)
            {
                var members = groups[line.Id];
                if (members.Count == 0)
                {
                    throw new InvalidDataException("Fixture row has no strokes.");
                }
                line.Bounds = new CadBounds3Dto
                {
                    Min = new CadVector3Dto
                    {
                        X = members.Min(x => x.Bounds.Min.X),
                        Y = members.Min(x => x.Bounds.Min.Y),
                    },
                    Max = new CadVector3Dto
                    {
                        X = members.Max(x => x.Bounds.Max.X),
                        Y = members.Max(x => x.Bounds.Max.Y),
                    },
                };
            }
            // Returns two plans: index 0 is the "original" position mode and index 1 is the
            // "offset" mode.
            var plans = BindThroughHost(input, capture, reference, groups, style)
                .GetAwaiter().GetResult();
            // The generation path uses the offset plan and writes its own result file, so the
            // plan-validation output below is skipped.
            if (input.VerifyGeneration)
            {
                VerifyGeneration(document.Database, plans[1], capture, input, outputPath);
                return;
            }
            // Native measurements of both plans. Each must report RollbackClean for the final
            // check to pass.
            var original = CadRecognizedSourceNative.Probe(
                document.Database, plans[0], capture, CancellationToken.None);
            var offset = CadRecognizedSourceNative.Probe(
                document.Database, plans[1], capture, CancellationToken.None);

            RecognizedSourceNativeProbeDto afterObstruction;
            // This transaction is never committed, so disposing it aborts and removes the
            // obstruction line. The probe runs inside it so the temporary line is visible to the
            // probe.
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)transaction.GetObject(
                    document.Database.BlockTableId, OpenMode.ForRead);
                var space = (BlockTableRecord)transaction.GetObject(
                    table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var obstruction = offset.Rows[0].Bounds;
                // A horizontal line through the vertical middle of the offset plan's first row,
                // extending 1 unit past each side. For example, row bounds X 1000..1010 and Y 5..9
                // give a line from (999,7) to (1011,7). The final check requires a blocking "Line"
                // collision in this probe.
                var line = new Line(new Point3d(
                        obstruction.Min.X - 1,
                        (obstruction.Min.Y + obstruction.Max.Y) / 2,
                        0),
                    new Point3d(
                        obstruction.Max.X + 1,
                        (obstruction.Min.Y + obstruction.Max.Y) / 2,
                        0));
                line.SetDatabaseDefaults(document.Database);
                space.AppendEntity(line);
                transaction.AddNewlyCreatedDBObject(line, true);
                afterObstruction = CadRecognizedSourceNative.Probe(
                    document.Database, plans[1], capture, CancellationToken.None);
            }

            var boxCollision = false;
            // Also left uncommitted, so the 0.01-unit shift of the first captured stroke is rolled
            // back on dispose.
            using (var readTransaction = document.Database.TransactionManager.StartTransaction())
            {
                // Stored handles are hexadecimal strings, so they are parsed with base 16 before
                // the object id lookup.
                var boxId = document.Database.GetObjectId(
                    false,
                    new Handle(Convert.ToInt64(capture.Members[0].ObjectHandle, 16)),
                    0);
                var box = (Entity)readTransaction.GetObject(boxId, OpenMode.ForWrite);
                box.TransformBy(Matrix3d.Displacement(new Vector3d(0.01, 0, 0)));
                // Recapturing after the shift gives a capture that no longer matches the original
                // plan. The probe must throw InvalidDataException for boxCollision to become true,
                // and any other exception type escapes to the outer catch.
                var changedCapture = new CadRecognitionCaptureExtractor().Capture(
                    document.Database, drawingHash, lease.DrawingInstanceId,
                    lease.ActivationEpoch, capture.RegionId, captureBounds, CancellationToken.None);
                try
                {
                    CadRecognizedSourceNative.Probe(
                        document.Database, plans[0], changedCapture, CancellationToken.None);
                }
                catch (InvalidDataException)
                {
                    boxCollision = true;
                }
            }

            var styleCollision = false;
            // Scales the live text style by 1% inside an uncommitted transaction. Probing the
            // original plan against the unchanged capture must then throw InvalidDataException.
            using (var styleTransaction = document.Database.TransactionManager.StartTransaction())
            {
                var styleId = document.Database.GetObjectId(
                    false,
                    new Handle(Convert.ToInt64(style.Handle, 16)),
                    0);
                var liveStyle = (TextStyleTableRecord)styleTransaction.GetObject(
                    styleId, OpenMode.ForWrite);
                liveStyle.XScale *= 1.01;
                try
                {
                    CadRecognizedSourceNative.Probe(
                        document.Database, plans[0], capture, CancellationToken.None);
                }
                catch (InvalidDataException)
                {
                    styleCollision = true;
                }
            }
            var captureAfter = new CadRecognitionCaptureExtractor().Capture(
                document.Database, drawingHash, lease.DrawingInstanceId,
                lease.ActivationEpoch, capture.RegionId, captureBounds, CancellationToken.None);

            // Builds copies of the original plan's output. Every copy must have a null ObjectId,
            // meaning none was added to the database, and all copies are disposed even when that
            // check throws.
            var detachedClones = CadRecognizedSourceTransient.CreateCopies(
                document.Database, plans[0], original);
            var detachedCloneCount = detachedClones.Count;
            try
            {
                if (detachedClones.Any(x => !x.ObjectId.IsNull))
                {
                    throw new InvalidDataException("A preview clone remained resident.");
                }
            }
            finally
            {
                foreach (var item in detachedClones)
                {
                    item.Dispose();
                }
            }
            // Host-side preview round trip for both plans. Its summary object is embedded in the
            // output as host_offset_rollback.
            var preview = BindRollbackPreviewsThroughHost(input, plans, original, offset)
                .GetAwaiter().GetResult();
            // Fresh capture taken after all aborted edits. Its source fingerprint must equal the
            // first capture's, proving the drawing's strokes were not left changed.
            captureAfter = new CadRecognitionCaptureExtractor().Capture(
                document.Database, drawingHash, lease.DrawingInstanceId,
                lease.ActivationEpoch, capture.RegionId, captureBounds, CancellationToken.None);
            // Every probe must be rollback-clean, both deliberate changes must have been rejected,
            // the source must be unchanged, and the obstruction must appear as a blocking
            // collision.
            if (!original.RollbackClean || !offset.RollbackClean || !afterObstruction.RollbackClean ||
                !boxCollision || !styleCollision ||
                captureAfter.SourceFingerprint != capture.SourceFingerprint ||
                !afterObstruction.Rows.Any(x => x.Collisions.Any(c =>
                    c.Blocking && c.ObjectType == "Line")))
            {
                throw new InvalidDataException("Native safety checks did not pass.");
            }

            // The count fields are constants. stroke_count and the embedded DTOs come from this
            // run.
            Write(outputPath, new
            {
                fixture_schema = "pelrenor-recognized-source-plan-validation.v1",
                status = "passed",
                runtime = PluginHostEnvironment.IsHeadless
                    ? "live_autocad_2026_core_console_and_host"
                    : "live_autocad_and_host",
                autocad_version = typeof(Database).Assembly.GetName().Version?.ToString(),
                stroke_count = capture.Members.Count,
                user_reference = "test_reference_not_user_acceptance",
                ocr_provenance = "imported_previous_cpu_result_not_new_ocr",
                gui_selections = 0,
                visible_previews = 0,
                cad_writes = 0,
                capture,
                original_plan = plans[0],
                offset_plan = plans[1],
                original,
                offset,
                after_obstruction = afterObstruction,
                box_collision_rejected = boxCollision,
                style_conflict_rejected = styleCollision,
                source_fingerprint_unchanged = captureAfter.SourceFingerprint == capture.SourceFingerprint,
                host_offset_rollback = preview,
                detached_preview_clone_count = detachedCloneCount,
                remaining_limitations = new[]
                {
                    "CAD GUI member selection",
                    "visible transient preview",
                    "glyph coverage",
                    "preview adoption",
                    "CAD generation",
                    "Undo",
                    "translation handoff",
                    "MSI",
                },
            });
        }
        catch (Exception ex)
        {
            // Failures are recorded as the exception type name and message only, with no stack
            // trace.
            if (outputPath is not null && Path.IsPathRooted(outputPath))
            {
                Write(outputPath, new
                {
                    status = "failed",
                    exception = ex.GetType().Name,
                    message = ex.Message,
                });
            }
        }
    }

    /// <summary>
    /// Registers the capture and reference review with the host as a new recognition document, then
    /// replays an edit and confirm for every line. After that it builds one plan per position mode
    /// and checks each one against a separate query.
    /// </summary>
    private static async Task<RecognizedSourcePlanDto[]> BindThroughHost(
        Input input,
        CadRecognitionCaptureDto capture,
        GetRecognitionReviewResultDto reference,
        Dictionary<string, List<CadRecognitionCaptureMemberDto>> groups,
        RecognizedSourceStyleDto style)
    {
        // Outside Windows the user name stands in for the SID, as in LocalClientOptions.
        using var identity = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent() : null;
        // The pipe name is derived from the current user's SID, or the user name, plus a
        // development marker and the request's suffix. This keeps the connection on a
        // user-specific development endpoint.
        var options = LocalClientOptions.ForCurrentUser();
        options.PipeName = LocalEndpointNames.FromSid(
            (identity?.User!.Value ?? Environment.UserName) + "|development|" + input.EndpointSuffix).PipeName;
        options.ConnectTimeout = TimeSpan.FromSeconds(3);
        options.LaunchRetryCount = 0;
        var client = new LocalClient(options);
        // One 90-second token bounds the whole sequence of host calls, not each call.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        var token = timeout.Token;
        await client.ConnectAsync(token).ConfigureAwait(false);
        var document = "source_fixture_" + Guid.NewGuid().ToString("N");
        await client.CreateRecognitionDocumentAsync(document, capture.DrawingIdentity, token)
            .ConfigureAwait(false);
        var artifact = await client.UploadRecognitionCaptureAsync(
            document,
            0,
            "capture_" + Guid.NewGuid().ToString("N"),
            capture,
            token).ConfigureAwait(false);

        // Ties the imported review to the uploaded capture by region, a fixed mapping id and the
        // capture artifact's SHA-256. RenderingStage is cleared on every candidate before the
        // review is stored.
        reference.Original.RegionId = capture.RegionId;
        reference.Original.MappingId = "source_fixture_mapping";
        reference.Original.CaptureSha256 = artifact.Sha256;
        foreach (var candidate in reference.Original.Candidates)
        {
            candidate.RenderingStage = null;
        }
        await client.PutRecognitionReviewAsync(
            document,
            0,
            "import_" + Guid.NewGuid().ToString("N"),
            new PutRecognitionReviewRequestDto
            {
                Review = reference.Original,
                ChangedAt = DateTimeOffset.UtcNow,
            },
            token).ConfigureAwait(false);
        var review = await client.GetRecognitionReviewAsync(
            document, capture.RegionId, reference.Original.MappingId, token).ConfigureAwait(false);
        // Each change carries the revisions from the latest read, and the review is read again
        // afterwards. Changes therefore have to run one after another, because a stale
        // ExpectedReviewRevision would be sent otherwise.
        async Task ChangeAsync(RecognitionReviewChangeDto change)
        {
            await client.UpdateRecognitionReviewAsync(
                document,
                review.Document.Revision,
                "review_" + Guid.NewGuid().ToString("N"),
                new UpdateRecognitionReviewRequestDto
                {
                    RegionId = capture.RegionId,
                    MappingId = reference.Original.MappingId,
                    ExpectedReviewRevision = review.ReviewRevision,
                    ChangedAt = DateTimeOffset.UtcNow,
                    Change = change,
                },
                token).ConfigureAwait(false);
            review = await client.GetRecognitionReviewAsync(
                document, capture.RegionId, reference.Original.MappingId, token)
                .ConfigureAwait(false);
        }
        // Pairs host lines with ReferenceTexts by index. The confirm is built after the edit's
        // refresh, so it acknowledges the issues present on the edited line.
        for (var i = 0; i < review.Lines.Count; i++)
        {
            await ChangeAsync(new RecognitionReviewChangeDto
            {
                Kind = "edit",
                LineId = review.Lines[i].Id,
                Text = input.ReferenceTexts[i],
            }).ConfigureAwait(false);
            await ChangeAsync(new RecognitionReviewChangeDto
            {
                Kind = "confirm",
                LineId = review.Lines[i].Id,
                AcknowledgedIssueIds = review.Lines[i].Issues.Select(x => x.Id).ToList(),
            }).ConfigureAwait(false);
        }
        var result = new List<RecognizedSourcePlanDto>();
        // Index 0 uses a zero offset and index 1 shifts by 1000 in X. Assignments hash each line's
        // SourceText and take member ids from the groups of the same line id, so a host line id
        // not found among the reference ids makes the dictionary lookup throw.
        var modes = new[] { "original", "offset" };
        for (var i = 0; i < modes.Length; i++)
        {
            var mode = modes[i];
            var operation = "plan_" + Guid.NewGuid().ToString("N");
            var plan = await client.BuildRecognizedSourcePlanAsync(
                document,
                review.Document.Revision,
                operation,
                new BuildRecognizedSourcePlanRequestDto
                {
                    CaptureArtifactId = artifact.ArtifactId,
                    RegionId = capture.RegionId,
                    MappingId = reference.Original.MappingId,
                    ExpectedReviewRevision = review.ReviewRevision,
                    DrawingInstanceId = capture.DrawingInstanceId,
                    ActivationEpoch = capture.ActivationEpoch,
                    PositionMode = mode,
                    Offset = mode == "original"
                        ? new CadVector3Dto()
                        : new CadVector3Dto { X = 1000 },
                    Style = style,
                    CreatedAt = DateTimeOffset.UtcNow,
                    Assignments = review.Lines.Select(x => new RecognizedSourceMemberAssignmentDto
                    {
                        LineId = x.Id,
                        ContentVersion = x.ContentVersion,
                        TextSha256 = Hash(x.SourceText),
                        MemberIds = groups[x.Id].Select(m => m.MemberId).ToList(),
                        ConfirmedAt = DateTimeOffset.UtcNow,
                    }).ToList(),
                },
                token).ConfigureAwait(false);
            var queried = await client.GetRecognizedSourcePlanAsync(
                document,
                new GetRecognizedSourcePlanRequestDto { OperationId = operation },
                token).ConfigureAwait(false);
            // The plan must match both a second host query by operation id and a locally
            // recomputed fingerprint.
            if (queried.PlanSha256 != plan.PlanSha256 ||
                plan.PlanSha256 != RecognizedSourcePlanFingerprint.Compute(plan))
            {
                throw new InvalidDataException("Host plan did not survive a distinct query.");
            }
            result.Add(plan);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Submits a rollback-only preview for each plan with its native measurement, replays the same
    /// operation, and reads it back, requiring identical hashes. It then tries to adopt each
    /// preview, and that attempt must be refused.
    /// </summary>
    private static async Task<object> BindRollbackPreviewsThroughHost(
        Input input,
        RecognizedSourcePlanDto[] plans,
        RecognizedSourceNativeProbeDto original,
        RecognizedSourceNativeProbeDto offset)
    {
        using var identity = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent() : null;
        var options = LocalClientOptions.ForCurrentUser();
        options.PipeName = LocalEndpointNames.FromSid(
            (identity?.User!.Value ?? Environment.UserName) + "|development|" + input.EndpointSuffix).PipeName;
        options.LaunchRetryCount = 0;
        var client = new LocalClient(options);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var token = deadline.Token;
        await client.ConnectAsync(token).ConfigureAwait(false);
        var previews = new List<RecognizedSourcePreviewDto>();
        var replayCount = 0;
        var readCount = 0;
        var rejectedCount = 0;
        // Plan index 0 is paired with the original measurement and index 1 with the offset
        // measurement, so the plan array order must match.
        for (var i = 0; i < plans.Length; i++)
        {
            var plan = plans[i];
            var operation = "preview_" + Guid.NewGuid().ToString("N");
            var request = new SubmitRecognizedSourcePreviewRequestDto
            {
                PlanId = plan.Id,
                PlanSha256 = plan.PlanSha256,
                Measurement = i == 0 ? original : offset,
                DisplayKind = "rollback_only",
            };
            var first = await client.SubmitRecognizedSourcePreviewAsync(
                plan.DocumentId, plan.DocumentRevision, operation, request, token)
                .ConfigureAwait(false);
            // Reusing the operation id makes this a replay. The check below requires it to return
            // the same preview hash as the first submission.
            var replay = await client.SubmitRecognizedSourcePreviewAsync(
                plan.DocumentId, plan.DocumentRevision, operation, request, token)
                .ConfigureAwait(false);
            var read = await client.GetRecognizedSourcePreviewAsync(
                plan.DocumentId,
                new GetRecognizedSourcePreviewRequestDto { OperationId = operation },
                token).ConfigureAwait(false);
            if (first.PreviewSha256 != RecognizedSourcePreviewFingerprint.Compute(first) ||
                replay.PreviewSha256 != first.PreviewSha256 ||
                read.PreviewSha256 != first.PreviewSha256 ||
                first.DisplayKind != "rollback_only" ||
                first.Adoption is not null)
            {
                throw new InvalidDataException("Host rollback preview query/replay did not match.");
            }
            replayCount++;
            readCount++;
            // Success here is a failure of the check. Only a remote error with code
            // "recognition.review_invalid" counts as the expected refusal, and any other error
            // propagates.
            try
            {
                await client.AdoptRecognizedSourcePreviewAsync(
                    plan.DocumentId,
                    plan.DocumentRevision,
                    "adopt_" + Guid.NewGuid().ToString("N"),
                    new AdoptRecognizedSourcePreviewRequestDto
                    {
                        PreviewId = first.Id,
                        PreviewSha256 = first.PreviewSha256,
                        DisplaySessionId = Guid.NewGuid().ToString("N"),
                        UserConfirmed = true,
                        CurrentMeasurement = request.Measurement,
                    },
                    token).ConfigureAwait(false);
                throw new InvalidDataException("Console evidence was accepted as a visible preview.");
            }
            catch (LocalRemoteException ex) when (ex.Code == "recognition.review_invalid")
            {
                rejectedCount++;
            }
            previews.Add(first);
        }
        // Each counter is raised once per plan, so on success all three equal the number of plans.
        return new
        {
            authority = "actual_host_rollback_measurements_not_gui_acceptance",
            previews,
            idempotent_replay_operations = replayCount,
            host_query_operations = readCount,
            adoption_rejection_operations = rejectedCount,
        };
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters. For example, a 3-byte input
    /// still yields 64 hex digits.
    /// </summary>
    private static string Hash(string text)
    {
        using var digest = SHA256.Create();
        return Convert.ToHexString(digest.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Creates the parent directory, then writes the JSON bytes and flushes them through to disk.
    /// </summary>
    private static void Write(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // CreateNew throws if the file already exists, so each run needs an output path that does
        // not exist yet.
        using var writer = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None);
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, LocalJson.Options);
        writer.Write(payload, 0, payload.Length);
        writer.Flush(true);
    }

    /// <summary>
    /// Materializes the offset plan into the open drawing twice: once with an injected fault that
    /// must roll back completely, and once for real, followed by a replay that must return the same
    /// receipt. It then saves the drawing over itself, reopens the file and checks markers,
    /// fingerprints and entity counts. The stage name goes into any wrapped error.
    /// </summary>
    private void VerifyGeneration(
        Database db,
        RecognizedSourcePlanDto plan,
        CadRecognitionCaptureDto capture,
        Input input,
        string outputPath)
    {
        var configuration = CadInternalConfiguration.Load(GetType().Assembly);
        // Runs only when the loaded configuration has AllowFixture set.
        if (!configuration.AllowFixture)
        {
            throw new InvalidOperationException("原生生成验证需要显式 allow_fixture。");
        }
        var requestedSave = Path.GetFullPath(input.GenerationSavePath);
        // Takes the directory four levels above the configuration file. For example, a config at
        // root\local-output\p\q\r\c.json gives root\local-output.
        var pluginDirectory = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(
            Path.GetDirectoryName(configuration.ConfigPath))))!;
        // The save path must be the drawing's own file, sit in the same folder as the output file
        // and lie inside that plugin directory. It must also be named Fixture.dwg, and the plugin
        // directory must be named local-output.
        if (!string.Equals(requestedSave, Path.GetFullPath(db.Filename), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetDirectoryName(requestedSave), Path.GetDirectoryName(Path.GetFullPath(outputPath)),
                StringComparison.OrdinalIgnoreCase) ||
            !requestedSave.StartsWith(pluginDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(requestedSave), "Fixture.dwg", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(pluginDirectory), "local-output", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("仅允许隔离 local-output 下当前新副本的显式保存。");
        }
        // Walks from the save folder up to the root, rejecting the path if any ancestor is a
        // reparse point.
        for (var parent = new DirectoryInfo(Path.GetDirectoryName(requestedSave)!);
             parent is not null;
             parent = parent.Parent)
        {
            if ((parent.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("验证副本路径不允许 reparse point。");
            }
        }

        // A fresh probe of the plan supplies the geometry hash recorded in the generation, and the
        // authorization expires two minutes after it is built.
        var nativeSource = CadRecognizedSourceNative.Probe(
            db, plan, capture, CancellationToken.None);
        var completedAt = DateTimeOffset.UtcNow;
        var generation = new RecognizedSourceGenerationDto
        {
            Id = "fixture_generation_" + Guid.NewGuid().ToString("N"),
            DocumentId = plan.DocumentId,
            OperationId = "fixture_operation_" + Guid.NewGuid().ToString("N"),
            ClientInstanceId = "fixture-client",
            PlanId = plan.Id,
            PlanSha256 = plan.PlanSha256,
            PreviewId = "synthetic-preview",
            PreviewSha256 = new string('a', 64),
            AdoptionId = "synthetic-adoption",
            AdoptionSha256 = new string('b', 64),
            DisplaySessionId = "synthetic-display",
            GeometrySha256 = RecognizedSourcePreviewFingerprint.Geometry(nativeSource),
            DrawingIdentity = plan.DrawingIdentity,
            DrawingInstanceId = plan.DrawingInstanceId,
            ActivationEpoch = plan.ActivationEpoch,
            DocumentRevision = plan.DocumentRevision,
            AuthorizedAt = completedAt,
            ExpiresAt = completedAt.AddMinutes(2),
        };
        // The hash covers the fields set above, so any later change to the generation needs a
        // recompute.
        generation.GenerationSha256 = RecognizedSourceGenerationFingerprint.Compute(generation);
        // If undo recording is off, it is turned on for the run and turned off again in finally.
        var undoWasEnabled = db.UndoRecording;
        if (!undoWasEnabled)
        {
            db.DisableUndoRecording(false);
        }
        // Tracks the current step so a failure message names where it happened.
        var stage = "rollback_transaction";
        try
        {
            var before = CadRecognizedSourceMaterializer.CountModel(db);
            // The stage callback throws once the run reaches "after_target". The result must be
            // "failed" with no targets, an unchanged entity count and no operation marker under
            // this generation id.
            var rolledBack = CadRecognizedSourceMaterializer.ExecuteDatabase(
                db,
                plan,
                generation,
                capture,
                CancellationToken.None,
                () => true,
                stage => { if (stage == "after_target") { throw new InvalidOperationException("owned-fixture-fault"); } });
            if (rolledBack.Outcome != "failed" || rolledBack.Targets.Count != 0 ||
                CadRecognizedSourceMaterializer.CountModel(db) != before ||
                CadRecognizedSourceMaterializer.ReadOperation(db, generation.Id) is not null)
            {
                throw new InvalidDataException("整区失败回滚不完整。");
            }
            // Fresh ids and a recomputed hash stop the committed run from reusing the rolled-back
            // attempt's identity.
            generation.Id = "fixture_generation_" + Guid.NewGuid().ToString("N");
            generation.OperationId = "fixture_operation_" + Guid.NewGuid().ToString("N");
            generation.GenerationSha256 = RecognizedSourceGenerationFingerprint.Compute(generation);
            stage = "commit_transaction";
            var committed = CadRecognizedSourceMaterializer.ExecuteDatabase(
                db, plan, generation, capture, CancellationToken.None, () => true);
            stage = "read_operation_marker";
            // Running the same generation again must not create entities. It must return the
            // receipt already recorded, which the receipt and count checks below confirm.
            var markerRead = CadRecognizedSourceMaterializer.ExecuteDatabase(
                db, plan, generation, capture, CancellationToken.None, () => true);
            // Exactly one target per plan row must be committed, and the model gains exactly that
            // many entities.
            if (committed.Outcome != "committed" || committed.Targets.Count != plan.Rows.Count ||
                markerRead.ReceiptSha256 != committed.ReceiptSha256 ||
                CadRecognizedSourceMaterializer.CountModel(db) != before + plan.Rows.Count)
            {
                throw new InvalidDataException("整区生成或 marker 幂等不完整。");
            }
            stage = "save_owned_fixture";
            // Overwrites the drawing's own file, which the path checks above require.
            db.SaveAs(
                requestedSave,
                true,
                DwgVersion.Current,
                db.SecurityParameters);
            stage = "reopen_owned_fixture";
            // Opens the saved file as a separate database with no default drawing.
            // CloseInput(true) loads it fully before it is read.
            using (var reopened = new Database(false, true))
            {
                reopened.ReadDwgFile(
                    requestedSave,
                    FileOpenMode.OpenForReadAndAllShare,
                    true,
                    null);
                reopened.CloseInput(true);
                stage = "read_reopened_markers";
                var operation = CadRecognizedSourceMaterializer.ReadOperation(
                    reopened, generation.Id) ?? throw new InvalidDataException("重开操作 marker 缺失。");
                if (operation.Receipt.ReceiptSha256 != committed.ReceiptSha256 ||
                    CadRecognizedSourceMaterializer.CountModel(reopened) != before + plan.Rows.Count)
                {
                    throw new InvalidDataException("保存重开后回执或实体数不一致。");
                }
                var markerCount = 0;
                using (var transaction = reopened.TransactionManager.StartTransaction())
                {
                    // Every committed target must carry this generation's hash and the committed
                    // receipt, and must still match its recorded target fingerprint.
                    foreach (var target in committed.Targets)
                    {
                        var entity = (Entity)transaction.GetObject(
                            reopened.GetObjectId(false,
                                new Handle(Convert.ToInt64(target.Handle, 16)), 0),
                            OpenMode.ForRead);
                        var marker = CadRecognizedSourceMaterializer.ReadTarget(entity, transaction);
                        if (marker?.GenerationSha256 != generation.GenerationSha256 ||
                            marker.ReceiptSha256 != committed.ReceiptSha256 ||
                            CadRecognizedSourceMaterializer.TargetFingerprint(entity, transaction) !=
                                target.TargetFingerprint)
                        {
                            throw new InvalidDataException("重开目标标记或目标事实不一致。");
                        }
                        markerCount++;
                    }
                }
                stage = "capture_reopened_source";
                // Reads the source strokes in the capture window while passing the generated
                // targets' handles. Their fingerprint must equal the original capture's, showing
                // the generation left the source strokes unchanged.
                var sourceAfter = CadRecognizedSourceMaterializer.ReadSource(
                    reopened, plan, capture.Window, capture.ToolSha256,
                    committed.Targets.Select(x => x.Handle).ToArray());
                if (sourceAfter.SourceFingerprint != capture.SourceFingerprint)
                {
                    throw new InvalidDataException("重开后原字划变化。");
                }
                Write(outputPath, new
                {
                    fixture_schema = "pelrenor-recognized-source-generation-native-validation.v1",
                    status = "passed",
                    runtime = "live_autocad_2026_core_console_owned_copy",
                    scope = "synthetic_fixture_not_host_or_gui",
                    user_reference = "test_reference_not_user_acceptance",
                    draft_cad_opens = 0,
                    draft_cad_writes = plan.Rows.Count,
                    real_generations = 1,
                    save_path = requestedSave,
                    stroke_count = capture.Members.Count,
                    entities_before = before,
                    entities_after = before + plan.Rows.Count,
                    rolled_back_output_left_clean = true,
                    committed_markers = markerCount,
                    rolled_back_receipt = rolledBack,
                    receipt = committed,
                    marker_idempotent = committed.ReceiptSha256 == markerRead.ReceiptSha256,
                    plan,
                    capture,
                    remaining_limitations = new[]
                    {
                        "CAD GUI display/adoption",
                        "real GUI generation",
                        "Undo command",
                        "translation handoff",
                        "MSI",
                    },
                });
            }
        }
        catch (Exception ex)
        {
            // Wraps every failure with the stage name. VerifySourcePlan's catch then writes it as
            // a failed result.
            throw new InvalidDataException("Native generation fixture stage " + stage + ": " + ex.Message, ex);
        }
        finally
        {
            if (!undoWasEnabled)
            {
                db.DisableUndoRecording(true);
            }
        }
    }
}
