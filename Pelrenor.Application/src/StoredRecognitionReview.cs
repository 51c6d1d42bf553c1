using Pelrenor.Domain;

namespace Pelrenor.Application;

/// <summary>
/// 绑定一份已存储的识别复核事件。
/// </summary>
/// <param name="Document">识别文档身份。</param>
/// <param name="Review">识别复核事实。</param>
/// <param name="EvidenceOrigin">复核证据的来源，默认为客户端提交。</param>
/// <param name="RunId">关联的运行标识；可为空。</param>
public sealed record StoredRecognitionReview(
    RecognitionDocumentInfo Document,
    CadRecognitionReview Review,
    string EvidenceOrigin = "client_submission",
    string? RunId = null);
