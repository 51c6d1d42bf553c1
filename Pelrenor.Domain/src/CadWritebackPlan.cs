/*
 * Builds an immutable CAD writeback plan and its receipt items. When a plan is constructed, every
 * field is fingerprinted into PlanHash, including each item's protected runs and layout evidence.
 * The fields are turned into length-prefixed strings in a fixed order: numbers use invariant
 * formatting, floating-point values use "R", and timestamps are converted to UTC round-trip form.
 * As a result, equal plan contents give equal hashes whatever the current culture is. Receipt
 * items can only be built through Create, which checks that the outcome, target handle, error
 * code, source state and commit time agree before trimming the strings.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Pelrenor.Domain;

/// <summary>CAD 回写计划项。</summary>
public sealed record CadWritebackPlanItem(
    UnitId UnitId, CandidateId CandidateId, SourceId SourceId,
    string SourceHandle, string SourceObjectType, string SourceFingerprint,
    string TargetText, string TargetLayer,
    IReadOnlyList<CadProtectedRun> ProtectedRuns,
    CadWritebackLayout Layout);

/// <summary>不可变回写计划；所有 hash 输入必须规范化。</summary>
public sealed class CadWritebackPlan
{
    /// <summary>
    /// PlanHash is assigned last because ComputeHash reads the other properties from this instance,
    /// and they must already be set.
    /// </summary>
    internal CadWritebackPlan(
        OperationId operationId, OperationScope scope, WorkspaceRevision resultRevision,
        string drawingIdentity, string drawingInstanceId, string mode,
        string targetLanguage, string targetLayer, string deliveryPolicy,
        IReadOnlyList<CadWritebackPlanItem> items, DateTimeOffset createdAt)
    { OperationId = operationId; Scope = scope; ResultRevision = resultRevision; DrawingIdentity = drawingIdentity; DrawingInstanceId = drawingInstanceId; Mode = mode; TargetLanguage = targetLanguage; TargetLayer = targetLayer; DeliveryPolicy = deliveryPolicy; Items = items; CreatedAt = createdAt; PlanHash = ComputeHash(this); }
    public OperationId OperationId { get; }
    public OperationScope Scope { get; }
    public WorkspaceRevision ResultRevision { get; }
    public string DrawingIdentity { get; }
    public string DrawingInstanceId { get; }
    public string Mode { get; }
    public string TargetLanguage { get; }
    public string TargetLayer { get; }
    public string DeliveryPolicy { get; }
    public IReadOnlyList<CadWritebackPlanItem> Items { get; }
    public DateTimeOffset CreatedAt { get; }
    /// <summary>
    /// Lowercase hex of a SHA-256 digest, so 64 characters. The order of Items, ProtectedRuns and
    /// BoundaryIds affects the value.
    /// </summary>
    public string PlanHash { get; }

    /// <summary>
    /// The order of the Append calls is part of the hash format. Moving, adding or removing a call
    /// changes the hash of every plan.
    /// </summary>
    private static string ComputeHash(CadWritebackPlan plan)
    {
        var text = new StringBuilder();
        // Revision numbers use the invariant culture, so the digits written into the hash text do
        // not depend on the machine's locale.
        Append(text, plan.OperationId.Value); Append(text, plan.Scope.Id.Value); Append(text, plan.Scope.BaseRevision.Value.ToString(CultureInfo.InvariantCulture));
        Append(text, plan.ResultRevision.Value.ToString(CultureInfo.InvariantCulture)); Append(text, plan.DrawingIdentity); Append(text, plan.DrawingInstanceId);
        Append(text, plan.Mode); Append(text, plan.TargetLanguage); Append(text, plan.TargetLayer); Append(text, plan.DeliveryPolicy);
        foreach (var item in plan.Items)
        {
            Append(text, item.UnitId.Value); Append(text, item.CandidateId.Value); Append(text, item.SourceId.Value);
            Append(text, item.SourceHandle); Append(text, item.SourceObjectType); Append(text, item.SourceFingerprint);
            Append(text, item.TargetText); Append(text, item.TargetLayer);
            // Each run adds three fields in list order. An item with no runs adds nothing here.
            foreach (var run in item.ProtectedRuns) { Append(text, run.Token); Append(text, run.Kind); Append(text, run.OriginalText); }
            // The adoption source is written through ToCanonicalValue, so the hash depends on
            // fixed strings rather than on enum member names.
            Append(text, item.Layout.CandidateId); Append(text, item.Layout.CandidateHash); Append(text, ToCanonicalValue(item.Layout.AdoptionSource));
            Append(text, item.Layout.Strategy.ToString()); Append(text, item.Layout.Priority.ToString(CultureInfo.InvariantCulture));
            // The "R" format writes a double so that it parses back to the same value. For
            // example, 2.5 is written as "2.5", and two different doubles never produce the same
            // text.
            Append(text, item.Layout.TextHeight.ToString("R", CultureInfo.InvariantCulture)); Append(text, item.Layout.WidthFactor.ToString("R", CultureInfo.InvariantCulture));
            // A null MTextWidth is written as an empty field, "0:".
            Append(text, item.Layout.MTextWidth?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty); Append(text, item.Layout.PositionPolicy);
            Append(text, item.Layout.PolicyVersion); Append(text, item.Layout.ProbeVersion); Append(text, item.Layout.StyleFingerprint); Append(text, item.Layout.GeometryFingerprint);
            Append(text, item.Layout.Measurement.Bounds.Min.X.ToString("R", CultureInfo.InvariantCulture)); Append(text, item.Layout.Measurement.Bounds.Min.Y.ToString("R", CultureInfo.InvariantCulture)); Append(text, item.Layout.Measurement.Bounds.Min.Z.ToString("R", CultureInfo.InvariantCulture));
            Append(text, item.Layout.Measurement.Bounds.Max.X.ToString("R", CultureInfo.InvariantCulture)); Append(text, item.Layout.Measurement.Bounds.Max.Y.ToString("R", CultureInfo.InvariantCulture)); Append(text, item.Layout.Measurement.Bounds.Max.Z.ToString("R", CultureInfo.InvariantCulture));
            Append(text, item.Layout.Measurement.LineCount.ToString(CultureInfo.InvariantCulture)); Append(text, item.Layout.Measurement.Width.ToString("R", CultureInfo.InvariantCulture)); Append(text, item.Layout.Measurement.Height.ToString("R", CultureInfo.InvariantCulture));
            Append(text, item.Layout.FitEvidence.CoordinateSystem); Append(text, item.Layout.FitEvidence.CandidateBounds.Min.X.ToString("R", CultureInfo.InvariantCulture));
            Append(text, item.Layout.FitEvidence.CandidateBounds.Min.Y.ToString("R", CultureInfo.InvariantCulture)); Append(text, item.Layout.FitEvidence.CandidateBounds.Min.Z.ToString("R", CultureInfo.InvariantCulture));
            Append(text, item.Layout.FitEvidence.CandidateBounds.Max.X.ToString("R", CultureInfo.InvariantCulture)); Append(text, item.Layout.FitEvidence.CandidateBounds.Max.Y.ToString("R", CultureInfo.InvariantCulture)); Append(text, item.Layout.FitEvidence.CandidateBounds.Max.Z.ToString("R", CultureInfo.InvariantCulture));
            Append(text, item.Layout.FitEvidence.RegionKind);
            // When AvailableBounds is present, six coordinates are appended. When it is absent, a
            // single empty field "0:" is appended instead.
            if (item.Layout.FitEvidence.AvailableBounds is { } available)
            {
                Append(text, available.Min.X.ToString("R", CultureInfo.InvariantCulture)); Append(text, available.Min.Y.ToString("R", CultureInfo.InvariantCulture)); Append(text, available.Min.Z.ToString("R", CultureInfo.InvariantCulture));
                Append(text, available.Max.X.ToString("R", CultureInfo.InvariantCulture)); Append(text, available.Max.Y.ToString("R", CultureInfo.InvariantCulture)); Append(text, available.Max.Z.ToString("R", CultureInfo.InvariantCulture));
            }
            else Append(text, string.Empty);
            Append(text, item.Layout.FitEvidence.Clearance.ToString("R", CultureInfo.InvariantCulture));
            // BoundaryIds are appended one field per id, in the order they are enumerated.
            foreach (var boundaryId in item.Layout.FitEvidence.BoundaryIds) Append(text, boundaryId);
            // Converting to UTC before "O" formatting means one instant expressed with different
            // offsets hashes the same. For example, 10:00+08:00 and 02:00Z both become the same
            // UTC string.
            Append(text, item.Layout.MeasuredAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        }
        using var sha = SHA256.Create();
        // The UTF-8 bytes of the canonical text are hashed. Convert.ToHexString returns uppercase,
        // so the result is lowercased to keep the format stable.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Writes the length, a colon, then the value. For example, "ab" becomes "2:ab" and the empty
    /// string becomes "0:". The prefix keeps field boundaries unambiguous: "a","bc" gives
    /// "1:a2:bc", while "ab","c" gives "2:ab1:c". The length counts UTF-16 characters, not UTF-8
    /// bytes.
    /// </summary>
    private static void Append(StringBuilder builder, string value)
        => builder.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);

    /// <summary>
    /// Maps each adoption source to a fixed snake_case token. Any other value throws
    /// ArgumentOutOfRangeException, and that exception propagates out of the plan constructor.
    /// </summary>
    private static string ToCanonicalValue(CadLayoutAdoptionSource source) => source switch
    {
        CadLayoutAdoptionSource.User => "user",
        CadLayoutAdoptionSource.QuickPolicy => "quick_policy",
        CadLayoutAdoptionSource.DevelopmentFixture => "development_fixture",
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };
}

/// <summary>执行回执项；输出句柄只在 Manager 写事务成功后对应真实 CAD 对象。</summary>
public sealed record CadWritebackReceiptItem
{
    /// <summary>
    /// The constructor is private, so Create is the only way to build a receipt item.
    /// </summary>
    private CadWritebackReceiptItem(UnitId unitId, CadWritebackItemOutcome outcome, string sourceHandle, string? targetHandle, string? errorCode, bool sourceUnchanged, DateTimeOffset? committedAt)
    { UnitId = unitId; Outcome = outcome; SourceHandle = sourceHandle; TargetHandle = targetHandle; ErrorCode = errorCode; SourceUnchanged = sourceUnchanged; CommittedAt = committedAt; }
    public UnitId UnitId { get; }
    public CadWritebackItemOutcome Outcome { get; }
    public string SourceHandle { get; }
    public string? TargetHandle { get; }
    public string? ErrorCode { get; }
    public bool SourceUnchanged { get; }
    public DateTimeOffset? CommittedAt { get; }

    public static CadWritebackReceiptItem Create(UnitId unitId, CadWritebackItemOutcome outcome, string sourceHandle, string? targetHandle, string? errorCode, bool sourceUnchanged, DateTimeOffset? committedAt)
    {
        // The source handle must be non-whitespace and at most 32 characters. Length is checked
        // before trimming, so surrounding spaces count toward the limit.
        if (string.IsNullOrWhiteSpace(sourceHandle) || sourceHandle.Length > 32) throw new ArgumentException("Receipt source handle is invalid.", nameof(sourceHandle));
        // A target handle may be null. If one is given, it must satisfy the same rules as the
        // source handle.
        if (targetHandle is not null && (string.IsNullOrWhiteSpace(targetHandle) || targetHandle.Length > 32)) throw new ArgumentException("Receipt target handle is invalid.", nameof(targetHandle));
        // An error code may be null. If one is given, it must be non-whitespace and at most 128
        // characters.
        if (errorCode is not null && (string.IsNullOrWhiteSpace(errorCode) || errorCode.Length > 128)) throw new ArgumentException("Receipt error code is invalid.", nameof(errorCode));
        // An Applied receipt needs a target handle, no error code, SourceUnchanged set to true and
        // a commit time.
        if (outcome == CadWritebackItemOutcome.Applied && (targetHandle is null || errorCode is not null || !sourceUnchanged || committedAt is null)) throw new ArgumentException("Applied receipt requires committed target and unchanged source.");
        // Every outcome other than Applied must leave the target handle null.
        if (outcome != CadWritebackItemOutcome.Applied && targetHandle is not null) throw new ArgumentException("Non-applied receipt cannot claim a target handle.");
        // Failed must carry an error code. Other outcomes that are not Applied may include one or
        // leave it out.
        if (outcome == CadWritebackItemOutcome.Failed && errorCode is null) throw new ArgumentException("Failed receipt requires an error code.");
        // Trimming happens only after all checks pass. CommittedAt is stored as given.
        return new(unitId, outcome, sourceHandle.Trim(), targetHandle?.Trim(), errorCode?.Trim(), sourceUnchanged, committedAt);
    }
}
