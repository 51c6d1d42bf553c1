/*
 * Defines the outcome states of a diagnostic check and the transport it uses to probe an endpoint:
 * name resolution, TCP connect, TLS negotiation and an HTTP request. Each probe has its own
 * timeout and can be cancelled.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using Pelrenor.Core.Translation;

namespace Pelrenor.Core.Diagnostics;

public enum DiagnosticStatus { Passed, Warning, Failed, Skipped }

public interface ITranslationDiagnosticTransport
{
    Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, TimeSpan timeout, CancellationToken cancellationToken);
    Task<TcpDiagnosticResult> ConnectTcpAsync(IPAddress address, int port, TimeSpan timeout, CancellationToken cancellationToken);
    Task<TlsDiagnosticResult> NegotiateTlsAsync(IPAddress address, string host, int port, TimeSpan timeout, CancellationToken cancellationToken);
    Task<HttpDiagnosticResult> SendHttpProbeAsync(Uri endpoint, TimeSpan timeout, CancellationToken cancellationToken);
}
