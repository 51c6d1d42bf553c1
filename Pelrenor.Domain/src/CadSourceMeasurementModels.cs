/*
 * Positional records for one measurement pass: a header with plan, drawing, hash and entity-count
 * fields holds rows, and each row gives a line's 3D bounds and its collisions.
 */
namespace Pelrenor.Domain;

public sealed record CadRecognizedSourceCollision(
    string Handle,
    string ObjectType,
    bool Blocking,
    string Reason);

public sealed record CadRecognizedSourceMeasuredRow(
    string LineId,
    CadBounds3 Bounds,
    IReadOnlyList<CadRecognizedSourceCollision> Collisions);

/// <summary>
/// Record equality compares Rows by list reference, not element by element.
/// </summary>
public sealed record CadRecognizedSourceMeasurement(
    string Schema,
    string PlanId,
    string PlanSha256,
    string DrawingInstanceId,
    long ActivationEpoch,
    string SourceFingerprint,
    string StyleFingerprint,
    string ToolSha256,
    string ContextSha256,
    int EntityCountBefore,
    int EntityCountAfter,
    bool RollbackClean,
    DateTimeOffset MeasuredAt,
    IReadOnlyList<CadRecognizedSourceMeasuredRow> Rows);
