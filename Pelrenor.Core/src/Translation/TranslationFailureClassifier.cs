using System.Net;
using System.Text.Json;

namespace Pelrenor.Core.Translation;

/// <summary>
/// Code is a translator.* finding code; UserMessage is shown to the user, TechnicalMessage logged.
/// </summary>
public sealed record TranslationFailureInfo(string Code, string UserMessage, string TechnicalMessage, bool Retryable);

public static class TranslationFailureClassifier
{
    public static TranslationFailureInfo Classify(Exception exception, string translatorSource)
    {
        var technical = $"{translatorSource}: {exception.GetType().Name}: {exception.Message}";
        return exception switch
        {
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } =>
                new("translator.auth_failed", "翻译服务拒绝了凭据，请检查 API Key 配置。", technical, false),
            HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } =>
                new("translator.rate_limited", "翻译服务请求过于频繁，请稍后重试。", technical, true),
            HttpRequestException http when http.StatusCode is null || (int)http.StatusCode >= 500 =>
                new("translator.unavailable", "无法连接翻译服务，请检查网络后重试。", technical, true),
            HttpRequestException =>
                new("translator.request_rejected", "翻译服务拒绝了请求，请检查引擎配置。", technical, false),
            TimeoutException or OperationCanceledException =>
                new("translator.timeout", "翻译服务响应超时，请稍后重试。", technical, true),
            InvalidDataException or JsonException =>
                new("translator.invalid_response", "翻译服务返回了无法识别的结果，请稍后重试。", technical, true),
            NotSupportedException or ArgumentException =>
                new("translator.unsupported", "当前翻译引擎不可用，请检查引擎配置。", technical, false),
            _ => new("translator.failed", "翻译失败，请查看日志后重试。", technical, false)
        };
    }
}
