/*
 * Turns application commands into calls on an IRecognitionReviewStore and converts every outcome
 * into an ApplicationResult carrying a coded error instead of an exception. The three write
 * commands (create document, put initial review, commit a review change) go through the shared
 * WriteAsync, which maps the store's write status and any thrown exception to success, canceled or
 * a failure code. Reads go through GetReviewAsync, which has its own smaller mapping. The handler
 * keeps no state beyond the store, and revision checks are left to the store, which receives the
 * caller's expected revisions unchanged.
 */
using Pelrenor.Domain;

namespace Pelrenor.Application;

public sealed record CreateRecognitionDocumentCommand(string DocumentId, string DrawingIdentity, DateTimeOffset CreatedAt);
/// <summary>
/// ExpectedDocumentRevision is forwarded as-is; when the store answers RevisionConflict, the
/// failure carries the store's current document revision so the caller can refresh.
/// </summary>
public sealed record PutRecognitionReviewCommand(string DocumentId, long ExpectedDocumentRevision, string OperationId, CadRecognitionReview Review, DateTimeOffset ChangedAt);
/// <summary>
/// Besides the document revision, an update also names the region and mapping and the expected
/// review revision, all passed unchanged to CommitReviewChangeAsync.
/// </summary>
public sealed record UpdateRecognitionReviewCommand(string DocumentId, long ExpectedDocumentRevision, string RegionId, string MappingId, long ExpectedReviewRevision, string OperationId, CadRecognitionReviewChange Change, DateTimeOffset ChangedAt);

public sealed record RecognitionDocumentInfo(string Id, string DrawingIdentity, long Revision);

public sealed class RecognitionReviewHandler
{
    private readonly IRecognitionReviewStore _store;

    /// <summary>
    /// A null store is rejected here, so the handler never holds one.
    /// </summary>
    public RecognitionReviewHandler(IRecognitionReviewStore store) => _store = store ?? throw new ArgumentNullException(nameof(store));

    public Task<ApplicationResult<RecognitionStoreWriteResult>> CreateDocumentAsync(CreateRecognitionDocumentCommand command, CancellationToken cancellationToken)
    {
        // This throws straight to the caller, outside WriteAsync's try block, so a null command is
        // not turned into recognition.review_invalid even though ArgumentNullException is an
        // ArgumentException.
        ArgumentNullException.ThrowIfNull(command);
        // The lambda captures the command, and WriteAsync supplies the token, so the store call
        // and the cancellation check use the same token.
        return WriteAsync(token => _store.CreateDocumentAsync(command.DocumentId, command.DrawingIdentity, command.CreatedAt, token), cancellationToken);
    }

    public Task<ApplicationResult<RecognitionStoreWriteResult>> PutReviewAsync(PutRecognitionReviewCommand command, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        return WriteAsync(token => _store.PutInitialReviewAsync(command.DocumentId, command.ExpectedDocumentRevision, command.OperationId, command.Review, command.ChangedAt, token), cancellationToken);
    }

    public Task<ApplicationResult<RecognitionStoreWriteResult>> UpdateReviewAsync(UpdateRecognitionReviewCommand command, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        return WriteAsync(token => _store.CommitReviewChangeAsync(command.DocumentId, command.ExpectedDocumentRevision, command.RegionId, command.MappingId, command.ExpectedReviewRevision, command.OperationId, command.Change, command.ChangedAt, token), cancellationToken);
    }

    public async Task<ApplicationResult<StoredRecognitionReview>> GetReviewAsync(string documentId, string regionId, string mappingId, CancellationToken cancellationToken)
    {
        try
        {
            // The ids are not checked here; if the store rejects one with an ArgumentException,
            // the handler reports recognition.review_invalid.
            var stored = await _store.LoadReviewAsync(documentId, regionId, mappingId, cancellationToken).ConfigureAwait(false);
            // A null load means the document, region or mapping is missing, and gives the same
            // not_found error as the write path.
            return stored is null ? ApplicationResult<StoredRecognitionReview>.Failure(new ApplicationError("recognition.not_found", "识别区域或版本不存在。")) : ApplicationResult<StoredRecognitionReview>.Success(stored);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only reached when the caller's own token asked for cancellation; an
            // OperationCanceledException from any other source falls to the final catch and is
            // reported as store.failed.
            return ApplicationResult<StoredRecognitionReview>.Canceled();
        }
        catch (ArgumentException)
        {
            return ApplicationResult<StoredRecognitionReview>.Failure(new ApplicationError("recognition.review_invalid", "识别记录标识无效。"));
        }
        catch
        {
            // Every other exception is swallowed into a generic read failure, so callers never see
            // a raw store exception from this method.
            return ApplicationResult<StoredRecognitionReview>.Failure(new ApplicationError("store.failed", "识别校对记录无法读取，请查看诊断。"));
        }
    }

    /// <summary>
    /// Shared by all three write commands so they report errors in the same way. The caller's token
    /// is passed into the store call and also used to tell cancellation apart from other failures.
    /// </summary>
    private static async Task<ApplicationResult<RecognitionStoreWriteResult>> WriteAsync(Func<CancellationToken, Task<RecognitionStoreWriteResult>> write, CancellationToken cancellationToken)
    {
        try
        {
            var result = await write(cancellationToken).ConfigureAwait(false);
            // Written, AlreadyApplied and NoChange all count as success, so a retried operation
            // whose store reports AlreadyApplied returns the same success as the first write. Any
            // status not listed maps to store.failed.
            var error = result.Status switch
            {
                RecognitionStoreWriteStatus.Written or RecognitionStoreWriteStatus.AlreadyApplied or RecognitionStoreWriteStatus.NoChange => null,
                RecognitionStoreWriteStatus.NotFound => new ApplicationError("recognition.not_found", "识别区域或版本不存在。"),
                RecognitionStoreWriteStatus.RevisionConflict => new ApplicationError("recognition.revision_conflict", "识别校对版本已变化，请刷新后重新操作。", currentRevision: result.CurrentDocumentRevision),
                RecognitionStoreWriteStatus.IdentityConflict => new ApplicationError("recognition.identity_conflict", "识别记录或操作标识冲突，原记录已保留。"),
                _ => new ApplicationError("store.failed", "识别校对记录无法保存。")
            };
            // On success the store's whole result is returned, so callers can tell Written,
            // AlreadyApplied and NoChange apart.
            return error is null ? ApplicationResult<RecognitionStoreWriteResult>.Success(result) : ApplicationResult<RecognitionStoreWriteResult>.Failure(error);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ApplicationResult<RecognitionStoreWriteResult>.Canceled();
        }
        catch (ArgumentException)
        {
            // An ArgumentException, including ArgumentNullException, from the store or a command's
            // payload becomes recognition.review_invalid rather than store.failed.
            return ApplicationResult<RecognitionStoreWriteResult>.Failure(new ApplicationError("recognition.review_invalid", "校对操作无效，请检查行范围、原文和待核对项。"));
        }
        catch (CadRecognitionReviewValidationException)
        {
            // Same error code as the clause above with a different message; clauses are tried in
            // order, so this one only sees validation exceptions that the ArgumentException clause
            // did not already catch.
            return ApplicationResult<RecognitionStoreWriteResult>.Failure(new ApplicationError("recognition.review_invalid", "校对操作不能完成，请检查未知字符、空白原文和当前版本。"));
        }
        catch
        {
            // Any other exception, including a cancellation not requested by the caller, ends as
            // store.failed.
            return ApplicationResult<RecognitionStoreWriteResult>.Failure(new ApplicationError("store.failed", "识别校对记录无法保存，请查看诊断。"));
        }
    }
}
