/*
 * Drives the recognition commands end to end through a started host and its client, one stage
 * feeding the next. A document is created, then a capture is stored and read back. A review built
 * on that capture is edited and confirmed, and its confirmed line feeds a source plan. The plan's
 * ids and hashes feed a preview, the preview's feed an adoption, and the adoption's feed a
 * generation. Most write calls pass the document revision they expect and an operation id, and
 * several reads look results up again by that operation id.
 */
using Pelrenor.Client.Local;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost.Tests;

/// <summary>
/// The recognition commands that need no worker run, through the host: a document, a capture
/// uploaded in chunks and read back, a review put, edited and confirmed, then the source plan, its
/// preview and adoption and the generation built on them; without a worker bundle a run is
/// unavailable.
/// </summary>
public sealed class RecognitionTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// One drawing identity is shared by the document, the capture, its member id and the upload
    /// request, so they all refer to the same drawing.
    /// </summary>
    private static readonly string Drawing = HostRun.Sha("recognition.dwg");

    [Fact]
    public async Task Document_capture_review_plan_preview_and_generation_run_through_the_host()
    {
        // The host is disposed when the test ends because of await using.
        await using var host = HostRun.Create();
        var client = await host.StartAsync();
        Assert.Equal("written", (await client.CreateRecognitionDocumentAsync("doc-1", Drawing, Ct)).Status);
        // Creating the same document id a second time is expected to report already_applied rather
        // than a second write.
        Assert.Equal("already_applied", (await client.CreateRecognitionDocumentAsync("doc-1", Drawing, Ct)).Status);
        Assert.Equal("doc-1", Assert.Single((await client.ListRecognitionDocumentsAsync(new ListRecognitionDocumentsRequestDto { DrawingIdentity = Drawing }, Ct)).Items).Document.DocumentId);

        var capture = Capture();
        // Revision 0 is passed as the expected document revision for the upload.
        var stored = await client.UploadRecognitionCaptureAsync("doc-1", 0, "operation_capture", capture, Ct);
        Assert.True(stored.Usable);
        var listed = Assert.Single((await client.ListRecognitionCaptureArtifactsAsync("doc-1", Ct)).Items);
        Assert.Equal(stored.ArtifactId, listed.ArtifactId);
        var downloaded = await client.DownloadRecognitionCaptureAsync("doc-1", stored.ArtifactId, Ct);
        Assert.Equal(capture.SourceFingerprint, downloaded.SourceFingerprint);
        // This upload declares 10 bytes but sends none; it exists only to check that an aborted
        // upload cannot be completed afterwards.
        var begun = await client.BeginRecognitionCaptureUploadAsync("doc-1", 0, "operation_abort", new BeginRecognitionCaptureUploadRequestDto
        {
            CaptureId = "capture-2", RegionId = "region-1", DrawingIdentity = Drawing, ByteLength = 10, Sha256 = HostRun.Sha("x")
        }, Ct);
        await client.AbortRecognitionCaptureUploadAsync("doc-1", 0, begun.ArtifactId, Ct);
        Assert.Equal("recognition.upload_missing", (await Assert.ThrowsAsync<LocalRemoteException>(() =>
            client.CompleteRecognitionCaptureUploadAsync("doc-1", 0, begun.ArtifactId, Ct))).Code);

        // The document is read here to get its current revision, which the review put must
        // present.
        var document = await client.GetRecognitionDocumentAsync("doc-1", Ct);
        // CaptureSha256 comes from the listed artifact, which ties the review to the stored
        // capture.
        var put = await client.PutRecognitionReviewAsync("doc-1", document.Revision, "operation_review", new PutRecognitionReviewRequestDto
        {
            ChangedAt = DateTimeOffset.UtcNow,
            Review = new RecognitionInitialReviewDto
            {
                RegionId = "region-1", CaptureSha256 = listed.Sha256, MappingId = "mapping-1",
                Candidates = [new RecognitionCandidateDto { Id = "candidate-1", Route = "ocr", Text = "楼层", Score = 0.9, Bounds = Box(1, 1, 9, 3) }],
                Lines = [new RecognitionVisualLineDto { Id = "line-1", InitialText = "楼层", Bounds = Box(1, 1, 9, 3), CandidateIds = ["candidate-1"] }]
            }
        }, Ct);
        Assert.Equal("written", put.Status);
        var review = await client.GetRecognitionReviewAsync("doc-1", "region-1", "mapping-1", Ct);
        Assert.Equal("楼层", Assert.Single(review.Lines).SourceText);
        // A revision five ahead of the current one must be rejected; the later edit reuses the
        // same ReviewRevision, which shows the failed attempt did not advance it.
        var stale = await Assert.ThrowsAsync<LocalRemoteException>(() => client.UpdateRecognitionReviewAsync("doc-1", review.Document.Revision + 5, "operation_stale", Edit(review.ReviewRevision), Ct));
        Assert.Equal("recognition.revision_conflict", stale.Code);
        Assert.Equal("written", (await client.UpdateRecognitionReviewAsync("doc-1", review.Document.Revision, "operation_edit", Edit(review.ReviewRevision), Ct)).Status);
        Assert.Equal("楼层平面", Assert.Single((await client.GetRecognitionReviewAsync("doc-1", "region-1", "mapping-1", Ct)).Lines).SourceText);

        // No plan may exist until the line is confirmed.
        Assert.Empty((await client.ListRecognizedSourcePlansAsync("doc-1", Ct)).Items);
        // The review is read again because the edit advanced both the document and review
        // revisions.
        var edited = await client.GetRecognitionReviewAsync("doc-1", "region-1", "mapping-1", Ct);
        await client.UpdateRecognitionReviewAsync("doc-1", edited.Document.Revision, "operation_confirm", new UpdateRecognitionReviewRequestDto
        {
            RegionId = "region-1", MappingId = "mapping-1", ExpectedReviewRevision = edited.ReviewRevision, ChangedAt = DateTimeOffset.UtcNow,
            Change = new RecognitionReviewChangeDto { Kind = "confirm", LineId = "line-1", AcknowledgedIssueIds = Assert.Single(edited.Lines).Issues.Select(issue => issue.Id).ToList() }
        }, Ct);
        var confirmed = await client.GetRecognitionReviewAsync("doc-1", "region-1", "mapping-1", Ct);
        var line = Assert.Single(confirmed.Lines);
        // The style hash is computed from the same handle, name, font file and descriptor that the
        // DTO below carries, so the fingerprint the plan receives matches its style fields.
        var style = new Pelrenor.Domain.CadRecognizedSourceStyle("11", "Standard", "txt.shx", "", 1, 0, false, "{}", "");
        var plan = await client.BuildRecognizedSourcePlanAsync("doc-1", confirmed.Document.Revision, "operation_plan", new BuildRecognizedSourcePlanRequestDto
        {
            ExpectedReviewRevision = confirmed.ReviewRevision, CaptureArtifactId = stored.ArtifactId, RegionId = "region-1", MappingId = "mapping-1",
            DrawingInstanceId = "instance-1", CreatedAt = DateTimeOffset.UtcNow,
            Style = new RecognizedSourceStyleDto { Handle = "11", Name = "Standard", FontFile = "txt.shx", FontDescriptorJson = "{}", Fingerprint = Pelrenor.Domain.CadRecognizedSourcePlan.ComputeStyleHash(style) },
            Assignments = [new RecognizedSourceMemberAssignmentDto { LineId = "line-1", TextSha256 = HostRun.Sha(line.SourceText), ContentVersion = line.ContentVersion, MemberIds = [capture.Members[0].MemberId], ConfirmedAt = line.ConfirmedAt!.Value }]
        }, Ct);
        // Fetching by operation id must return the plan built above.
        Assert.Equal(plan.Id, (await client.GetRecognizedSourcePlanAsync("doc-1", new GetRecognizedSourcePlanRequestDto { OperationId = "operation_plan" }, Ct)).Id);
        Assert.Equal(plan.Id, Assert.Single((await client.ListRecognizedSourcePlansAsync("doc-1", Ct)).Items).Id);

        var session = Guid.NewGuid().ToString("N");
        // Each call builds a fresh measurement with the same plan, fingerprints and unchanged
        // entity count of 5, so the preview, adoption and generation each see a matching current
        // state.
        RecognizedSourceNativeProbeDto Probe() => new()
        {
            PlanId = plan.Id, PlanSha256 = plan.PlanSha256, DrawingInstanceId = "instance-1", SourceFingerprint = capture.SourceFingerprint,
            StyleFingerprint = Pelrenor.Domain.CadRecognizedSourcePlan.ComputeStyleHash(style), ToolSha256 = HostRun.Sha("tool"), ContextSha256 = HostRun.Sha("context"),
            EntityCountBefore = 5, EntityCountAfter = 5, RollbackClean = true, MeasuredAt = DateTimeOffset.UtcNow,
            Rows = [new RecognizedSourceNativeProbeRowDto { LineId = "line-1", Bounds = Box(1, 1, 9, 3) }]
        };
        // The measurement is kept so that DisplayedAt can equal its MeasuredAt.
        var measured = Probe();
        var preview = await client.SubmitRecognizedSourcePreviewAsync("doc-1", confirmed.Document.Revision, "operation_preview", new SubmitRecognizedSourcePreviewRequestDto
        {
            PlanId = plan.Id, PlanSha256 = plan.PlanSha256, Measurement = measured, DisplayKind = "autocad_transient", DisplaySessionId = session, DisplayedAt = measured.MeasuredAt
        }, Ct);
        // Adoption presents the preview's id and hash together with the same display session that
        // showed it.
        var adopted = await client.AdoptRecognizedSourcePreviewAsync("doc-1", confirmed.Document.Revision, "operation_adopt", new AdoptRecognizedSourcePreviewRequestDto
        {
            PreviewId = preview.Id, PreviewSha256 = preview.PreviewSha256, DisplaySessionId = session, CurrentMeasurement = Probe(), UserConfirmed = true
        }, Ct);
        Assert.Equal(preview.Id, adopted.Adoption!.PreviewId);
        Assert.NotNull((await client.GetRecognizedSourcePreviewAsync("doc-1", new GetRecognizedSourcePreviewRequestDto { OperationId = "operation_adopt" }, Ct)).Adoption);
        // Adoption alone must not create a generation.
        Assert.Empty((await client.ListRecognizedSourceGenerationsAsync("doc-1", Ct)).Items);
        // The generation is prepared from the adoption's hash, with another current measurement.
        var generation = await client.PrepareRecognizedSourceGenerationAsync("doc-1", confirmed.Document.Revision, "operation_generation", new PrepareRecognizedSourceGenerationRequestDto
        {
            PreviewId = preview.Id, AdoptionSha256 = adopted.Adoption.AdoptionSha256, DisplaySessionId = session, CurrentMeasurement = Probe()
        }, Ct);
        Assert.Equal(generation.Generation.Id, (await client.GetRecognizedSourceGenerationAsync("doc-1", new GetRecognizedSourceGenerationRequestDto { OperationId = "operation_generation" }, Ct)).Generation.Id);
        Assert.Single((await client.ListRecognizedSourceGenerationsAsync("doc-1", Ct)).Items);
        // No run has happened, so the run list stays empty.
        Assert.Empty((await client.ListRecognitionRunsAsync("doc-1", Ct)).Items);
        Assert.Equal("recognition.not_found", (await Assert.ThrowsAsync<LocalRemoteException>(() =>
            client.GetRecognizedSourcePreviewAsync("doc-1", new GetRecognizedSourcePreviewRequestDto { PreviewId = "source_preview_missing" }, Ct))).Code);
        // Without a worker bundle the host must refuse the run as unavailable.
        var run = await Assert.ThrowsAsync<LocalRemoteException>(() => client.RunRecognitionAsync("doc-1", review.Document.Revision, "operation_run", new RunRecognitionRequestDto
        {
            CaptureArtifactId = stored.ArtifactId, ConfigurationJson = RecognitionRunDefaults.ConfigurationJson, TimeoutSeconds = 60, EnableOcr = true
        }, Ct));
        Assert.Equal("recognition.unavailable", run.Code);
        // Cancelling returns false because no run exists under this operation id.
        Assert.False(await client.CancelRecognitionAsync("doc-1", "operation_run", Ct));
    }

    /// <summary>
    /// Builds an edit that replaces line-1's text, checked against the given review revision.
    /// </summary>
    private static UpdateRecognitionReviewRequestDto Edit(long reviewRevision) => new()
    {
        RegionId = "region-1", MappingId = "mapping-1", ExpectedReviewRevision = reviewRevision, ChangedAt = DateTimeOffset.UtcNow,
        Change = new RecognitionReviewChangeDto { Kind = "edit", LineId = "line-1", Text = "楼层平面" }
    };

    /// <summary>
    /// Builds a flat box; Z is left at its default on both corners.
    /// </summary>
    private static CadBounds3Dto Box(double minX, double minY, double maxX, double maxY) => new()
    {
        Min = new CadVector3Dto { X = minX, Y = minY },
        Max = new CadVector3Dto { X = maxX, Y = maxY }
    };

    /// <summary>
    /// A capture of one line inside the window, with the ids and fingerprints the plug-in derives.
    /// </summary>
    private static CadRecognitionCaptureDto Capture()
    {
        // The member id is derived from the drawing identity and the object handle 2A.
        var member = new CadRecognitionCaptureMemberDto
        {
            MemberId = CadRecognitionCaptureValidation.MemberId(Drawing, "2A"),
            ObjectHandle = "2A", ObjectType = "Line", OwnerHandle = "1F", LayerName = "0", LayerVisible = true, Visible = true,
            LinetypeName = "Continuous", LayerLinetypeName = "Continuous", LinetypeScale = 1, Bounds = Box(1, 1, 9, 3),
            Geometry = new CadRecognitionGeometryDto
            {
                Kind = "line",
                Normal = new CadVector3Dto { Z = 1 },
                Vertices = [new CadRecognitionVertexDto { Point = new CadVector3Dto { X = 1, Y = 1 } }, new CadRecognitionVertexDto { Point = new CadVector3Dto { X = 9, Y = 3 } }]
            }
        };
        // This is set after all other member fields, since they are the input to the fingerprint.
        member.GeometryFingerprint = CadRecognitionCaptureValidation.MemberFingerprint(member);
        var capture = new CadRecognitionCaptureDto
        {
            ToolSha256 = HostRun.Sha("tool"), CaptureId = "capture-1", RegionId = "region-1", DrawingIdentity = Drawing,
            DrawingInstanceId = "instance-1", OwnerHandle = "1F", Window = Box(0, 0, 10, 4), Members = [member], CapturedAt = DateTimeOffset.UtcNow
        };
        // This is computed last, over the finished capture including its member fingerprints.
        capture.SourceFingerprint = CadRecognitionCaptureValidation.SourceFingerprint(capture);
        return capture;
    }
}
