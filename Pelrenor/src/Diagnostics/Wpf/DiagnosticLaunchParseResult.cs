/*
 * Carries the outcome of parsing launch arguments: valid with options, or invalid with a message
 * and null options.
 */
namespace Pelrenor.Diagnostics.Wpf;

public sealed record DiagnosticLaunchParseResult(bool IsValid, DiagnosticLaunchOptions? Options, string ErrorMessage)
{
    public static DiagnosticLaunchParseResult Valid(DiagnosticLaunchOptions options) => new(true, options, string.Empty);

    public static DiagnosticLaunchParseResult Invalid(string message) => new(false, null, message);
}
