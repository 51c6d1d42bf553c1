/*
 * Reports how an attempt to start an operation ended, optionally with the current workspace
 * revision.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record OperationStartResult(
    OperationStartStatus Status,
    WorkspaceRevision? CurrentRevision = null);
