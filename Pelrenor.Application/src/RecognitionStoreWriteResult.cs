using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// 描述一次识别复核写入存储的结果。
/// </summary>
/// <param name="Status">写入状态。</param>
/// <param name="CurrentDocumentRevision">存储中当前的文档修订；可为空。</param>
/// <param name="OperationResultRevision">本次写入产生的修订；可为空。</param>
public sealed record RecognitionStoreWriteResult(
    RecognitionStoreWriteStatus Status,
    long? CurrentDocumentRevision = null,
    long? OperationResultRevision = null);
