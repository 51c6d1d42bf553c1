/*
 * Defines the response records the API serializes: a create result that pairs a batch run with
 * warnings, and an error envelope. The envelope's Code, Message, per-field Details and optional
 * RequestId describe a failure.
 */
using System.Reflection;
using Pelrenor.Server.Application;

namespace Pelrenor.Server.Api;

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record CreateBatchRunResponse(
    BatchRunResponse BatchRun,
    IReadOnlyList<string> Warnings);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ApiErrorResponse(ApiError Error)
{
    /// <summary>
    /// Each validation failure's Field and Reason becomes one detail, and the exception's RequestId
    /// is carried over so clients can match the error to their request.
    /// </summary>
    public static ApiErrorResponse ContractValidation(PelrenorValidationException error) =>
        new(new ApiError(
            "TW_CONTRACT_VALIDATION_FAILED",
            error.Message,
            error.Failures.Select(failure => new ApiErrorDetail(failure.Field, failure.Reason)).ToArray(),
            error.RequestId));

    /// <summary>
    /// Not-found errors carry no field details and no request id.
    /// </summary>
    public static ApiErrorResponse NotFound(string message) =>
        new(new ApiError("TW_NOT_FOUND", message, Array.Empty<ApiErrorDetail>(), null));
}

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ApiError(
    string Code,
    string Message,
    IReadOnlyList<ApiErrorDetail> Details,
    string? RequestId);

[Obfuscation(Feature = "renaming", Exclude = true)]
public sealed record ApiErrorDetail(string Field, string Reason);
