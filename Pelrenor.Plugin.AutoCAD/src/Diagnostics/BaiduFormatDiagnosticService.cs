/*
 * Runs fixed MText samples through the Baidu translator and writes a plain-text report on how well
 * their format codes survive the trip. RunAsync drives each case through Prepare, one provider
 * call and Analyze, then hands every result to FormatReport and saves the report under the local
 * application data folder. Prepare turns the raw MText into normalized text, placeholders and a
 * protected transport string, and Analyze checks the provider's reply against those. Prepare and
 * Analyze are static and need no translator, so a saved provider reply can be re-checked offline.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Pelrenor.Core.Documents;
using Pelrenor.Core.Translation;

namespace Pelrenor.Plugin.AutoCAD.Diagnostics;

public sealed class BaiduFormatDiagnosticService
{
    /// <summary>
    /// Each sample mixes brace groups, paragraph breaks and colour, height and indent codes inside
    /// the text, so placeholder extraction has nested and adjacent codes to handle.
    /// </summary>
    public static IReadOnlyList<BaiduFormatTestCase> TestCases { get; } =
    [
        new BaiduFormatTestCase(
            "case_1_inline_groups",
            @"{\C2;说明：1.本图单位除特别说明外均以mm计，比例如图。\P　　　　2.纵向预应力钢束均采用直径15.2mm，标准强度为1860MPa的钢绞线。\P}      3.图中钢束共分为3组，其中T指顶板束，N指腹板束，B指底板束。\P\pi-10.5,l10.5;{\C2;      4.腹板束的钢束型号为15-16；T1～T4的钢束型号为15-15；B1～B4、SB1、SB2的钢束型号为15-13。\P\pi0,l0;      5.15-16、15-15、15-13型钢束采用内径为直径90mm的}镀锌{\C2;圆形}金属波纹管{\C2;，}镀锌{\C2;圆形}金属波\P         纹管技术指标满足相关国家规范要求。 锚垫板、螺旋筋、波纹管应选用与锚具相配套产品。\P{\C2;      6.   表示预应力钢束管道，  表示预应力钢束锚固端，   表示预应力钢束张拉端。}\P"),
        new BaiduFormatTestCase(
            "case_2_nested_height_color",
            @"{\H0.875x;\C2;说明：1.本图单位除特别说明外均以mm计，比例如图。\P　　　　2.纵向预应力钢束均采用直径15.2mm，标准强度为1860MPa的钢绞线。\P\C256;      3.图中钢束共分为3组，其中T指顶板束，N指腹板束，B指底板束。\P\pi-12,l12;\C2;      4.腹板束的钢束型号为15-16；T1～T4的钢束型号为15-15；B1～B4、SB1、SB2的钢束型号为15-13。\P      5.15-16、15-15、15-13型钢束采用内径为直径90mm的\C256;镀锌\C2;圆形\C256;金属波纹管\C2;，\C256;镀锌\C2;圆形\C256;金属波纹管技术指标满足相关国家规范要求。 锚垫板、螺旋筋、波纹管应选用与锚具相配套产品。\C2;\P\pi0,l0;\H1.1429x;      6.   表示预应力钢束锚固端，   表示预应力钢束张拉端，   表示预应力钢束连接器。}\P\pi-12,l12;{\H0.875x;\C2;\P\H1.1429x;      }\P\pi0,l0;{\H0.875x;        }")
    ];

    public async Task<BaiduFormatDiagnosticReport> RunAsync(TranslatorConfig config, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        using BaiduTranslator translator = TranslatorFactory.TryCreateBaidu(config)
            ?? throw new InvalidOperationException("百度 API Key 或 Secret Key 不可用。");

        // Languages come from the quick-translation settings when those are configured, otherwise
        // from the general config, so the report matches what quick translation would request.
        string sourceLanguage = config.QuickTranslation.Configured ? config.QuickTranslation.SourceLanguage : config.SourceLanguage;
        string targetLanguage = config.QuickTranslation.Configured ? config.QuickTranslation.TargetLanguage : config.TargetLanguage;
        var results = new List<BaiduFormatDiagnosticResult>();
        foreach (BaiduFormatTestCase testCase in TestCases)
        {
            // Cancellation is checked before each case, outside the try, so it stops the run
            // instead of being logged as a provider failure.
            cancellationToken.ThrowIfCancellationRequested();
            BaiduFormatDiagnosticPreparedCase prepared = Prepare(testCase);
            try
            {
                // Each case is sent alone as a one-item batch, with both glossary arguments left
                // null.
                IReadOnlyList<string> translations = await translator.TranslateBatchWithGlossaryAsync([prepared.TransportText.EncodedText], sourceLanguage, targetLanguage, null, null, cancellationToken).ConfigureAwait(false);
                // A missing reply becomes an empty string for Analyze, while more than one reply
                // makes SingleOrDefault throw, which the catch below records.
                results.Add(Analyze(prepared, translations.SingleOrDefault() ?? string.Empty));
            }
            catch (Exception exception)
            {
                results.Add(BaiduFormatDiagnosticResult.ProviderFailed(prepared, exception));
            }
        }

        string report = FormatReport(results, sourceLanguage, targetLanguage, config.ResolveBaiduTermIds());
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelrenor", "logs");
        Directory.CreateDirectory(directory);
        // The timestamp is local time to the second, so two runs within the same second share a
        // file name and the second overwrites the first.
        string path = Path.Combine(directory, $"baidu-format-diagnostic-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        // UTF-8 without a byte order mark keeps the Chinese text readable and the file free of a
        // leading marker.
        File.WriteAllText(path, report, new UTF8Encoding(false));
        return new BaiduFormatDiagnosticReport(path, results);
    }

    public static BaiduFormatDiagnosticPreparedCase Prepare(BaiduFormatTestCase testCase)
    {
        ArgumentNullException.ThrowIfNull(testCase);
        (string normalized, IReadOnlyList<PlaceholderToken> placeholders) = MTextFormatProtector.Extract(testCase.RawMText);
        ProtectedTranslationText transport = TranslationTokenProtector.Protect(normalized, placeholders);
        return new BaiduFormatDiagnosticPreparedCase(testCase, normalized, placeholders, transport);
    }

    public static BaiduFormatDiagnosticResult Analyze(BaiduFormatDiagnosticPreparedCase prepared, string providerText)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        // Strict restore counts as passing unless the integrity exception below is thrown; any
        // other exception type escapes Analyze.
        bool strict = true;
        string errorCode = string.Empty;
        string errorToken = string.Empty;
        try
        {
            // The strict result is thrown away; this call only tests whether every transport token
            // came back intact.
            _ = prepared.TransportText.Restore(providerText);
        }
        catch (TranslationTokenIntegrityException exception)
        {
            strict = false;
            errorCode = exception.Code;
            errorToken = exception.Token;
        }

        // The lenient restore, which falls back to plain text, is the text actually written back
        // and checked.
        TranslationTokenRestoreResult restoreResult = prepared.TransportText.RestoreOrPlainText(providerText);
        MTextWritebackText writeback = MTextFormatProtector.PrepareForWriteback(restoreResult.Text, prepared.Placeholders);
        (_, IReadOnlyList<PlaceholderToken> restoredPlaceholders) = MTextFormatProtector.Extract(writeback.Text);
        string[] source = prepared.Placeholders.Select(token => token.OriginalText).ToArray();
        string[] restored = restoredPlaceholders.Select(token => token.OriginalText).ToArray();
        return new BaiduFormatDiagnosticResult(
            prepared,
            providerText,
            strict,
            writeback.FormatPreserved,
            source.SequenceEqual(restored, StringComparer.Ordinal),
            errorCode,
            errorToken,
            restoreResult.Text,
            writeback.Text,
            string.Empty);
    }

    private static string FormatReport(IReadOnlyList<BaiduFormatDiagnosticResult> results, string sourceLanguage, string targetLanguage, string termIds)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Pelrenor Baidu MText format diagnostic");
        builder.Append("Generated: ").AppendLine(DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture));
        builder.Append("Language: ").Append(sourceLanguage).Append(" -> ").AppendLine(targetLanguage);
        builder.Append("termIds: ").AppendLine(termIds);
        // Only the term IDs and languages from the config are printed; keys and secrets are never
        // written to the report.
        builder.AppendLine("Credentials: omitted");
        foreach (BaiduFormatDiagnosticResult result in results)
        {
            BaiduFormatDiagnosticPreparedCase prepared = result.Prepared;
            builder.AppendLine();
            builder.Append("===== ").Append(prepared.TestCase.Name).AppendLine(" =====");
            builder.Append("RawLength: ").AppendLine(prepared.TestCase.RawMText.Length.ToString(CultureInfo.InvariantCulture));
            builder.Append("PlaceholderCount: ").AppendLine(prepared.Placeholders.Count.ToString(CultureInfo.InvariantCulture));
            builder.Append("TransportTokenCount: ").AppendLine(prepared.TransportText.TokenCount.ToString(CultureInfo.InvariantCulture));
            builder.Append("StrictTransportRestore: ").AppendLine(result.StrictTransportRestore ? "PASS" : "FAIL");
            builder.Append("FormatWritebackMode: ").AppendLine(result.FormatPreserved ? "FORMATTED" : "PLAIN_TEXT_DEGRADED");
            builder.Append("FormatSequenceRoundTrip: ").AppendLine(result.FormatSequenceRoundTrip ? "PASS" : "FAIL");
            // Error lines appear only when strict restore failed and reported a non-blank code.
            if (!string.IsNullOrWhiteSpace(result.ErrorCode))
            {
                builder.Append("ErrorCode: ").AppendLine(result.ErrorCode);
                builder.Append("ErrorToken: ").AppendLine(result.ErrorToken);
            }

            if (!string.IsNullOrWhiteSpace(result.ProviderError))
            {
                builder.Append("ProviderError: ").AppendLine(result.ProviderError);
            }

            // Sections follow the pipeline order, from raw input to final writeback, so each stage
            // can be diffed against the one before it.
            AppendSection(builder, "RAW_MTEXT", prepared.TestCase.RawMText);
            AppendSection(builder, "NORMALIZED_MTEXT", prepared.NormalizedText);
            AppendSection(builder, "BAIDU_REQUEST_TEXT", prepared.TransportText.EncodedText);
            AppendSection(builder, "BAIDU_PROVIDER_TEXT", result.ProviderText);
            AppendSection(builder, "RESTORED_TRANSLATION", result.RestoredTranslation);
            AppendSection(builder, "WRITEBACK_MTEXT", result.WritebackText);
        }

        return builder.ToString();
    }

    private static void AppendSection(StringBuilder builder, string name, string value)
    {
        builder.Append("----- ").Append(name).AppendLine(" BEGIN -----");
        // A null value prints as an empty line, so the BEGIN and END markers always pair up.
        builder.AppendLine(value ?? string.Empty);
        builder.Append("----- ").Append(name).AppendLine(" END -----");
    }
}
