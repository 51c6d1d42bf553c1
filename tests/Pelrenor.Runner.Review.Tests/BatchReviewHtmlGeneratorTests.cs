/*
 * Tests that the batch review generator turns a run manifest and its QA JSON report into one HTML
 * page with the data embedded as JSON. Each test writes a manifest into its own temporary run
 * directory. The `Generate` helper runs the generator and reads the page back, and `PageData`
 * pulls the embedded JSON out for assertions. Missing or broken reports become warnings, but a
 * missing manifest is an exception.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Pelrenor.Runner.Review.Tests;

public sealed class BatchReviewHtmlGeneratorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh directory, and
    /// `Dispose` deletes it afterwards.
    /// </summary>
    private readonly string _runDir = Directory.CreateTempSubdirectory("pelrenor-review-").FullName;

    public void Dispose() => Directory.Delete(_runDir, recursive: true);

    private BatchReviewResult Generate(string manifestJson, out string html)
    {
        var manifestPath = Path.Combine(_runDir, "manifest.json");
        File.WriteAllText(manifestPath, manifestJson);
        // The out subdirectory is never created here, and the page is read from the path the
        // result reports, not the one requested.
        var result = new BatchReviewHtmlGenerator().Generate(new BatchReviewOptions(manifestPath, Path.Combine(_runDir, "out", "review.html")));
        html = File.ReadAllText(result.OutputPath);
        return result;
    }

    /// <summary>
    /// Singleline lets the lazy group span newlines and stop at the first closing script tag. If
    /// nothing matches, the group is empty and Parse throws.
    /// </summary>
    private static JsonElement PageData(string html) => JsonDocument.Parse(Regex.Match(
        html, """<script type="application/json" id="tw-review-data">(.*?)</script>""", RegexOptions.Singleline).Groups[1].Value).RootElement;

    /// <summary>
    /// `source` is spliced in raw after status, so a caller can pass a leading comma plus extra
    /// properties such as source_entity. `findings` is the bare inside of the array.
    /// </summary>
    private static string Unit(string id, string findings, string source = "") => $$"""
        {"unit_id":"{{id}}","source_text":"S","target_text":"T","status":"written"{{source}},"qa_findings":[{{findings}}]}
        """;

    private static string Finding(string code, string severity) => $$"""{"code":"{{code}}","severity":"{{severity}}","message":"m"}""";

    [Fact]
    public void ManifestAndQaReportBecomeOneReviewPage()
    {
        Directory.CreateDirectory(Path.Combine(_runDir, "reports"));
        // Each unit id names the risk the page must give it. "overflow" has a high finding but
        // still rates overflow, while an upper-case overflow code with blocker severity rates
        // blocker. "HIGH" counts as high, and unknown severities fall to low.
        File.WriteAllText(Path.Combine(_runDir, "reports", "A.QA.JSON"), $$"""
            {"summary":{"total_units":6,"high_findings":1},"drawing":{"file_name":"a.dwg"},"units":[
            {{Unit("ok", "", ""","source_entity":{"object_type":"MText","layer":{"name":"A-NOTE"},"anchor":{"x":12.34567,"y":5,"rotation":1.5}}""")}},
            {{Unit("overflow", Finding("layout.overflow_risk", "medium") + "," + Finding("term", "high"))}},
            {{Unit("blocker", Finding("LAYOUT.OVERFLOW_RISK", "blocker"))}},
            {{Unit("high", Finding("a", "medium") + "," + Finding("b", "HIGH"))}},
            {{Unit("medium", Finding("a", "medium"))}},
            {{Unit("low", Finding("a", "odd") + "," + Finding("b", "</script>"))}}]}
            """);

        // reports/a.txt comes first, so the generator must skip it and pick the report ending
        // .QA.JSON despite its upper case.
        var result = Generate("""
            {"status":"failed","reports":["reports/a.txt","reports/A.QA.JSON"],"writeback":{"written":5,"failed":1},
             "error_message":"verify broke","failed_stage":"verify"}
            """, out var html);

        Assert.Empty(result.Warnings);
        Assert.Contains("<title>Pelrenor P1 Batch Review - failed</title>", html);
        Assert.DoesNotContain("\"severity\":\"</script>", html);
        var data = PageData(html);
        // The report path is resolved against the manifest's directory and recorded as an absolute
        // path.
        Assert.Equal(Path.Combine(_runDir, "reports", "A.QA.JSON"), data.GetProperty("qa_report_path").GetString());
        Assert.Equal("verify", data.GetProperty("manifest").GetProperty("failed_stage").GetString());
        Assert.Equal(6, data.GetProperty("summary").GetProperty("total_units").GetInt32());
        var units = data.GetProperty("units").EnumerateArray().ToArray();
        Assert.All(units, unit => Assert.Equal(unit.GetProperty("unit_id").GetString(), unit.GetProperty("risk").GetString()));
        // The anchor is formatted to three decimals: 12.34567 becomes 12.346, and the missing z
        // shows as 0.
        Assert.Equal("x=12.346, y=5, z=0, rot=1.5", units[0].GetProperty("anchor").GetString());
        Assert.Equal("A-NOTE", units[0].GetProperty("layer").GetString());
        Assert.Equal("</script>", units[5].GetProperty("qa_findings")[1].GetProperty("severity").GetString());
    }

    [Fact]
    public void MissingReportsBecomeWarningsOnAManifestOnlyPage()
    {
        var result = Generate("""{"status":"succeeded"}""", out var html);
        Assert.Equal(["Manifest has no reports[] array.", "No QA JSON report was available; review page will show manifest only."], result.Warnings);
        Assert.Equal(2, PageData(html).GetProperty("warnings").GetArrayLength());

        // A listed report that does not exist drops the "no reports[]" warning but still leaves an
        // empty units array.
        result = Generate("""{"status":"succeeded","reports":["missing.qa.json"]}""", out html);
        Assert.Equal(["No QA JSON report was available; review page will show manifest only."], result.Warnings);
        Assert.Equal(0, PageData(html).GetProperty("units").GetArrayLength());

        File.WriteAllText(Path.Combine(_runDir, "cut.qa.json"), """{"summary":""");
        // A truncated report produces a parse warning rather than an exception.
        result = Generate("""{"status":"succeeded","reports":["cut.qa.json"]}""", out _);
        Assert.Equal(["QA JSON report could not be parsed; review page will show manifest only."], result.Warnings);

        Assert.Throws<FileNotFoundException>(() => new BatchReviewHtmlGenerator().Generate(
            new BatchReviewOptions(Path.Combine(_runDir, "none.json"), Path.Combine(_runDir, "x.html"))));
    }
}
