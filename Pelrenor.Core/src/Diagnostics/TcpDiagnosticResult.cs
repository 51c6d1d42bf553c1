using System.Net;

namespace Pelrenor.Core.Diagnostics;

/// <summary>
/// Result of a TCP diagnostic probe.
/// </summary>
public sealed record TcpDiagnosticResult(IPAddress Address, int Port, long DurationMilliseconds);
