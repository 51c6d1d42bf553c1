using Pelrenor.Application;

namespace Pelrenor.Infrastructure.LocalStore;

public sealed partial class SqliteLocalStore : IWorkspaceStore, IOperationLedger
{
    private sealed partial record StoredMetrics;
}
