namespace Pelrenor.Contracts.Local;

/// <summary>
/// A protected run as the workspace stores it: the token in the text and its kind.
/// </summary>
public sealed class ProtectedRunDto
{
    public string Token { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
}

public sealed class TranslationQaFindingDto
{
    public string Code { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// One unit of a writeback plan: the source to clone, the text to write and the adopted layout.
/// </summary>
public sealed class CadWritebackPlanItemDto
{
    public string UnitId { get; set; } = string.Empty;
    public string CandidateId { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string SourceHandle { get; set; } = string.Empty;
    public string SourceObjectType { get; set; } = string.Empty;
    public string SourceFingerprint { get; set; } = string.Empty;
    public string TargetText { get; set; } = string.Empty;
    public string TargetLayer { get; set; } = string.Empty;
    public List<CadProtectedRunDto> ProtectedRuns { get; set; } = new();
    public CadWritebackLayoutDto Layout { get; set; } = new();
}

/// <summary>
/// The adopted layout candidate with the measurement and fit evidence it was accepted on.
/// Strategy is one of CadLayoutStrategyValues, AdoptionSource one of CadLayoutAdoptionSourceValues.
/// </summary>
public sealed class CadWritebackLayoutDto
{
    public string CandidateId { get; set; } = string.Empty;
    public string CandidateHash { get; set; } = string.Empty;
    public string AdoptionSource { get; set; } = string.Empty;
    public string Strategy { get; set; } = string.Empty;
    public int Priority { get; set; }
    public double TextHeight { get; set; }
    public double WidthFactor { get; set; }
    public double? MTextWidth { get; set; }
    public string PositionPolicy { get; set; } = string.Empty;
    public string PolicyVersion { get; set; } = string.Empty;
    public string ProbeVersion { get; set; } = string.Empty;
    public string StyleFingerprint { get; set; } = string.Empty;
    public string GeometryFingerprint { get; set; } = string.Empty;
    public CadNativeTextMeasurementDto Measurement { get; set; } = new();
    public CadLayoutFitEvidenceDto FitEvidence { get; set; } = new();
    public DateTimeOffset MeasuredAt { get; set; }
}

/// <summary>
/// What the CAD side did with a plan. Items hold one entry per plan item.
/// </summary>
public sealed class CadWritebackReceiptDto
{
    public string OperationId { get; set; } = string.Empty;
    public string PlanHash { get; set; } = string.Empty;
    public string DrawingIdentity { get; set; } = string.Empty;
    public string DrawingInstanceId { get; set; } = string.Empty;
    public string HostVersion { get; set; } = string.Empty;
    public DateTimeOffset CompletedAt { get; set; }
    public List<CadWritebackReceiptItemDto> Items { get; set; } = new();
}

/// <summary>
/// Outcome is one of CadWritebackOutcomeValues. TargetHandle and CommittedAt are set only for an
/// applied unit, ErrorCode only for one that was not.
/// </summary>
public sealed class CadWritebackReceiptItemDto
{
    public string UnitId { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public string SourceHandle { get; set; } = string.Empty;
    public string? TargetHandle { get; set; }
    public string? ErrorCode { get; set; }
    public bool SourceUnchanged { get; set; }
    public DateTimeOffset? CommittedAt { get; set; }
}

/// <summary>
/// A stored plan and, once recorded, its receipt.
/// </summary>
public sealed class CadWritebackOperationDto
{
    public CadWritebackPlanDto Plan { get; set; } = new();
    public CadWritebackReceiptDto? Receipt { get; set; }
}

public sealed class GetCadWritebackOperationsRequestDto
{
    public List<string> ExplicitUnitIds { get; set; } = new();
}

/// <summary>
/// Revision is the workspace revision the operations were read at.
/// </summary>
public sealed class GetCadWritebackOperationsResultDto
{
    public long Revision { get; set; }
    public List<CadWritebackOperationDto> Operations { get; set; } = new();
}

public sealed class RecordCadWritebackReceiptRequestDto
{
    public CadWritebackReceiptDto Receipt { get; set; } = new();
}

public sealed class RecordCadWritebackReceiptResultDto
{
    public long Revision { get; set; }
    public int AppliedCount { get; set; }
    public int SkippedCount { get; set; }
    public int FailedCount { get; set; }
}
