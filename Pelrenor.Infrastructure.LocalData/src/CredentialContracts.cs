/*
 * Results returned by the credential vault, giving a name's existence and the store revision.
 */
namespace Pelrenor.Infrastructure.LocalData;

public sealed record CredentialPresence(
    string Name,
    bool Exists,
    long Revision);

public sealed record CredentialMutationResult(
    CredentialMutationStatus Status,
    string Name,
    bool Exists,
    long Revision);
