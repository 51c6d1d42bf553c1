using System.Text.Json;
using Pelrenor.Application;
using Pelrenor.Contracts.Local;
using Pelrenor.Domain;
using Pelrenor.Infrastructure.LocalData;

namespace Pelrenor.LocalHost;

/// <summary>
/// Routes a validated request to its handler: recognition commands to the recognition service,
/// data commands to the data service, and each workspace command to its use case, mapping the
/// payload to the use case's command and its result back to the wire. A payload the domain refuses
/// is answered with the command's invalid-input code.
/// </summary>
internal sealed class LocalRequestDispatcher
{
    private readonly CreateWorkspaceHandler _createWorkspace;
    private readonly TranslateScopeHandler _translateScope;
    private readonly GetOperationStatusHandler _getOperationStatus;
    private readonly LocalDataCommandService _data;
    private readonly LocalTranslationContextService _translationContext;
    private readonly BuildCadWritebackPlanHandler _buildCadWritebackPlan;
    private readonly RecordCadWritebackReceiptHandler _recordCadWritebackReceipt;
    private readonly AnalyzeCadGroupingHandler _analyzeCadGrouping;
    private readonly BuildCadLayoutCandidatesHandler _buildCadLayoutCandidates;
    private readonly EvaluateCadLayoutHandler _evaluateCadLayout;
    private readonly GetWorkspaceHandler _getWorkspace;
    private readonly ApplyCandidateHandler _applyCandidate;
    private readonly SetReviewDecisionHandler _setReviewDecision;
    private readonly SetProtectionHandler _setProtection;
    private readonly AttachCadScopeHandler _attachCadScope;
    private readonly GetCadWritebackOperationsHandler _getCadWritebackOperations;
    private readonly LocalRecognitionCommandService _recognition;

    public LocalRequestDispatcher(
        CreateWorkspaceHandler createWorkspace,
        TranslateScopeHandler translateScope,
        GetOperationStatusHandler getOperationStatus,
        LocalDataCommandService data,
        LocalTranslationContextService translationContext,
        BuildCadWritebackPlanHandler buildCadWritebackPlan,
        RecordCadWritebackReceiptHandler recordCadWritebackReceipt,
        AnalyzeCadGroupingHandler analyzeCadGrouping,
        BuildCadLayoutCandidatesHandler buildCadLayoutCandidates,
        EvaluateCadLayoutHandler evaluateCadLayout,
        GetWorkspaceHandler getWorkspace,
        ApplyCandidateHandler applyCandidate,
        SetReviewDecisionHandler setReviewDecision,
        SetProtectionHandler setProtection,
        AttachCadScopeHandler attachCadScope,
        GetCadWritebackOperationsHandler getCadWritebackOperations,
        LocalRecognitionCommandService recognition)
    {
        _createWorkspace = createWorkspace ?? throw new ArgumentNullException(nameof(createWorkspace));
        _translateScope = translateScope ?? throw new ArgumentNullException(nameof(translateScope));
        _getOperationStatus = getOperationStatus ?? throw new ArgumentNullException(nameof(getOperationStatus));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _translationContext = translationContext ?? throw new ArgumentNullException(nameof(translationContext));
        _buildCadWritebackPlan = buildCadWritebackPlan ?? throw new ArgumentNullException(nameof(buildCadWritebackPlan));
        _recordCadWritebackReceipt = recordCadWritebackReceipt ?? throw new ArgumentNullException(nameof(recordCadWritebackReceipt));
        _analyzeCadGrouping = analyzeCadGrouping ?? throw new ArgumentNullException(nameof(analyzeCadGrouping));
        _buildCadLayoutCandidates = buildCadLayoutCandidates ?? throw new ArgumentNullException(nameof(buildCadLayoutCandidates));
        _evaluateCadLayout = evaluateCadLayout ?? throw new ArgumentNullException(nameof(evaluateCadLayout));
        _getWorkspace = getWorkspace ?? throw new ArgumentNullException(nameof(getWorkspace));
        _applyCandidate = applyCandidate ?? throw new ArgumentNullException(nameof(applyCandidate));
        _setReviewDecision = setReviewDecision ?? throw new ArgumentNullException(nameof(setReviewDecision));
        _setProtection = setProtection ?? throw new ArgumentNullException(nameof(setProtection));
        _attachCadScope = attachCadScope ?? throw new ArgumentNullException(nameof(attachCadScope));
        _getCadWritebackOperations = getCadWritebackOperations ?? throw new ArgumentNullException(nameof(getCadWritebackOperations));
        _recognition = recognition ?? throw new ArgumentNullException(nameof(recognition));
    }

    /// <summary>
    /// The order matters: a command that both services claim goes to recognition. Everything else
    /// falls to the workspace switch, which answers unknown commands with CommandUnknown.
    /// </summary>
    public Task<LocalResponseEnvelope> DispatchAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        // This method is not async, so a null request throws to the caller instead of faulting the
        // returned task.
        ArgumentNullException.ThrowIfNull(request);
        if (_recognition.CanHandle(request.Command))
        {
            return _recognition.DispatchAsync(request, token);
        }

        if (_data.CanHandle(request.Command))
        {
            return _data.DispatchAsync(request, token);
        }

        return DispatchWorkspaceAsync(request, token);
    }

    private async Task<LocalResponseEnvelope> DispatchWorkspaceAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        // The code is chosen before the try so that the catch can answer a malformed payload with
        // the command's own invalid-input code. Commands not listed use RequestInvalid.
        var invalidCode = request.Command switch
        {
            LocalCommands.ApplyCandidate => LocalContractErrorCodes.CandidateInvalid,
            LocalCommands.SetReviewDecision => LocalContractErrorCodes.ReviewDecisionInvalid,
            LocalCommands.SetProtection => LocalContractErrorCodes.ProtectionInvalid,
            LocalCommands.AnalyzeCadGrouping => LocalContractErrorCodes.GroupingInvalid,
            LocalCommands.BuildCadLayoutCandidates or LocalCommands.EvaluateCadLayout => LocalContractErrorCodes.LayoutInvalid,
            _ => LocalContractErrorCodes.RequestInvalid
        };
        try
        {
            switch (request.Command)
            {
                case LocalCommands.CreateWorkspace:
                {
                    var input = Read<CreateWorkspaceRequestDto>(request);
                    // The workspace id is taken from the envelope scope, not from the payload.
                    var command = new CreateWorkspaceCommand(
                        WorkspaceId.Parse(request.Scope.Id),
                        WorkspaceContractMapper.Document(input.CadDocument),
                        WorkspaceContractMapper.Units(input.Units));
                    return Reply(request, await _createWorkspace.HandleAsync(command, token).ConfigureAwait(false), Created);
                }
                case LocalCommands.AttachCadScope:
                {
                    // This reads the same payload type as CreateWorkspace and answers with the
                    // same result shape. The expected revision comes from the envelope.
                    var input = Read<CreateWorkspaceRequestDto>(request);
                    var command = new AttachCadScopeCommand(
                        WorkspaceId.Parse(request.Scope.Id),
                        WorkspaceRevision.From(request.ExpectedRevision),
                        WorkspaceContractMapper.Document(input.CadDocument),
                        WorkspaceContractMapper.Units(input.Units));
                    return Reply(request, await _attachCadScope.HandleAsync(command, token).ConfigureAwait(false), Created);
                }
                case LocalCommands.GetWorkspace:
                {
                    var input = Read<GetWorkspaceRequestDto>(request);
                    // A failure while mapping the scope is rethrown as ScopeException and answered
                    // as ScopeInvalid, not with the command's invalid-input code.
                    var scope = Scope(request, input.ScopeId, input.CreatedFrom, input.ExplicitUnitIds);
                    return Reply(
                        request,
                        await _getWorkspace.HandleAsync(new GetWorkspaceCommand(scope), token).ConfigureAwait(false),
                        WorkspaceContractMapper.Workspace);
                }
                case LocalCommands.ApplyCandidate:
                {
                    var input = Read<ApplyCandidateRequestDto>(request);
                    var scope = Scope(request, input.ScopeId, input.CreatedFrom, input.ExplicitUnitIds);
                    // A null candidate id stays null instead of being parsed.
                    var command = new ApplyCandidateCommand(
                        OperationId.Parse(request.OperationId),
                        scope,
                        input.Selections.Select(selection => new ApplyCandidateSelection(
                            UnitId.Parse(selection.UnitId),
                            selection.CandidateId is null ? null : CandidateId.Parse(selection.CandidateId),
                            selection.ManualCandidateId is null ? null : CandidateId.Parse(selection.ManualCandidateId),
                            selection.TargetText,
                            selection.TargetLanguage)).ToArray());
                    return Reply(request, await _applyCandidate.HandleAsync(command, token).ConfigureAwait(false), result =>
                    {
                        var mutation = WorkspaceContractMapper.Mutation(result);
                        return new ApplyCandidateResultDto { Revision = mutation.Revision, States = mutation.States, History = mutation.History };
                    });
                }
                case LocalCommands.SetReviewDecision:
                {
                    var input = Read<SetReviewDecisionRequestDto>(request);
                    var scope = Scope(request, input.ScopeId, input.CreatedFrom, input.ExplicitUnitIds);
                    var command = new SetReviewDecisionCommand(
                        OperationId.Parse(request.OperationId),
                        scope,
                        input.Selections.Select(selection => new ReviewDecisionSelection(
                            UnitId.Parse(selection.UnitId),
                            WorkspaceContractMapper.Enum<ReviewDecision>(selection.Decision),
                            selection.Reason)).ToArray());
                    return Reply(request, await _setReviewDecision.HandleAsync(command, token).ConfigureAwait(false), WorkspaceContractMapper.Mutation);
                }
                case LocalCommands.SetProtection:
                {
                    var input = Read<SetProtectionRequestDto>(request);
                    var scope = Scope(request, input.ScopeId, input.CreatedFrom, input.ExplicitUnitIds);
                    var command = new SetProtectionCommand(
                        OperationId.Parse(request.OperationId),
                        scope,
                        input.Selections.Select(selection => new ProtectionSelection(
                            UnitId.Parse(selection.UnitId),
                            WorkspaceContractMapper.Enum<ProtectionPolicy>(selection.Protection))).ToArray());
                    return Reply(request, await _setProtection.HandleAsync(command, token).ConfigureAwait(false), WorkspaceContractMapper.Mutation);
                }
                case LocalCommands.TranslateScope:
                    // Translation has its own handling of knowledge errors, so it runs in a
                    // separate method.
                    return await TranslateAsync(request, token).ConfigureAwait(false);
                case LocalCommands.GetOperationStatus:
                {
                    // The payload must be empty. Both ids come from the envelope.
                    Read<EmptyLocalRequestDto>(request);
                    var command = new GetOperationStatusCommand(OperationId.Parse(request.OperationId), WorkspaceId.Parse(request.Scope.Id));
                    return Reply(request, await _getOperationStatus.HandleAsync(command, token).ConfigureAwait(false), WorkspaceContractMapper.Operation);
                }
                case LocalCommands.AnalyzeCadGrouping:
                {
                    var input = Read<AnalyzeCadGroupingRequestDto>(request);
                    var command = new AnalyzeCadGroupingCommand(
                        Scope(request, input.ScopeId, input.CreatedFrom, input.ExplicitUnitIds),
                        input.SourceLanguage,
                        input.AutoMergeThreshold,
                        input.Overrides.Select(WorkspaceContractMapper.Override).ToArray());
                    return Reply(request, await _analyzeCadGrouping.HandleAsync(command, token).ConfigureAwait(false), WorkspaceContractMapper.Grouping);
                }
                case LocalCommands.BuildCadLayoutCandidates:
                {
                    // The selections name the scope's units in order.
                    var input = Read<BuildCadLayoutCandidatesRequestDto>(request);
                    var command = new BuildCadLayoutCandidatesCommand(
                        Scope(request, input.ScopeId, input.CreatedFrom, input.Selections.Select(static selection => selection.UnitId)),
                        input.Selections.Select(selection => new CadLayoutTranslationSelection(
                            UnitId.Parse(selection.UnitId),
                            CandidateId.Parse(selection.TranslationCandidateId))).ToArray());
                    return Reply(request, await _buildCadLayoutCandidates.HandleAsync(command, token).ConfigureAwait(false), WorkspaceContractMapper.LayoutCandidates);
                }
                case LocalCommands.EvaluateCadLayout:
                {
                    var input = Read<EvaluateCadLayoutRequestDto>(request);
                    var command = new EvaluateCadLayoutCommand(
                        Scope(request, input.ScopeId, input.CreatedFrom, input.Items.Select(static item => item.UnitId)),
                        input.Items.Select(WorkspaceContractMapper.ProbeSet).ToArray());
                    return Reply(request, await _evaluateCadLayout.HandleAsync(command, token).ConfigureAwait(false), WorkspaceContractMapper.LayoutEvaluation);
                }
                case LocalCommands.BuildCadWritebackPlan:
                {
                    // The adoptions name the scope's units in order.
                    var input = Read<BuildCadWritebackPlanRequestDto>(request);
                    var command = new BuildCadWritebackPlanCommand(
                        OperationId.Parse(request.OperationId),
                        Scope(request, input.ScopeId, input.CreatedFrom, input.Adoptions.Select(static adoption => adoption.UnitId)),
                        input.LayoutEvidence.Select(WorkspaceContractMapper.ProbeSet).ToArray(),
                        input.Adoptions.Select(adoption => new CadLayoutAdoption(
                            UnitId.Parse(adoption.UnitId),
                            CandidateId.Parse(adoption.TranslationCandidateId),
                            adoption.LayoutCandidateId,
                            WorkspaceContractMapper.Enum<CadLayoutAdoptionSource>(adoption.Source))).ToArray(),
                        input.Mode,
                        input.TargetLanguage,
                        input.TargetLayer,
                        input.DeliveryPolicy);
                    return Reply(request, await _buildCadWritebackPlan.HandleAsync(command, token).ConfigureAwait(false), WorkspaceContractMapper.Plan);
                }
                case LocalCommands.RecordCadWritebackReceipt:
                {
                    var input = Read<RecordCadWritebackReceiptRequestDto>(request);
                    var command = new RecordCadWritebackReceiptCommand(
                        WorkspaceId.Parse(request.Scope.Id),
                        WorkspaceRevision.From(request.ExpectedRevision),
                        WorkspaceContractMapper.Receipt(input.Receipt));
                    return Reply(request, await _recordCadWritebackReceipt.HandleAsync(command, token).ConfigureAwait(false), result => new RecordCadWritebackReceiptResultDto
                    {
                        Revision = result.Revision.Value,
                        AppliedCount = result.AppliedCount,
                        SkippedCount = result.SkippedCount,
                        FailedCount = result.FailedCount
                    });
                }
                case LocalCommands.GetCadWritebackOperations:
                {
                    var input = Read<GetCadWritebackOperationsRequestDto>(request);
                    var command = new GetCadWritebackOperationsCommand(
                        WorkspaceId.Parse(request.Scope.Id),
                        input.ExplicitUnitIds.Select(UnitId.Parse).ToArray());
                    return Reply(request, await _getCadWritebackOperations.HandleAsync(command, token).ConfigureAwait(false), result => new GetCadWritebackOperationsResultDto
                    {
                        Revision = result.Revision.Value,
                        Operations = result.Operations.Select(operation => new CadWritebackOperationDto
                        {
                            Plan = WorkspaceContractMapper.Plan(operation.Plan),
                            Receipt = WorkspaceContractMapper.Receipt(operation.Receipt)
                        }).ToList()
                    });
                }
                default:
                    // Reached for any command that neither service claimed.
                    return LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.CommandUnknown, "Command is unknown.");
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return LocalEnvelopeFactory.Canceled(request);
        }
        catch (ScopeException exception)
        {
            return LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.ScopeInvalid, exception.Message);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return LocalEnvelopeFactory.Error(request, invalidCode, exception.Message);
        }
    }

    /// <summary>
    /// Languages, domain and knowledge snapshot are completed from the host's settings and
    /// knowledge before the use case runs; progress reaches the client through the coordinator.
    /// </summary>
    private async Task<LocalResponseEnvelope> TranslateAsync(LocalRequestEnvelope request, CancellationToken token)
    {
        var input = Read<TranslateScopeRequestDto>(request);
        var scope = Scope(request, input.ScopeId, input.CreatedFrom, input.ExplicitUnitIds);
        // Shortening constraints are parsed before the context is resolved, so a bad unit or
        // candidate id fails without any knowledge lookup.
        var shortening = input.ShorteningConstraints.Select(constraint => new TranslationShorteningRequest(
            UnitId.Parse(constraint.UnitId),
            CandidateId.Parse(constraint.ReferenceCandidateId),
            constraint.MaxLengthRatio,
            constraint.MaxLineCount)).ToArray();
        LocalTranslationContext context;
        // Knowledge errors are caught only around the context lookup. DispatchWorkspaceAsync has
        // no catch for them, so without this they would propagate.
        try
        {
            context = await _translationContext.ResolveAsync(
                input.SourceLanguage,
                input.TargetLanguage,
                input.Domain,
                input.KnowledgeSnapshotId,
                token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.KnowledgeNotFound, "The knowledge snapshot does not exist.");
        }
        catch (Exception exception) when (exception is LocalDataFormatException or LocalDataIntegrityException)
        {
            return LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.LocalDataInvalid, exception.Message);
        }

        // Languages and domain come from the resolved context, not from the input. The command
        // takes the target language before the source.
        var command = new TranslateScopeCommand(
            OperationId.Parse(request.OperationId),
            scope,
            context.TargetLanguage,
            context.SourceLanguage,
            context.Domain,
            input.Intent,
            KnowledgeSnapshot: context.KnowledgeSnapshot,
            ShorteningConstraints: shortening);
        return Reply(request, await _translateScope.HandleAsync(command, token).ConfigureAwait(false), WorkspaceContractMapper.Translation);
    }

    private static CreateWorkspaceResultDto Created(CreateWorkspaceResult result) => new()
    {
        Revision = result.Revision.Value,
        UnitCount = result.UnitCount
    };

    private static OperationScope Scope(LocalRequestEnvelope request, string scopeId, string createdFrom, IEnumerable<string> unitIds)
    {
        try
        {
            return WorkspaceContractMapper.Scope(request, scopeId, createdFrom, unitIds);
        }
        catch (ArgumentException exception)
        {
            throw new ScopeException(exception.Message);
        }
    }

    private static T Read<T>(LocalRequestEnvelope request) => LocalRecognitionCommandService.Read<T>(request);

    /// <summary>
    /// Cancellation is checked before success, so a canceled result is answered as canceled
    /// whatever its error. On success the value is assumed to be present.
    /// </summary>
    private static LocalResponseEnvelope Reply<TValue, TDto>(
        LocalRequestEnvelope request,
        ApplicationResult<TValue> result,
        Func<TValue, TDto> map)
    {
        if (result.IsCanceled)
        {
            return LocalEnvelopeFactory.Canceled(request);
        }

        if (!result.IsSuccess)
        {
            var error = result.Error!;
            // The error's code, message, retry flag and current revision are passed through
            // unchanged.
            return LocalEnvelopeFactory.Error(request, error.Code, error.Message, error.Retryable, error.CurrentRevision);
        }

        return LocalEnvelopeFactory.Result(request, map(result.Value!));
    }

    /// <summary>
    /// This derives from Exception only, so the ArgumentException filter in DispatchWorkspaceAsync
    /// does not take it.
    /// </summary>
    private sealed class ScopeException(string message) : Exception(message);
}
