/*
 * Defines the data shapes for a generation authorization, its receipt, later target audits and the
 * get and list results, plus two digest functions over the first two.
 * RecognizedSourceGenerationFingerprint.Compute and Receipt each feed fields in a fixed order into
 * a private Canonical builder. The builder length-prefixes every value, and the functions return
 * the lowercase hex SHA-256 of the built text. The receipt digest takes GenerationSha256 and
 * PlanSha256 as plain strings, so it changes whenever either of those stored digests changes.
 * Non-nullable string, list and object properties start as empty values or fixed literals, so a
 * freshly built DTO can be hashed as is.
 */
namespace Pelrenor.Contracts.Local;

/// <summary>
/// Host-side authorization to open a transactional generation scope for one
/// exact adopted preview. It deliberately contains no document or OCR authority.
/// </summary>
public sealed class RecognizedSourceGenerationDto
{
    public string Id { get; set; } = string.Empty;
    public string DocumentId { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    public string ClientInstanceId { get; set; } = string.Empty;
    public string PlanId { get; set; } = string.Empty;
    public string PlanSha256 { get; set; } = string.Empty;
    public string PreviewId { get; set; } = string.Empty;
    public string PreviewSha256 { get; set; } = string.Empty;
    public string AdoptionId { get; set; } = string.Empty;
    public string AdoptionSha256 { get; set; } = string.Empty;
    public string DisplaySessionId { get; set; } = string.Empty;
    public string GeometrySha256 { get; set; } = string.Empty;
    public string DrawingIdentity { get; set; } = string.Empty;
    public string DrawingInstanceId { get; set; } = string.Empty;
    public long ActivationEpoch { get; set; }
    public long DocumentRevision { get; set; }
    public DateTimeOffset AuthorizedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// Compute leaves out this property and EvidenceOrigin, so storing a computed digest here does
    /// not change what a later Compute returns for the same object.
    /// </summary>
    public string GenerationSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Fixed default literal; no digest in this file reads it.
    /// </summary>
    public string EvidenceOrigin { get; set; } = "host_generation_authorization";
}

public sealed class RecognizedSourceTargetDto
{
    public string LineId { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;
    public string ObjectType { get; set; } = string.Empty;
    public string TextSha256 { get; set; } = string.Empty;
    public string TargetFingerprint { get; set; } = string.Empty;
    public CadBounds3Dto Bounds { get; set; } = new();
}

public sealed class RecognizedSourceReceiptDto
{
    public string GenerationId { get; set; } = string.Empty;
    public string GenerationSha256 { get; set; } = string.Empty;
    public string PlanId { get; set; } = string.Empty;
    public string PlanSha256 { get; set; } = string.Empty;
    public string DrawingIdentity { get; set; } = string.Empty;
    public string DrawingInstanceId { get; set; } = string.Empty;
    public long ActivationEpoch { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public string SourceFingerprintBefore { get; set; } = string.Empty;
    public string SourceFingerprintAfter { get; set; } = string.Empty;
    public int EntityCountBefore { get; set; }
    public int EntityCountAfter { get; set; }
    /// <summary>
    /// Receipt hashes the targets in list order after their count, so the same targets in a
    /// different order give a different receipt digest.
    /// </summary>
    public List<RecognizedSourceTargetDto> Targets { get; set; } = [];
    public DateTimeOffset CompletedAt { get; set; }
    /// <summary>
    /// Receipt hashes null here as an empty string, so a null and an empty ErrorCode give the same
    /// digest.
    /// </summary>
    public string? ErrorCode { get; set; }
    /// <summary>
    /// Receipt leaves this property out, so the digest can be kept here without altering a
    /// recomputation.
    /// </summary>
    public string ReceiptSha256 { get; set; } = string.Empty;
}

public sealed class RecordRecognizedSourceReceiptRequestDto
{
    public RecognizedSourceReceiptDto Receipt { get; set; } = new();
}

public sealed class RecognizedSourceObservedTargetDto
{
    public string LineId { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;
    public string TargetFingerprint { get; set; } = string.Empty;
    public string? MarkerGenerationSha256 { get; set; }
    public string? MarkerReceiptSha256 { get; set; }
}

public sealed class AuditRecognizedSourceTargetsRequestDto
{
    public string GenerationId { get; set; } = string.Empty;
    public string DrawingIdentity { get; set; } = string.Empty;
    public string DrawingInstanceId { get; set; } = string.Empty;
    public long ActivationEpoch { get; set; }
    public DateTimeOffset ObservedAt { get; set; }
    public string OperationMarkerState { get; set; } = string.Empty;
    public bool SourceUnchanged { get; set; }
    public List<RecognizedSourceObservedTargetDto> Targets { get; set; } = [];
}

public sealed class RecognizedSourceAuditRowDto
{
    public string LineId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public List<string> Handles { get; set; } = [];
}

public sealed class RecognizedSourceAuditDto
{
    public string Id { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    public string GenerationId { get; set; } = string.Empty;
    public string OperationMarkerState { get; set; } = string.Empty;
    public bool SourceUnchanged { get; set; }
    public DateTimeOffset ObservedAt { get; set; }
    public List<RecognizedSourceAuditRowDto> Rows { get; set; } = [];
    public string AuditSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Fixed default literal, differing from the generation's and the result's
    /// ReceiptEvidenceOrigin defaults.
    /// </summary>
    public string EvidenceOrigin { get; set; } = "client_reported_cad_audit";
}

public sealed class GetRecognizedSourceGenerationResultDto
{
    public RecognizedSourceGenerationDto Generation { get; set; } = new();
    public RecognizedSourceReceiptDto? Receipt { get; set; }
    public DateTimeOffset? RegisteredAt { get; set; }
    public List<RecognizedSourceAuditDto> Audits { get; set; } = [];
    public string ReceiptEvidenceOrigin { get; set; } = "client_reported_cad_transaction";
}


public sealed class ListRecognizedSourceGenerationsResultDto
{
    public List<RecognizedSourceGenerationSummaryDto> Items { get; set; } = [];
}

/// <summary>
/// Compact lineage projection. The summary deliberately omits adoption/native bytes.
/// </summary>
public sealed class RecognizedSourceGenerationSummaryDto
{
    public string GenerationId { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    public string PlanId { get; set; } = string.Empty;
    public string PlanSha256 { get; set; } = string.Empty;
    public string RegionId { get; set; } = string.Empty;
    public string MappingId { get; set; } = string.Empty;
    public string PositionMode { get; set; } = string.Empty;
    public int RowCount { get; set; }
    public DateTimeOffset AuthorizedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public string? ReceiptOutcome { get; set; }
    public DateTimeOffset? RegisteredAt { get; set; }
    public DateTimeOffset? LastAuditedAt { get; set; }
}

public static class RecognizedSourceGenerationFingerprint
{
    /// <summary>
    /// Appends a version tag, fourteen identity strings, the epoch, the revision and the two times
    /// in this fixed order, then hashes, so any reordering or added field yields different digests
    /// for existing data.
    /// </summary>
    public static string Compute(RecognizedSourceGenerationDto g)
    {
        var c = new Canonical();
        c.Add("pelrenor-recognized-source-generation.v1");
        // Canonical.Add length-prefixes each string, so adjacent values cannot run together: Id
        // "ab" then DocumentId "c" gives "2:ab1:c", while "a" then "bc" gives "1:a2:bc".
        foreach (var value in new[] { g.Id, g.DocumentId, g.OperationId, g.ClientInstanceId, g.PlanId, g.PlanSha256, g.PreviewId, g.PreviewSha256, g.AdoptionId, g.AdoptionSha256, g.DisplaySessionId, g.GeometrySha256, g.DrawingIdentity, g.DrawingInstanceId }) c.Add(value);
        c.Integer(g.ActivationEpoch);
        c.Integer(g.DocumentRevision);
        // Time converts to UTC first, so the same instant written with different offsets hashes
        // alike.
        c.Time(g.AuthorizedAt);
        c.Time(g.ExpiresAt);
        return c.Hash();
    }

    /// <summary>
    /// Uses the same Canonical encoding under its own tag: ten strings, three integers and the
    /// completion time, then the target count and each target's five strings and bounds corners.
    /// </summary>
    public static string Receipt(RecognizedSourceReceiptDto r)
    {
        var c = new Canonical();
        c.Add("pelrenor-recognized-source-receipt.v1");
        foreach (var text in new[] { r.GenerationId, r.GenerationSha256, r.PlanId, r.PlanSha256, r.DrawingIdentity, r.DrawingInstanceId, r.Outcome, r.SourceFingerprintBefore, r.SourceFingerprintAfter, r.ErrorCode ?? "" }) c.Add(text);
        c.Integer(r.ActivationEpoch); c.Integer(r.EntityCountBefore); c.Integer(r.EntityCountAfter); c.Time(r.CompletedAt);
        // The count comes before the targets, so with two targets this appends "1:2" ahead of
        // their values and the end of the list is fixed in the text.
        c.Integer(r.Targets.Count);
        foreach (var target in r.Targets)
        {
            foreach (var text in new[] { target.LineId, target.Handle, target.ObjectType, target.TextSha256, target.TargetFingerprint }) c.Add(text);
            // Bounds must be non-null because Min and Max are read directly; each corner becomes
            // three 16-digit hex coordinates.
            c.Point(target.Bounds.Min); c.Point(target.Bounds.Max);
        }
        return c.Hash();
    }

    /// <summary>
    /// Accumulates one text in which each value is written as its length, a colon and the value,
    /// then hashes it; each digest method creates its own instance.
    /// </summary>
    private sealed class Canonical
    {
        private readonly System.Text.StringBuilder _value = new();
        /// <summary>
        /// Add("abc") appends "3:abc"; the length counts UTF-16 code units, and a null argument
        /// throws because Length is read.
        /// </summary>
        public void Add(string s) => _value.Append(s.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(s);
        /// <summary>
        /// Integer(-7) appends "2:-7"; invariant culture keeps the text the same on any machine
        /// locale.
        /// </summary>
        public void Integer(long n) => Add(n.ToString(System.Globalization.CultureInfo.InvariantCulture));
        /// <summary>
        /// Writes the IEEE 754 bit pattern as 16 lowercase hex digits, so 1.0 becomes
        /// "16:3ff0000000000000". Both zeros compare equal to 0 and map to the same text, so -0.0
        /// and 0.0 hash alike.
        /// </summary>
        public void Number(double n) => Add((n == 0 ? 0L : BitConverter.DoubleToInt64Bits(n)).ToString("x16", System.Globalization.CultureInfo.InvariantCulture));
        public void Point(CadVector3Dto p) { Number(p.X); Number(p.Y); Number(p.Z); }
        /// <summary>
        /// The "O" round-trip format keeps full tick precision, so two times differing only in
        /// sub-second ticks give different digests.
        /// </summary>
        public void Time(DateTimeOffset t) => Add(t.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        public string Hash()
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // Returns 64 lowercase hex characters: the dashes BitConverter puts between bytes are
            // removed and the letters are lowered.
            return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(_value.ToString()))).Replace("-", "").ToLowerInvariant();
        }
    }
}
