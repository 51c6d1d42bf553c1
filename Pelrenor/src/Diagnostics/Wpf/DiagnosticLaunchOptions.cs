/*
 * Parses command-line arguments into an immutable options record, or into an invalid result that
 * carries a message. Arguments are read left to right: flags set booleans, and value options
 * consume the next argument through TryReadValue. The first unknown flag or missing or invalid
 * value stops parsing immediately. Options that are not given keep the defaults set at the start
 * of Parse. NormalizeProvider is public and maps provider aliases to the canonical names listed in
 * Usage.
 */
using System.IO;

namespace Pelrenor.Diagnostics.Wpf;

public sealed record DiagnosticLaunchOptions(
    bool Headless,
    bool AutoRun,
    bool ElevatedRequest,
    bool IncludeProviderTest,
    bool ShowHelp,
    string? Provider,
    string ConfigPath,
    string? OutputDirectory,
    string? BaselinePath,
    int TimeoutSeconds)
{
    public const string Usage =
        "Pelrenor.Diagnostics.Wpf.exe [options]\r\n\r\n" +
        "  --headless                 Run without a window and print the report paths.\r\n" +
        "  --run                      Start diagnostics immediately when the window opens.\r\n" +
        "  --provider <name>          deepseek | composia_codex | baidu_translator | azure_translator | mock\r\n" +
        "  --config <path>            Path to pelrenor.p1.json.\r\n" +
        "  --output <directory>       Report output directory.\r\n" +
        "  --baseline <report.json>   Compare this run with a previous report.\r\n" +
        "  --elevated                 Mark a UAC-requested comparison run.\r\n" +
        "  --no-provider-test         Skip the authenticated minimal translation request.\r\n" +
        "  --timeout <seconds>        Per-stage timeout, from 2 to 120 seconds.\r\n" +
        "  --help                     Show this help.";

    /// <summary>
    /// Computed on each access from the current user's Documents folder plus a Pelrenor subfolder.
    /// </summary>
    public static string DefaultConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Pelrenor", "pelrenor.p1.json");

    public static DiagnosticLaunchParseResult Parse(IReadOnlyList<string> arguments)
    {
        var headless = false;
        var autoRun = false;
        var elevatedRequest = false;
        // The provider test is on by default; only --no-provider-test turns it off.
        var includeProviderTest = true;
        var showHelp = false;
        string? provider = null;
        var configPath = DefaultConfigPath;
        string? outputDirectory = null;
        string? baselinePath = null;
        // Default per-stage timeout; any --timeout value must fall between 2 and 120 inclusive.
        var timeoutSeconds = 10;

        for (var index = 0; index < arguments.Count; index++)
        {
            var argument = arguments[index];
            // Matching is case-insensitive, so "--HEADLESS" works. A repeated option simply
            // overwrites the earlier value.
            switch (argument.ToLowerInvariant())
            {
                case "--headless":
                    // Headless and --elevated also set autoRun, so either one starts diagnostics
                    // without a separate --run.
                    headless = true;
                    autoRun = true;
                    break;
                case "--run":
                    autoRun = true;
                    break;
                case "--elevated":
                    elevatedRequest = true;
                    autoRun = true;
                    break;
                case "--no-provider-test":
                    includeProviderTest = false;
                    break;
                case "--help":
                case "-h":
                case "/?":
                    showHelp = true;
                    break;
                case "--provider":
                    if (!TryReadValue(arguments, ref index, out provider))
                    {
                        return DiagnosticLaunchParseResult.Invalid("--provider 缺少参数。");
                    }

                    // The raw value is replaced by its canonical name, or by null when it is not
                    // recognised, and null is rejected below.
                    provider = NormalizeProvider(provider);
                    if (provider is null)
                    {
                        return DiagnosticLaunchParseResult.Invalid("不支持的 provider。可选：deepseek、composia_codex、baidu_translator、azure_translator、mock。");
                    }

                    break;
                case "--config":
                    // TryReadValue always assigns its out value. On failure Parse returns
                    // immediately, so configPath is never left empty in a valid result.
                    if (!TryReadValue(arguments, ref index, out configPath!))
                    {
                        return DiagnosticLaunchParseResult.Invalid("--config 缺少路径。");
                    }

                    break;
                case "--output":
                    if (!TryReadValue(arguments, ref index, out outputDirectory))
                    {
                        return DiagnosticLaunchParseResult.Invalid("--output 缺少目录。");
                    }

                    break;
                case "--baseline":
                    if (!TryReadValue(arguments, ref index, out baselinePath))
                    {
                        return DiagnosticLaunchParseResult.Invalid("--baseline 缺少报告路径。");
                    }

                    break;
                case "--timeout":
                    string? timeoutValue;
                    // The three checks short-circuit in order: missing value, non-integer, out of
                    // range. Example: "--timeout 1" parses but fails the range check, while
                    // "--timeout 30" is accepted.
                    if (!TryReadValue(arguments, ref index, out timeoutValue) ||
                        !int.TryParse(timeoutValue, out timeoutSeconds) ||
                        timeoutSeconds is < 2 or > 120)
                    {
                        return DiagnosticLaunchParseResult.Invalid("--timeout 必须是 2 到 120 之间的整数。");
                    }

                    break;
                default:
                    return DiagnosticLaunchParseResult.Invalid("未知参数：" + argument);
            }
        }

        return DiagnosticLaunchParseResult.Valid(new DiagnosticLaunchOptions(
            headless,
            autoRun,
            elevatedRequest,
            includeProviderTest,
            showHelp,
            provider,
            configPath,
            outputDirectory,
            baselinePath,
            timeoutSeconds));
    }

    public static string? NormalizeProvider(string value)
    {
        // Trims and lower-cases the value before matching, so " MOCK " becomes "mock". Several
        // aliases map to one canonical name, and anything else yields null.
        return value.Trim().ToLowerInvariant() switch
        {
            "deepseek" => "deepseek",
            "composia" => "composia_codex",
            "codex" => "composia_codex",
            "composia_codex" => "composia_codex",
            "baidu" => "baidu_translator",
            "baidu_translator" => "baidu_translator",
            "azure" => "azure_translator",
            "azure_translator" => "azure_translator",
            "mock" => "mock",
            _ => null,
        };
    }

    private static bool TryReadValue(IReadOnlyList<string> arguments, ref int index, out string value)
    {
        // A following token that begins with "--" is treated as the next option, not as a value,
        // so "--output --run" fails. A token starting with a single dash is accepted as a value.
        if (index + 1 >= arguments.Count || arguments[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            value = string.Empty;
            return false;
        }

        // The index advances before the blank check, so a whitespace-only value is consumed and
        // still reported as missing.
        index++;
        value = arguments[index];
        return !string.IsNullOrWhiteSpace(value);
    }
}
