/*
 * States for update availability and for how a policy refresh ended.
 */
using System.Text.Json.Serialization;

namespace Pelrenor.Core.Updates;

public enum UpdateAvailability
{
    Available,
    GracePeriod,
    Blocked
}

public enum UpdatePolicyRefreshStatus
{
    Updated,
    Failed,
    Cancelled
}
