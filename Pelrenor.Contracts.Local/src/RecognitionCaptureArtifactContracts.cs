namespace Pelrenor.Contracts.Local;

/// <summary>
/// Opens an upload of one serialized capture; ByteLength and Sha256 describe the whole body.
/// </summary>
public sealed class BeginRecognitionCaptureUploadRequestDto
{
    public string CaptureId { get; set; } = string.Empty;
    public string RegionId { get; set; } = string.Empty;
    public string DrawingIdentity { get; set; } = string.Empty;
    public int ByteLength { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// One chunk of at most RecognitionCaptureArtifactLimits.ChunkBytes bytes at Offset.
/// </summary>
public sealed class AppendRecognitionCaptureUploadRequestDto
{
    public string ArtifactId { get; set; } = string.Empty;
    public int Offset { get; set; }
    public string Base64 { get; set; } = string.Empty;
}

public sealed class RecognitionCaptureArtifactReferenceDto
{
    public string ArtifactId { get; set; } = string.Empty;
}

/// <summary>
/// ByteCount defaults to one whole chunk, the most the host returns per read.
/// </summary>
public sealed class ReadRecognitionCaptureArtifactRequestDto
{
    public string ArtifactId { get; set; } = string.Empty;
    public int Offset { get; set; }
    public int ByteCount { get; set; } = RecognitionCaptureArtifactLimits.ChunkBytes;
}

/// <summary>
/// Status is uploading, complete or aborted. ExpiresAt is set only while uploading.
/// </summary>
public sealed class RecognitionCaptureArtifactStatusDto
{
    public string ArtifactId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string CaptureId { get; set; } = string.Empty;
    public string RegionId { get; set; } = string.Empty;
    public int ByteLength { get; set; }
    public int ReceivedBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public long CaptureDocumentRevision { get; set; }
    public bool Usable { get; set; }
    public int MemberCount { get; set; }
    public int DiagnosticCount { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    /// <summary>Fixed disclosure: the bytes are what the CAD client captured and submitted.</summary>
    public string EvidenceOrigin { get; set; } = "cad_capture_submission";
}
