/*
 * Bundles one recognition request into an immutable record: the AutoCAD document, its operation
 * lease, window and request ids, and optional recognition data.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Pelrenor.Contracts.Local;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;

namespace Pelrenor.Plugin.AutoCAD.UI;

/// <summary>
/// Only the trailing parameters are optional: each defaults to null except PositionMode, which is
/// "original".
/// </summary>
internal sealed record CadRecognitionNativeRequest(Document Document, CadDocumentOperationLease Lease, string Action, string RegionId, CadRecognitionCaptureDto Previous
, Guid WindowId, Guid RequestId, RecognitionReviewLineDto SourceLine = null, string PositionMode = "original"
, RecognizedSourcePlanDto SourcePlan = null, RecognizedSourcePreviewDto SourcePreview = null
, GetRecognizedSourceGenerationResultDto SourceGeneration = null, IReadOnlyList<string> SplitTexts = null
, string CaptureSha256 = null);
