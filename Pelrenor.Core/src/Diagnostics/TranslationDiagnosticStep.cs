using System.Net;
using System.Net.Security;
using System.Security.Authentication;

namespace Pelrenor.Core.Diagnostics;

/// <summary>
/// One stage's outcome in a diagnostic run; Stage is the row key and may repeat.
/// </summary>
public sealed record TranslationDiagnosticStep(
    string Stage,
    string Name,
    DiagnosticStatus Status,
    string Code,
    string Summary,
    string Detail,
    long DurationMilliseconds = 0);

/// <summary>
/// Result of a TLS handshake probe: what was negotiated and what the certificate check said.
/// </summary>
public sealed record TlsDiagnosticResult(
    IPAddress Address,
    int Port,
    SslProtocols Protocol,
    string CipherSuite,
    string CertificateSubject,
    string CertificateIssuer,
    DateTimeOffset? CertificateNotAfter,
    string CertificateThumbprint,
    SslPolicyErrors PolicyErrors,
    long DurationMilliseconds);

/// <summary>
/// Result of an HTTP probe; Server and Via carry the answering server or proxy when they tell.
/// </summary>
public sealed record HttpDiagnosticResult(
    Uri Endpoint,
    int StatusCode,
    string ReasonPhrase,
    string Server,
    string Via,
    long DurationMilliseconds);
