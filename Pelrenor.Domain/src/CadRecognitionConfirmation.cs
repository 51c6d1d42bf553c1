/*
 * Records which content version, review revision and text hash were confirmed.
 */
namespace Pelrenor.Domain;

public sealed record CadRecognitionConfirmation(
    long ContentVersion,
    long ReviewRevision,
    string TextSha256,
    DateTimeOffset ConfirmedAt,
    IReadOnlyList<string> AcknowledgedIssueIds);
