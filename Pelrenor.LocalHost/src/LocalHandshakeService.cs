using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pelrenor.Contracts.Local;

namespace Pelrenor.LocalHost;

/// <summary>
/// The host's build: the informational version of this assembly, as the client reads its own, so
/// both sides compare the same kind of string (and a launch manifest can name it).
/// </summary>
internal static class LocalHostBuild
{
    public static string Current { get; } =
        typeof(LocalHostBuild).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(LocalHostBuild).Assembly.GetName().Version?.ToString()
        ?? "1.0.0";
}

/// <summary>
/// Answers hello, the first request of every pipe session: the client must speak compatibility
/// revision 30 and carry a build of the host's major version. The reply names the host build, this
/// process's instance id and the largest frame the host reads.
/// </summary>
internal sealed class LocalHandshakeService
{
    private static readonly JsonSerializerOptions StrictJson = new(LocalJson.Options) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    public LocalHandshakeService()
    {
        HostInstanceId = "host_" + Guid.NewGuid().ToString("N");
    }

    public string HostBuild => LocalHostBuild.Current;

    public string HostInstanceId { get; }

    /// <summary>
    /// Returns false with an error reply when the hello is refused; the session then ends.
    /// </summary>
    public bool TryAccept(LocalRequestEnvelope request, out LocalResponseEnvelope response)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!string.Equals(request.Command, LocalCommands.Hello, StringComparison.Ordinal))
        {
            response = LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.HandshakeRequired, "The first request of a session must be hello.");
            return false;
        }

        HelloRequestDto? hello;
        try
        {
            hello = request.Payload.Deserialize<HelloRequestDto>(StrictJson);
        }
        catch (JsonException)
        {
            hello = null;
        }

        if (hello is null)
        {
            response = LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.RequestInvalid, "Hello payload is invalid.");
            return false;
        }

        if (hello.CompatibilityRevision != LocalProtocol.CompatibilityRevision)
        {
            response = LocalEnvelopeFactory.Error(
                request,
                LocalContractErrorCodes.CompatibilityMismatch,
                $"Host speaks compatibility revision {LocalProtocol.CompatibilityRevision}, client {hello.CompatibilityRevision}.");
            return false;
        }

        if (!LocalBuildCompatibility.TryGetMajor(hello.ClientBuild, out _))
        {
            response = LocalEnvelopeFactory.Error(request, LocalContractErrorCodes.BuildInvalid, "Client build is not a version.");
            return false;
        }

        if (!LocalBuildCompatibility.AreCompatible(hello.ClientBuild, HostBuild))
        {
            response = LocalEnvelopeFactory.Error(
                request,
                LocalContractErrorCodes.CompatibilityMismatch,
                $"Client build {hello.ClientBuild} does not match host build {HostBuild}.");
            return false;
        }

        response = LocalEnvelopeFactory.Result(request, new HelloResultDto
        {
            CompatibilityRevision = LocalProtocol.CompatibilityRevision,
            HostBuild = HostBuild,
            HostInstanceId = HostInstanceId,
            MaxFrameBytes = LocalProtocol.MaxFrameBytes
        });
        return true;
    }
}
