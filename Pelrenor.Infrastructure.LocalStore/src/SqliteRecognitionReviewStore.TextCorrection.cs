/*
 * Completes a running text-correction run inside a single SQLite transaction. It validates the
 * arguments and freezes the artifacts, then reads the run and its document and confirms both still
 * match what the run recorded. It then stores the run as completed together with its artifacts.
 * Every early return or exception leaves the transaction uncommitted.
 */
using Microsoft.Data.Sqlite;
using Pelrenor.Application;
using Pelrenor.Domain;
namespace Pelrenor.Infrastructure.LocalStore{public sealed partial class SqliteRecognitionReviewStore:IRecognitionCatalogStore,IRecognitionReviewStore,IRecognitionCaptureArtifactStore,IRecognitionRunStore,IRecognizedSourceGenerationStore,IRecognizedSourcePlanStore,IRecognizedSourcePreviewStore{
/// <summary>
/// Arguments and artifacts are checked before any connection is opened. The transaction is disposed
/// without commit on every exit except success.
/// </summary>
public async Task<RecognitionRunWriteResult> PublishTextCorrectionAsync(string documentId,string runId,DateTimeOffset finishedAt,IReadOnlyList<RecognitionRunArtifactBytes> artifacts,CancellationToken token){Ready();Id(documentId);Id(runId);At(finishedAt);var frozen=FreezeArtifacts(artifacts);await using var c=await OpenAsync(token).ConfigureAwait(false);using var tx=c.BeginTransaction();
// A wrong stage is a caller error and throws. A run that is no longer running, such as one already
// published, returns RevisionConflict with its stored state.
var run=await ReadRun(c,tx,"document_id=$d AND run_id=$r",token,("$d",documentId),("$r",runId)).ConfigureAwait(false);if(run==null)return new(RecognitionRunWriteStatus.NotFound,null);if(run.Stage!="text_correction")throw new ArgumentException("Expected a text-correction run.");if(run.Status!="running")return new(RecognitionRunWriteStatus.RevisionConflict,run);var document=await Document(c,tx,documentId,token).ConfigureAwait(false)??throw new InvalidDataException("Correction document is missing.");
// Both revisions must equal what the run recorded at start; a null review never matches, so a
// deleted review reports RevisionConflict. All four evidence files are required or nothing is written.
await VerifyDocumentLedger(c,tx,document,token).ConfigureAwait(false);var review=await Load(c,tx,documentId,run.RegionId,run.SourceMappingId,token).ConfigureAwait(false);if(document.Revision!=run.ExpectedDocumentRevision||review?.Revision!=run.SourceReviewRevision)return new(RecognitionRunWriteStatus.RevisionConflict,run);if(!frozen.Any(x=>x.Descriptor.Name=="result.json")||!frozen.Any(x=>x.Descriptor.Name=="source.json")||!frozen.Any(x=>x.Descriptor.Name=="request.json")||!frozen.Any(x=>x.Descriptor.Name=="response.json"))throw new ArgumentException("Correction evidence is incomplete.");
// ResultDocumentRevision reuses the expected revision, already shown equal to the document's
// current one. A cancellation after PublishRun still discards the write.
run=run with{Status="completed",FinishedAt=finishedAt,ResultDocumentRevision=run.ExpectedDocumentRevision,Artifacts=frozen.Select(x=>x.Descriptor).ToArray()};await PublishRun(c,tx,run,frozen,token).ConfigureAwait(false);token.ThrowIfCancellationRequested();tx.Commit();return new(RecognitionRunWriteStatus.Written,run);}
}}
