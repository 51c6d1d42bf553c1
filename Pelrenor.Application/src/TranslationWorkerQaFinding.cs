/*
 * Immutable record for one quality-check finding as three plain strings: code, severity and
 * message.
 */
namespace Pelrenor.Application;

public sealed record TranslationWorkerQaFinding(string Code, string Severity, string Message);
