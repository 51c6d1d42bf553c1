/*
 * Holds compile-time string constants naming client-side local execution failures; each value
 * shares the "client." prefix and is compared as an ordinary string.
 */
namespace Pelrenor.Client.Local;

/// <summary>
/// Client-local execution failure codes.
/// </summary>
public static class LocalClientErrorCodes
{
    public const string HostUnavailable = "client.host_unavailable";
    public const string TransportDisconnected = "client.transport_disconnected";
    public const string EventSequenceInvalid = "client.event_sequence_invalid";
    public const string HostBuildMismatch = "client.host_build_mismatch";
    public const string ResultInvalid = "client.result_invalid";
}
