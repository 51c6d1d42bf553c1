/*
 * Pairs a domain recognized-source generation with a request SHA-256 string.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record StoredRecognizedSourceGeneration(
    CadRecognizedSourceGeneration Generation,
    string RequestSha256);
