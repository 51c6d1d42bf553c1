/*
 * Registers the server's HTTP routes: two fixed informational endpoints and a batch-run group
 * whose handlers delegate to BatchRunService. Create maps the service result to 201 with a
 * Location path, or to 200 when the service reports the run already exists, and turns validation
 * exceptions into 400 error envelopes. List clamps paging values before querying, and get returns
 * 404 when the service finds nothing.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Pelrenor.Server.Application;

namespace Pelrenor.Server.Api;

public static class PelrenorServerApiEndpoints
{
    public static IEndpointRouteBuilder MapPelrenorServerApi(this IEndpointRouteBuilder app)
    {
        app.MapGet("/healthz", () => Results.Ok(new
        {
            status = "ok",
            service = "Pelrenor.Server.Api",
            contract_version = "0.1.0"
        }));

        app.MapGet("/api/v1/server-info", () => Results.Ok(new
        {
            service_name = "Pelrenor.Server.Api",
            api_version = "v1",
            capabilities = new[] { "batch_run_ingest", "batch_run_query", "manifest_review_index" }
        }));

        // Routes in this group share the prefix, so the POST and the list GET both answer at the
        // bare group path.
        var batchRuns = app.MapGroup("/api/v1/batch-runs");

        batchRuns.MapPost("", CreateBatchRun);
        batchRuns.MapGet("", ListBatchRuns);
        batchRuns.MapGet("/{runId}", GetBatchRun);

        return app;
    }

    private static Results<Created<CreateBatchRunResponse>, Ok<CreateBatchRunResponse>, BadRequest<ApiErrorResponse>> CreateBatchRun(
        CreateBatchRunRequest request,
        HttpContext httpContext,
        BatchRunService service)
    {
        try
        {
            // When the header is absent this yields null, which is passed to the service
            // unchanged; if it is repeated, only the first value is used.
            var idempotencyKey = httpContext.Request.Headers["Idempotency-Key"].FirstOrDefault();
            var result = service.Create(request, idempotencyKey);
            var response = new CreateBatchRunResponse(result.Response, result.Warnings);
            // A request the service reports as already existing gets 200 with no Location header,
            // so clients can tell a replay from a new creation.
            return result.AlreadyExists
                ? TypedResults.Ok(response)
                : TypedResults.Created($"/api/v1/batch-runs/{result.Response.RunId}", response);
        }
        catch (PelrenorValidationException ex)
        {
            // Only validation exceptions become 400 responses; any other exception propagates to
            // the application's global exception handler.
            return TypedResults.BadRequest(ApiErrorResponse.ContractValidation(ex));
        }
    }

    private static Ok<IReadOnlyList<BatchRunResponse>> ListBatchRuns(
        [FromQuery(Name = "tenant_id")] string tenantId,
        [FromQuery(Name = "project_id")] string projectId,
        [FromQuery(Name = "limit")] int? limit,
        [FromQuery(Name = "offset")] int? offset,
        BatchRunService service)
    {
        // Example: a missing limit gives 100, 0 becomes 1 and 900 becomes 500; a missing or
        // negative offset becomes 0.
        var boundedLimit = Math.Clamp(limit ?? 100, 1, 500);
        var boundedOffset = Math.Max(offset ?? 0, 0);
        return TypedResults.Ok(service.List(tenantId, projectId, boundedLimit, boundedOffset));
    }

    private static Results<Ok<BatchRunResponse>, NotFound<ApiErrorResponse>> GetBatchRun(string runId, BatchRunService service)
    {
        var response = service.Find(runId);
        return response is null
            ? TypedResults.NotFound(ApiErrorResponse.NotFound($"Batch run was not found: {runId}"))
            : TypedResults.Ok(response);
    }
}
