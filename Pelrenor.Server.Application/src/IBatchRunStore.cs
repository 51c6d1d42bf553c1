/*
 * Defines how batch runs are stored: lookup by run id or idempotency key, filtered paging, and
 * saving.
 */
using Pelrenor.Server.Domain;

namespace Pelrenor.Server.Application;

public interface IBatchRunStore
{
    BatchRun? FindByRunId(string runId);
    BatchRun? FindByIdempotencyKey(string idempotencyKey);
    IReadOnlyList<BatchRun> List(string? tenantId, string? projectId, int limit, int offset);
    BatchRun Save(BatchRun run, string? idempotencyKey);
}
