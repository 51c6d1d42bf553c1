/*
 * Holds the outcome of one diagnostic case, with a factory for when the provider throws, and
 * renders a CAD text entity as a delimited text dump. The result record carries the prepared case,
 * the provider text, three flags, the error code and token, the restored and writeback text, and
 * any provider error.
 */
using System;

namespace Pelrenor.Plugin.AutoCAD.Diagnostics;

public sealed record BaiduFormatDiagnosticResult(
    BaiduFormatDiagnosticPreparedCase Prepared,
    string ProviderText,
    bool StrictTransportRestore,
    bool FormatPreserved,
    bool FormatSequenceRoundTrip,
    string ErrorCode,
    string ErrorToken,
    string RestoredTranslation,
    string WritebackText,
    string ProviderError)
{
    /// <summary>
    /// Keeps only the exception's message; every flag is false and every other text field is empty.
    /// </summary>
    public static BaiduFormatDiagnosticResult ProviderFailed(
        BaiduFormatDiagnosticPreparedCase prepared,
        Exception exception)
    {
        return new BaiduFormatDiagnosticResult(
            prepared,
            ProviderText: string.Empty,
            StrictTransportRestore: false,
            FormatPreserved: false,
            FormatSequenceRoundTrip: false,
            ErrorCode: string.Empty,
            ErrorToken: string.Empty,
            RestoredTranslation: string.Empty,
            WritebackText: string.Empty,
            ProviderError: exception.Message);
    }
}

public static class MTextSourceDiagnosticFormatter
{
    public static string Format(
        Pelrenor.Core.Documents.CadTextEntity entity,
        int index,
        int total)
    {
        if (entity is null)
            throw new ArgumentNullException(nameof(entity));

        var builder = new System.Text.StringBuilder();

        // The index and total appear in both the BEGIN and END markers, so 3 and 10 give "3/10" in
        // each and every dump block can be matched to its end.
        builder.Append("\n===== TW_DUMP_MTEXT ")
            .Append(index)
            .Append('/')
            .Append(total)
            .Append(" BEGIN =====");

        builder.Append("\nHandle: ")
            .Append(entity.ObjectHandle);

        builder.Append("\nLayer: ")
            .Append(entity.Layer.Name);

        builder.Append("\nRaw MText.Contents:");
        builder.Append('\n')
            .Append(entity.SourceText);

        builder.Append("\n===== TW_DUMP_MTEXT ")
            .Append(index)
            .Append('/')
            .Append(total)
            .Append(" END =====");

        return builder.ToString();
    }
}
