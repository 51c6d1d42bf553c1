/*
 * Defines the receipt for one adapter transaction attempt and checks it against the plan,
 * generation and preview it claims to come from. Validate first runs the checks shared by every
 * outcome: identity, source facts and the receipt's own hash. It then branches on Outcome. A
 * "committed" receipt needs one new target per plan row, in row order. A "failed" or "canceled"
 * receipt needs no targets, an unchanged entity count and a matching error code. ComputeHash feeds
 * fields into SourcePreviewCanonical in a fixed order, so a stored ReceiptSha256 matches only
 * while every hashed field is unchanged.
 */
namespace Pelrenor.Domain;

/// <summary>
/// The exact row/target receipt produced by one adapter transaction attempt.
/// </summary>
public sealed record CadRecognizedSourceReceipt(
    string GenerationId,
    string GenerationSha256,
    string PlanId,
    string PlanSha256,
    string DrawingIdentity,
    string DrawingInstanceId,
    long ActivationEpoch,
    string Outcome,
    string SourceFingerprintBefore,
    string SourceFingerprintAfter,
    int EntityCountBefore,
    int EntityCountAfter,
    DateTimeOffset CompletedAt,
    string? ErrorCode,
    IReadOnlyList<CadRecognizedSourceTarget> Targets,
    string ReceiptSha256)
{
    /// <summary>
    /// Validates a committed target set or a non-writing transaction outcome.
    /// </summary>
    public static void Validate(
        CadRecognizedSourcePlan plan,
        CadRecognizedSourceGeneration generation,
        CadRecognizedSourcePreview preview,
        CadRecognizedSourceReceipt receipt)
    {
        // The generation's hash is recomputed rather than trusted, so an altered generation fails
        // here too. Both fingerprints must equal the plan's for every outcome, and the count
        // before must lie in 1 to 20,000. The null test on Targets must stay ahead of ComputeHash,
        // which enumerates Targets.
        if (generation.GenerationSha256 != CadRecognizedSourceGeneration.ComputeHash(generation) ||
            receipt.GenerationId != generation.Id || receipt.GenerationSha256 != generation.GenerationSha256 ||
            receipt.PlanId != plan.Id || receipt.PlanSha256 != plan.PlanSha256 ||
            receipt.DrawingIdentity != generation.DrawingIdentity || receipt.DrawingInstanceId != generation.DrawingInstanceId ||
            receipt.ActivationEpoch != generation.ActivationEpoch ||
            receipt.SourceFingerprintBefore != plan.SourceFingerprint ||
            receipt.SourceFingerprintAfter != plan.SourceFingerprint ||
            receipt.EntityCountBefore != preview.Measurement.EntityCountBefore ||
            receipt.EntityCountBefore is < 1 or > 20_000 ||
            receipt.CompletedAt < generation.AuthorizedAt ||
            receipt.Targets is null ||
            receipt.ReceiptSha256 != ComputeHash(receipt))
        {
            throw new ArgumentException("Generation receipt identity or source facts are invalid.");
        }

        if (receipt.Outcome == "committed")
        {
            // A commit must finish strictly before ExpiresAt. Each row adds exactly one entity, so
            // 120 entities before and 3 rows require 123 after. Target LineIds must equal the row
            // LineIds in the same order, and handles must be distinct under ordinal comparison.
            if (receipt.CompletedAt >= generation.ExpiresAt ||
                receipt.ErrorCode is not null ||
                receipt.EntityCountAfter != receipt.EntityCountBefore + plan.Rows.Count ||
                !receipt.Targets.Select(x => x.LineId).SequenceEqual(plan.Rows.Select(x => x.LineId)) ||
                receipt.Targets.Select(x => x.Handle).Distinct(StringComparer.Ordinal).Count() != receipt.Targets.Count)
            {
                throw new ArgumentException("A committed receipt must cover the entire region exactly once.");
            }

            // The SequenceEqual check above guarantees Targets has exactly as many entries as
            // plan.Rows, so index i safely pairs a target with its row and its measured row.
            for (var i = 0; i < plan.Rows.Count; i++)
            {
                var target = receipt.Targets[i];
                var row = plan.Rows[i];
                var measured = preview.Measurement.Rows[i];
                // Both helpers throw on a malformed value before any field comparison runs.
                Handle(target.Handle);
                CadRecognizedSourcePreview.Sha(target.TargetFingerprint);
                // Each target must reproduce its frozen row's type and text hash and the measured
                // bounds, and, being a new object, its handle must not be one of the plan's member handles.
                if (target.ObjectType != row.ObjectType || target.TextSha256 != row.TextSha256 || target.Bounds != measured.Bounds ||
                    plan.Rows.SelectMany(x => x.Members).Any(x => x.Handle == target.Handle))
                {
                    throw new ArgumentException("Generated target does not match its frozen line.");
                }
            }

            return;
        }

        // Outcome strings are matched case-sensitively, so any other spelling lands in the
        // unknown-outcome error.
        if (receipt.Outcome is not ("failed" or "canceled"))
        {
            throw new ArgumentException("Unknown transaction outcome.");
        }

        // A non-committed transaction writes neither text nor source-entity metadata.
        // Expired and rolled-back attempts therefore cannot report any new target or
        // unproduced entity-count movement.
        if (receipt.Targets.Count != 0 || receipt.EntityCountAfter != receipt.EntityCountBefore ||
            receipt.ErrorCode != (receipt.Outcome == "canceled" ? "cad.canceled" : "cad.commit_failed"))
        {
            throw new ArgumentException("An uncommitted receipt cannot report targets or changed source facts.");
        }
    }

    internal static void Handle(string handle)
    {
        // A valid handle is 1 to 16 characters of uppercase hexadecimal; lowercase such as "1a" is
        // rejected, as is the single string "0".
        if (string.IsNullOrEmpty(handle) || handle.Length > 16 || handle == "0" || handle.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))))
        {
            throw new ArgumentException("Target handle is invalid.");
        }
    }

    public static string ComputeHash(CadRecognizedSourceReceipt receipt)
    {
        var canonical = new SourcePreviewCanonical();
        // The version tag is hashed first, so hashes from a different tag never match.
        canonical.Add("pelrenor-recognized-source-receipt.v1");
        foreach (var value in new[] { receipt.GenerationId, receipt.GenerationSha256, receipt.PlanId, receipt.PlanSha256, receipt.DrawingIdentity, receipt.DrawingInstanceId, receipt.Outcome, receipt.SourceFingerprintBefore, receipt.SourceFingerprintAfter, receipt.ErrorCode ?? "" })
        {
            canonical.Add(value);
        }

        // Numbers and time follow the strings in a fixed order; reordering these calls changes
        // every stored ReceiptSha256.
        canonical.Integer(receipt.ActivationEpoch);
        canonical.Integer(receipt.EntityCountBefore);
        canonical.Integer(receipt.EntityCountAfter);
        canonical.Time(receipt.CompletedAt);
        // The target count is hashed before the targets, so a different number of targets always
        // gives a different hash input.
        canonical.Integer(receipt.Targets.Count);
        foreach (var target in receipt.Targets)
        {
            foreach (var value in new[] { target.LineId, target.Handle, target.ObjectType, target.TextSha256, target.TargetFingerprint })
            {
                canonical.Add(value);
            }

            // Both corners of the bounds are hashed, so a target moved or resized changes the
            // receipt hash.
            canonical.Point(target.Bounds.Min);
            canonical.Point(target.Bounds.Max);
        }

        return canonical.Hash();
    }
}
