/*
 * Typed wrappers over LocalClient.ExecuteAsync, one per workspace command. Each method puts a
 * fixed command name, the caller's operation id, workspace id, expected revision and payload into
 * a LocalExecutionRequest, awaits ExecuteAsync with matching request and result types, and returns
 * only the result's Value. TranslateScopeAsync is the only method that forwards a progress
 * reporter; every other method passes null. CreateWorkspaceAsync and
 * GetCadWritebackOperationsAsync take no revision and always send 0.
 * RecordCadWritebackReceiptAsync takes a bare receipt and builds the request DTO itself. No method
 * catches exceptions, so anything thrown by ExecuteAsync reaches the caller unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pelrenor.Contracts.Local;

namespace Pelrenor.Client.Local;

/// <summary>
/// Typed helpers for the workspace command surface.
/// </summary>
public static class WorkspaceClientExtensions
{
    /// <summary>
    /// Sends "attach_cad_scope" with the caller's expected revision. Its request and result types
    /// are the create-workspace DTOs, so the returned value is typed as CreateWorkspaceResultDto.
    /// </summary>
    public static async Task<CreateWorkspaceResultDto> AttachCadScopeAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        long expectedRevision,
        CreateWorkspaceRequestDto request,
        CancellationToken cancellationToken)
    {
        // ConfigureAwait(false) lets the continuation run without resuming on the caller's
        // synchronization context. The method body does nothing after the await that needs that
        // context.
        var result = await client.ExecuteAsync<CreateWorkspaceRequestDto, CreateWorkspaceResultDto>(
            new LocalExecutionRequest<CreateWorkspaceRequestDto>
            {
                Command = "attach_cad_scope",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = expectedRevision,
                Payload = request
            },
            progress: null,
            cancellationToken).ConfigureAwait(false);

        // Only Value is handed back. Whatever else the ExecuteAsync result carries is dropped
        // here, so callers that need more must call ExecuteAsync directly.
        return result.Value;
    }

    /// <summary>
    /// Reads a workspace with "get_workspace". Even this read passes the caller's expected revision
    /// through, and the command string and revision travel in the envelope, not in the payload.
    /// </summary>
    public static async Task<GetWorkspaceResultDto> GetWorkspaceAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        long expectedRevision,
        GetWorkspaceRequestDto request,
        CancellationToken cancellationToken)
    {
        // An extension method can be called on a null reference. Without this guard, a null client
        // would fail later at the ExecuteAsync call with a NullReferenceException rather than an
        // ArgumentNullException naming the parameter.
        if (client is null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        var result = await client.ExecuteAsync<GetWorkspaceRequestDto, GetWorkspaceResultDto>(
            new LocalExecutionRequest<GetWorkspaceRequestDto>
            {
                Command = "get_workspace",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = expectedRevision,
                Payload = request
            },
            progress: null,
            cancellationToken).ConfigureAwait(false);

        return result.Value;
    }

    /// <summary>
    /// Sends "apply_candidate". The request DTO goes through as the payload, and the revision check
    /// belongs to the envelope, not to the DTO.
    /// </summary>
    public static async Task<ApplyCandidateResultDto> ApplyCandidateAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        long expectedRevision,
        ApplyCandidateRequestDto request,
        CancellationToken cancellationToken)
    {
        if (client is null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        // Request and result types are given explicitly because ExecuteAsync cannot infer the
        // result type from the arguments.
        var result = await client.ExecuteAsync<ApplyCandidateRequestDto, ApplyCandidateResultDto>(
            new LocalExecutionRequest<ApplyCandidateRequestDto>
            {
                Command = "apply_candidate",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = expectedRevision,
                Payload = request
            },
            progress: null,
            cancellationToken).ConfigureAwait(false);

        return result.Value;
    }

    /// <summary>
    /// Sends "set_review_decision". The result type is ReviewMutationResultDto, which
    /// SetProtectionAsync returns as well.
    /// </summary>
    public static async Task<ReviewMutationResultDto> SetReviewDecisionAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        long expectedRevision,
        SetReviewDecisionRequestDto request,
        CancellationToken cancellationToken)
    {
        if (client is null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        var result = await client.ExecuteAsync<SetReviewDecisionRequestDto, ReviewMutationResultDto>(
            new LocalExecutionRequest<SetReviewDecisionRequestDto>
            {
                Command = "set_review_decision",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = expectedRevision,
                Payload = request
            },
            progress: null,
            cancellationToken).ConfigureAwait(false);

        return result.Value;
    }

    /// <summary>
    /// Sends "set_protection". It shares ReviewMutationResultDto with SetReviewDecisionAsync, so
    /// both mutations hand back the same shape of result.
    /// </summary>
    public static async Task<ReviewMutationResultDto> SetProtectionAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        long expectedRevision,
        SetProtectionRequestDto request,
        CancellationToken cancellationToken)
    {
        if (client is null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        var result = await client.ExecuteAsync<SetProtectionRequestDto, ReviewMutationResultDto>(
            new LocalExecutionRequest<SetProtectionRequestDto>
            {
                Command = "set_protection",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = expectedRevision,
                Payload = request
            },
            progress: null,
            cancellationToken).ConfigureAwait(false);

        return result.Value;
    }

    /// <summary>
    /// Sends "create_workspace". There is no expectedRevision parameter because the request always
    /// carries revision 0.
    /// </summary>
    public static async Task<CreateWorkspaceResultDto> CreateWorkspaceAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        CreateWorkspaceRequestDto request,
        CancellationToken cancellationToken)
    {
        if (client is null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        // ExpectedRevision is fixed at 0 here, so callers cannot pass a revision for creation;
        // every call sends the same value.
        var result = await client.ExecuteAsync<CreateWorkspaceRequestDto, CreateWorkspaceResultDto>(
            new LocalExecutionRequest<CreateWorkspaceRequestDto>
            {
                Command = "create_workspace",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = 0,
                Payload = request
            },
            progress: null,
            cancellationToken).ConfigureAwait(false);

        return result.Value;
    }

    /// <summary>
    /// The only wrapper that accepts a progress reporter. Progress may be null, and then it is
    /// passed to ExecuteAsync as null, the same as in every other method.
    /// </summary>
    public static async Task<TranslateScopeResultDto> TranslateScopeAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        long expectedRevision,
        TranslateScopeRequestDto request,
        IProgress<LocalProgressEvent>? progress,
        CancellationToken cancellationToken)
    {
        if (client is null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        // The progress reporter is forwarded unchanged. Which progress events reach it, and on
        // which thread, is decided by ExecuteAsync.
        var result = await client.ExecuteAsync<TranslateScopeRequestDto, TranslateScopeResultDto>(
            new LocalExecutionRequest<TranslateScopeRequestDto>
            {
                Command = "translate_scope",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = expectedRevision,
                Payload = request
            },
            progress,
            cancellationToken).ConfigureAwait(false);

        return result.Value;
    }

    /// <summary>
    /// Sends "analyze_cad_grouping" with the caller's expected revision and returns the grouping
    /// analysis DTO.
    /// </summary>
    public static async Task<AnalyzeCadGroupingResultDto> AnalyzeCadGroupingAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        long expectedRevision,
        AnalyzeCadGroupingRequestDto request,
        CancellationToken cancellationToken)
    {
        if (client is null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        var result = await client.ExecuteAsync<AnalyzeCadGroupingRequestDto, AnalyzeCadGroupingResultDto>(
            new LocalExecutionRequest<AnalyzeCadGroupingRequestDto>
            {
                Command = "analyze_cad_grouping",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = expectedRevision,
                Payload = request
            },
            progress: null,
            cancellationToken).ConfigureAwait(false);

        return result.Value;
    }

    /// <summary>
    /// Sends "build_cad_layout_candidates". Its result type is separate from the analysis and
    /// evaluation results around it.
    /// </summary>
    public static async Task<BuildCadLayoutCandidatesResultDto> BuildCadLayoutCandidatesAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        long expectedRevision,
        BuildCadLayoutCandidatesRequestDto request,
        CancellationToken cancellationToken)
    {
        if (client is null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        var result = await client.ExecuteAsync<BuildCadLayoutCandidatesRequestDto, BuildCadLayoutCandidatesResultDto>(
            new LocalExecutionRequest<BuildCadLayoutCandidatesRequestDto>
            {
                Command = "build_cad_layout_candidates",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = expectedRevision,
                Payload = request
            },
            progress: null,
            cancellationToken).ConfigureAwait(false);

        return result.Value;
    }

    /// <summary>
    /// Sends "evaluate_cad_layout" with the caller's expected revision and returns the evaluation
    /// DTO.
    /// </summary>
    public static async Task<EvaluateCadLayoutResultDto> EvaluateCadLayoutAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        long expectedRevision,
        EvaluateCadLayoutRequestDto request,
        CancellationToken cancellationToken)
    {
        if (client is null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        var result = await client.ExecuteAsync<EvaluateCadLayoutRequestDto, EvaluateCadLayoutResultDto>(
            new LocalExecutionRequest<EvaluateCadLayoutRequestDto>
            {
                Command = "evaluate_cad_layout",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = expectedRevision,
                Payload = request
            },
            progress: null,
            cancellationToken).ConfigureAwait(false);

        return result.Value;
    }

    /// <summary>
    /// Sends "build_cad_writeback_plan". Unlike the other methods, its return type
    /// CadWritebackPlanDto has no Result suffix; it is whatever Value holds.
    /// </summary>
    public static async Task<CadWritebackPlanDto> BuildCadWritebackPlanAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        long expectedRevision,
        BuildCadWritebackPlanRequestDto request,
        CancellationToken cancellationToken)
    {
        if (client is null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        var result = await client.ExecuteAsync<BuildCadWritebackPlanRequestDto, CadWritebackPlanDto>(
            new LocalExecutionRequest<BuildCadWritebackPlanRequestDto>
            {
                Command = "build_cad_writeback_plan",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = expectedRevision,
                Payload = request
            },
            progress: null,
            cancellationToken).ConfigureAwait(false);

        return result.Value;
    }

    /// <summary>
    /// Takes a CadWritebackReceiptDto instead of a request DTO. The receipt is wrapped into
    /// RecordCadWritebackReceiptRequestDto before sending, so the caller never builds the envelope
    /// payload itself.
    /// </summary>
    public static async Task<RecordCadWritebackReceiptResultDto> RecordCadWritebackReceiptAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        long expectedRevision,
        CadWritebackReceiptDto receipt,
        CancellationToken cancellationToken)
    {
        if (client is null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        // The generic request type is the wrapper DTO, not the receipt type, because the payload
        // built below is the wrapper.
        var result = await client.ExecuteAsync<RecordCadWritebackReceiptRequestDto, RecordCadWritebackReceiptResultDto>(
            new LocalExecutionRequest<RecordCadWritebackReceiptRequestDto>
            {
                Command = "record_cad_writeback_receipt",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = expectedRevision,
                Payload = new RecordCadWritebackReceiptRequestDto { Receipt = receipt }
            },
            progress: null,
            cancellationToken).ConfigureAwait(false);

        return result.Value;
    }

    /// <summary>
    /// Sends "get_cad_writeback_operations". Like CreateWorkspaceAsync, it has no revision
    /// parameter and always sends 0.
    /// </summary>
    public static async Task<GetCadWritebackOperationsResultDto> GetCadWritebackOperationsAsync(
        this LocalClient client,
        string operationId,
        string workspaceId,
        GetCadWritebackOperationsRequestDto request,
        CancellationToken cancellationToken)
    {
        if (client is null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        // Apart from the fixed revision, the envelope is built the same way as in the other
        // wrappers: command, operation id, workspace id and the caller's request DTO as payload.
        var result = await client.ExecuteAsync<GetCadWritebackOperationsRequestDto, GetCadWritebackOperationsResultDto>(
            new LocalExecutionRequest<GetCadWritebackOperationsRequestDto>
            {
                Command = "get_cad_writeback_operations",
                OperationId = operationId,
                WorkspaceId = workspaceId,
                ExpectedRevision = 0,
                Payload = request
            },
            progress: null,
            cancellationToken).ConfigureAwait(false);

        // As in every wrapper, only Value leaves the method.
        return result.Value;
    }
}
