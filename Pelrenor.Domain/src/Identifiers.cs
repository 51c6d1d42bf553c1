/*
 * Defines six string-backed identifier structs, each built through Parse, which runs
 * IdentifierGuard.Require, so a parsed value is trimmed, non-blank and at most 128 characters. A
 * non-negative long revision sits alongside them. Record equality compares Value, so IDs parsed
 * from " a " and "a" are equal. A default instance skips Parse and holds a null Value, or 0 for
 * the revision.
 */
using System.Globalization;

namespace Pelrenor.Domain;

public readonly record struct WorkspaceId : IEquatable<WorkspaceId>
{
    private WorkspaceId(string value) => Value = value;

    public string Value { get; }

    public static WorkspaceId Parse(string value) =>
        new(IdentifierGuard.Require(value, "workspace ID"));

    public override string ToString() => Value;
}

public readonly record struct ScopeId : IEquatable<ScopeId>
{
    private ScopeId(string value) => Value = value;

    public string Value { get; }

    public static ScopeId Parse(string value) =>
        new(IdentifierGuard.Require(value, "scope ID"));

    public override string ToString() => Value;
}

public readonly record struct UnitId : IEquatable<UnitId>
{
    private UnitId(string value) => Value = value;

    public string Value { get; }

    public static UnitId Parse(string value) =>
        new(IdentifierGuard.Require(value, "unit ID"));

    public override string ToString() => Value;
}

public readonly record struct SourceId : IEquatable<SourceId>
{
    private SourceId(string value) => Value = value;

    public string Value { get; }

    public static SourceId Parse(string value) =>
        new(IdentifierGuard.Require(value, "source ID"));

    public override string ToString() => Value;
}

public readonly record struct CandidateId : IEquatable<CandidateId>
{
    private CandidateId(string value) => Value = value;

    public string Value { get; }

    public static CandidateId Parse(string value) =>
        new(IdentifierGuard.Require(value, "candidate ID"));

    public override string ToString() => Value;
}

public readonly record struct OperationId : IEquatable<OperationId>
{
    private OperationId(string value) => Value = value;

    public string Value { get; }

    public static OperationId Parse(string value) =>
        new(IdentifierGuard.Require(value, "operation ID"));

    public override string ToString() => Value;
}

public readonly record struct WorkspaceRevision : IEquatable<WorkspaceRevision>
{
    private WorkspaceRevision(long value) => Value = value;

    public long Value { get; }

    /// <summary>
    /// Zero is accepted; only negative values throw, so every revision is zero or greater.
    /// </summary>
    public static WorkspaceRevision From(long value)
    {
        if (value < 0)
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "Workspace revision cannot be negative.");
        return new WorkspaceRevision(value);
    }

    /// <summary>
    /// checked makes long.MaxValue + 1 throw OverflowException instead of wrapping to a negative
    /// value that From would then reject.
    /// </summary>
    public WorkspaceRevision Next() => From(checked(Value + 1));

    /// <summary>
    /// Invariant culture keeps the digits free of culture-specific formatting.
    /// </summary>
    public override string ToString() =>
        Value.ToString(CultureInfo.InvariantCulture);
}

internal static class IdentifierGuard
{
    /// <summary>
    /// The blank test runs before trimming and the length test after, so an input of two spaces,
    /// 128 letters and two spaces passes and returns the 128 letters.
    /// </summary>
    public static string Require(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{name} cannot be empty.", nameof(value));
        var normalized = value.Trim();
        if (normalized.Length > 128)
            throw new ArgumentException(
                $"{name} cannot exceed 128 characters.",
                nameof(value));
        return normalized;
    }
}
