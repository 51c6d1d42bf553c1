/*
 * Keeps batch runs in process memory, keyed by run id, plus a second map from idempotency key to
 * run id. Save fills both maps, and key lookups go through the index to the run map. Nothing
 * survives a process restart.
 */
using System.Collections.Concurrent;
using Pelrenor.Server.Domain;

namespace Pelrenor.Server.Application;

public sealed class InMemoryBatchRunStore : IBatchRunStore
{
    private readonly ConcurrentDictionary<string, BatchRun> _runs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _idempotencyIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Only keyed saves take this lock, so checking the key, claiming it and storing the run happen
    /// as one step.
    /// </summary>
    private readonly object _lock = new();

    public BatchRun? FindByRunId(string runId)
    {
        return _runs.GetValueOrDefault(runId);
    }

    public BatchRun? FindByIdempotencyKey(string idempotencyKey)
    {
        if (!_idempotencyIndex.TryGetValue(idempotencyKey, out var runId))
        {
            return null;
        }

        return FindByRunId(runId);
    }

    public IReadOnlyList<BatchRun> List(string? tenantId, string? projectId, int limit, int offset)
    {
        // Blank filters match every run. Results are sorted newest first, then paged: offset 20
        // and limit 10 give the 21st to 30th newest.
        return _runs.Values
            .Where(run => string.IsNullOrWhiteSpace(tenantId) ||
                string.Equals(run.TenantId, tenantId, StringComparison.Ordinal))
            .Where(run => string.IsNullOrWhiteSpace(projectId) ||
                string.Equals(run.ProjectId, projectId, StringComparison.Ordinal))
            .OrderByDescending(run => run.CreatedAt)
            .Skip(offset)
            .Take(limit)
            .ToArray();
    }

    public BatchRun Save(BatchRun run, string? idempotencyKey)
    {
        if (string.IsNullOrWhiteSpace(idempotencyKey))
        {
            _runs[run.RunId] = run;
            return run;
        }

        lock (_lock)
        {
            if (_idempotencyIndex.TryAdd(idempotencyKey, run.RunId))
            {
                _runs[run.RunId] = run;
                return run;
            }

            // The key is already claimed, so the run stored under it is returned in place of the
            // incoming one.
            if (_idempotencyIndex.TryGetValue(idempotencyKey, out var existingRunId) &&
                _runs.TryGetValue(existingRunId, out var existingRun))
            {
                return existingRun;
            }

            _runs[run.RunId] = run;
            return run;
        }
    }
}
