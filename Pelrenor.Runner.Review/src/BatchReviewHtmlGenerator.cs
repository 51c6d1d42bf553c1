/*
 * Builds a self-contained HTML review page for one batch run from a JSON run manifest and, when
 * the manifest lists one, a QA JSON report. Generate reads the manifest and resolves the report
 * path against the manifest's folder. It parses the report into summary, drawing and per-unit
 * data, giving each unit a derived risk level, and records a human-readable warning whenever the
 * report is missing or unusable. The combined model is serialized to snake_case JSON and embedded
 * in a script block, and inline script renders the whole page in the browser. The Get* helpers
 * share one rule: a missing property, or one of the wrong kind, yields an empty or zero default
 * instead of an exception.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Pelrenor.Runner.Review;

/// <summary>
/// Holds no state apart from the shared serializer options, so one instance can be reused; every
/// call to Generate rereads the input files and overwrites the output file.
/// </summary>
public sealed class BatchReviewHtmlGenerator
{
    /// <summary>
    /// Snake-case naming makes the embedded model's keys match the names the page script reads,
    /// such as generated_at, qa_report_path and source_entity_json. Renaming a model property or
    /// changing this policy quietly blanks the matching part of the page. Compact output keeps the
    /// embedded blob small.
    /// </summary>
    private static readonly JsonSerializerOptions DataJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false
    };

    /// <summary>
    /// Validates both paths, loads the manifest, optionally loads the QA report, writes the page,
    /// and returns the output path with the warnings gathered along the way. A malformed manifest
    /// or a missing path throws, while a missing, unparsable or non-object QA report only adds a
    /// warning and gives a manifest-only page.
    /// </summary>
    public BatchReviewResult Generate(BatchReviewOptions options)
    {
        // Both paths are required; null, empty or whitespace-only values throw before any file is
        // touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ManifestPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.OutputPath);

        // Making the path absolute gives a well-defined manifest directory, which is used below to
        // resolve relative report paths, even for an input like "run.json".
        var manifestPath = Path.GetFullPath(options.ManifestPath);
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException("Manifest file was not found.", manifestPath);
        }

        // Parse errors are not caught here, so a malformed manifest aborts generation with a
        // JsonException. The document is disposed when Generate returns, after ReadManifest has
        // copied out every value it needs.
        using var manifestDocument = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var manifest = manifestDocument.RootElement;
        var warnings = new List<string>();
        // GetDirectoryName returns null only for a root path; in that case relative report paths
        // are resolved against the current directory instead.
        var manifestDirectory = Path.GetDirectoryName(manifestPath) ?? Directory.GetCurrentDirectory();
        // A null result means no usable reports[] entry was found. ResolveQaJsonReportPath has
        // already added its own warning, so this case ends with two warnings, the second one added
        // in the else branch below.
        var qaJsonPath = ResolveQaJsonReportPath(manifest, manifestDirectory, warnings);
        ReportData? report = null;

        // A resolved path whose file does not exist falls back to a manifest-only page, the same
        // as having no path at all.
        if (!string.IsNullOrWhiteSpace(qaJsonPath) && File.Exists(qaJsonPath))
        {
            try
            {
                using var reportDocument = JsonDocument.Parse(File.ReadAllText(qaJsonPath));
                // TryGetProperty throws on an array or scalar root, so ReadReport is only given an
                // object root.
                if (reportDocument.RootElement.ValueKind == JsonValueKind.Object)
                {
                    report = ReadReport(reportDocument.RootElement, qaJsonPath);
                }
                else
                {
                    warnings.Add("QA JSON report root is not an object; review page will show manifest only.");
                }
            }
            catch (JsonException)
            {
                // Only JSON syntax errors become a warning; other failures, such as an unreadable
                // file, still propagate to the caller.
                warnings.Add("QA JSON report could not be parsed; review page will show manifest only.");
            }
        }
        else
        {
            warnings.Add("No QA JSON report was available; review page will show manifest only.");
        }

        // Without a report, summary and drawing are null and the unit list is empty. The page
        // script handles this with optional chaining and by counting units instead. The same
        // warnings list goes into both the page and the result, so callers see exactly what the
        // page shows.
        var model = new ReviewPageData(
            DateTimeOffset.UtcNow,
            ReadManifest(manifest, manifestPath),
            qaJsonPath,
            report?.Summary,
            report?.Drawing,
            report?.Units ?? Array.Empty<ReviewUnit>(),
            warnings);
        // Missing parent folders of the output are created, and an existing file at the path is
        // overwritten.
        var outputPath = Path.GetFullPath(options.OutputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? Directory.GetCurrentDirectory());
        // Encoding.UTF8 writes a byte-order mark ahead of the text, which agrees with the page's
        // utf-8 meta charset.
        File.WriteAllText(outputPath, CreateHtml(model), Encoding.UTF8);

        return new BatchReviewResult(outputPath, warnings);
    }

    /// <summary>
    /// Returns the first reports[] entry ending in .qa.json, compared case-insensitively, as an
    /// absolute path; relative entries resolve against the manifest's folder, not the current
    /// directory. For example, with the manifest in /runs/a and reports ["out/run.log",
    /// "out/run.QA.json", "b.qa.json"], the result is /runs/a/out/run.QA.json and the later match
    /// is ignored. With no array or no match, it records a warning and returns null.
    /// </summary>
    private static string? ResolveQaJsonReportPath(
        JsonElement manifest,
        string manifestDirectory,
        ICollection<string> warnings)
    {
        if (!manifest.TryGetProperty("reports", out var reports) || reports.ValueKind != JsonValueKind.Array)
        {
            warnings.Add("Manifest has no reports[] array.");
            return null;
        }

        foreach (var report in reports.EnumerateArray())
        {
            var path = report.GetString();
            if (!string.IsNullOrWhiteSpace(path)
                && path.EndsWith(".qa.json", StringComparison.OrdinalIgnoreCase))
            {
                // Rooted entries are returned as written, without GetFullPath normalization.
                return Path.IsPathRooted(path)
                    ? path
                    : Path.GetFullPath(Path.Combine(manifestDirectory, path));
            }
        }

        warnings.Add("Manifest reports[] did not contain a .qa.json file.");
        return null;
    }

    /// <summary>
    /// Copies the manifest into a ManifestData, turning each absent field into an empty string,
    /// false, zero or an empty collection rather than failing. This lets partial manifests still
    /// render, including the error_message and failed_stage that drive the page's failure banner.
    /// manifestPath is the absolute path computed by Generate, not a value read from the file.
    /// </summary>
    private static ManifestData ReadManifest(JsonElement manifest, string manifestPath)
    {
        return new ManifestData(
            GetString(manifest, "schema"),
            GetString(manifest, "status"),
            GetString(manifest, "generated_at"),
            GetString(manifest, "work_dir"),
            manifestPath,
            GetString(manifest, "input_dwg"),
            GetString(manifest, "output_dwg"),
            GetString(manifest, "source_language"),
            GetString(manifest, "target_language"),
            GetString(manifest, "expected_target_layer"),
            GetBoolean(manifest, "generated_fixture"),
            GetStringArray(manifest, "reports"),
            GetStringMap(manifest, "logs"),
            GetBooleanMap(manifest, "acceptance"),
            new WritebackData(
                GetNestedInt(manifest, "writeback", "written"),
                GetNestedInt(manifest, "writeback", "failed")),
            GetString(manifest, "error_message"),
            GetString(manifest, "failed_stage"));
    }

    /// <summary>
    /// Turns the report root into summary, drawing and unit data. Summary and drawing stay null
    /// when their property is absent. A summary that is present but not an object still yields a
    /// SummaryData, with every count zero. A units property that is missing or not an array leaves
    /// the list empty.
    /// </summary>
    private static ReportData ReadReport(JsonElement report, string reportPath)
    {
        var summary = report.TryGetProperty("summary", out var summaryElement)
            ? new SummaryData(
                GetString(summaryElement, "session_id"),
                GetInt(summaryElement, "total_units"),
                GetInt(summaryElement, "extracted_units"),
                GetInt(summaryElement, "draft_units"),
                GetInt(summaryElement, "approved_units"),
                GetInt(summaryElement, "written_units"),
                GetInt(summaryElement, "failed_units"),
                GetInt(summaryElement, "empty_target_units"),
                GetInt(summaryElement, "blocker_findings"),
                GetInt(summaryElement, "high_findings"),
                GetInt(summaryElement, "medium_findings"),
                GetInt(summaryElement, "low_findings"),
                GetInt(summaryElement, "glossary_conflict_findings"))
            : null;

        var drawing = report.TryGetProperty("drawing", out var drawingElement)
            ? new DrawingData(
                GetString(drawingElement, "file_name"),
                GetString(drawingElement, "file_hash"),
                GetString(drawingElement, "source_app"),
                GetString(drawingElement, "active_layout"))
            : null;

        var units = new List<ReviewUnit>();
        if (report.TryGetProperty("units", out var unitsElement)
            && unitsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var unit in unitsElement.EnumerateArray())
            {
                units.Add(ReadUnit(unit));
            }
        }

        return new ReportData(reportPath, summary, drawing, units);
    }

    /// <summary>
    /// Flattens one unit and its nested source_entity into a single table row. A missing
    /// source_entity, layer or anchor becomes a default JsonElement of kind Undefined, so every
    /// later GetString on it returns an empty string and FormatAnchor returns an empty string. A
    /// unit without an entity therefore still appears, with blank columns.
    /// </summary>
    private static ReviewUnit ReadUnit(JsonElement unit)
    {
        var source = unit.TryGetProperty("source_entity", out var sourceElement)
            ? sourceElement
            : default;
        // The ValueKind test must come first because TryGetProperty throws on a default or
        // non-object element.
        var layer = source.ValueKind == JsonValueKind.Object
            && source.TryGetProperty("layer", out var layerElement)
                ? layerElement
                : default;
        var anchor = source.ValueKind == JsonValueKind.Object
            && source.TryGetProperty("anchor", out var anchorElement)
                ? anchorElement
                : default;
        // A finding that is not an object still adds an entry, with code, severity and message all
        // empty through GetString.
        var findings = new List<ReviewFinding>();
        if (unit.TryGetProperty("qa_findings", out var findingsElement)
            && findingsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var finding in findingsElement.EnumerateArray())
            {
                findings.Add(new ReviewFinding(
                    GetString(finding, "code"),
                    GetString(finding, "severity"),
                    GetString(finding, "message")));
            }
        }

        // Risk comes only from the findings, never from the unit's own status field.
        var risk = ResolveRisk(findings);
        // The entity is also kept as indented JSON text, or "{}" when absent, because the page's
        // detail pane parses it back with JSON.parse when a row is clicked.
        return new ReviewUnit(
            GetString(unit, "unit_id"),
            GetString(unit, "source_text"),
            GetString(unit, "target_text"),
            GetString(unit, "status"),
            risk,
            GetString(source, "entity_id"),
            GetString(source, "object_handle"),
            GetString(source, "object_type"),
            GetString(layer, "name"),
            GetString(source, "space"),
            GetString(source, "layout_name"),
            FormatAnchor(anchor),
            source.ValueKind == JsonValueKind.Undefined ? "{}" : ToIndentedJson(source),
            findings);
    }

    /// <summary>
    /// Reduces the findings to one label in this order: no findings gives ok. Any
    /// layout.overflow_risk finding gives overflow, or blocker if one of those overflow findings is
    /// itself a blocker. Otherwise the highest of blocker, high and medium among all findings wins.
    /// For example, an overflow finding of severity medium next to an unrelated blocker finding
    /// yields overflow, not blocker. Each label has a matching risk-&lt;label&gt; style in the
    /// page.
    /// </summary>
    private static string ResolveRisk(IReadOnlyCollection<ReviewFinding> findings)
    {
        if (findings.Count == 0)
        {
            return "ok";
        }

        var overflow = findings
            .Where(static finding => string.Equals(finding.Code, "layout.overflow_risk", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (overflow.Any())
        {
            return overflow.Any(static finding => IsSeverity(finding, "blocker")) ? "blocker" : "overflow";
        }

        if (findings.Any(static finding => IsSeverity(finding, "blocker")))
        {
            return "blocker";
        }

        if (findings.Any(static finding => IsSeverity(finding, "high")))
        {
            return "high";
        }

        if (findings.Any(static finding => IsSeverity(finding, "medium")))
        {
            return "medium";
        }

        // Reached when findings exist but none is blocker, high or medium, which includes findings
        // whose severity is empty or unrecognized.
        return "low";
    }

    /// <summary>
    /// The comparison ignores case, so "HIGH" and "high" rank the same.
    /// </summary>
    private static bool IsSeverity(ReviewFinding finding, string severity)
    {
        return string.Equals(finding.Severity, severity, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Renders the anchor on one line, e.g. {"x": 12.34567, "y": 3} becomes x=12.346, y=3, z=0,
    /// rot=0. Missing or non-numeric coordinates print as 0. A missing anchor object gives an empty
    /// string, which the page shows as '-'.
    /// </summary>
    private static string FormatAnchor(JsonElement anchor)
    {
        if (anchor.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        // The 0.### format keeps at most three decimals, drops trailing zeros and uses the current
        // culture's decimal separator.
        return $"x={GetDouble(anchor, "x"):0.###}, y={GetDouble(anchor, "y"):0.###}, z={GetDouble(anchor, "z"):0.###}, rot={GetDouble(anchor, "rotation"):0.###}";
    }

    /// <summary>
    /// Builds the whole page as one string: the model goes into a JSON script block and inline
    /// script renders everything else in the browser, so the HTML carries no per-unit markup.
    /// </summary>
    private static string CreateHtml(ReviewPageData model)
    {
        // Rewriting every </ as <\/ keeps text in the data, such as a target string containing
        // </script>, from closing the script element early. \/ is a valid JSON escape, so
        // JSON.parse on the page restores the original characters.
        var data = JsonSerializer.Serialize(model, DataJsonOptions)
            .Replace("</", "<\\/", StringComparison.Ordinal);
        // The title is the only model value inserted as HTML, so only it goes through HtmlEncode;
        // every other value reaches the page through textContent in the script.
        var title = "Pelrenor P1 Batch Review - " + model.Manifest.Status;
        // In this $$ raw string, single braces in the CSS and script, including JavaScript ${...}
        // placeholders, are literal text, and only doubled braces interpolate C# values. The
        // script parses the embedded data, fills the header, summary metrics and artifact rows,
        // and builds each dropdown from sorted distinct unit values. It re-renders the table on
        // every search keystroke or dropdown change. Each select's element id doubles as its key
        // in the state object, so renaming one means renaming both.
        return $$"""
<!doctype html>
<html lang="zh-CN">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>{{WebUtility.HtmlEncode(title)}}</title>
  <style>
    :root { color-scheme: light; --bg:#f6f7f9; --panel:#ffffff; --line:#d8dee8; --text:#1d2430; --muted:#667085; --accent:#1864ab; --bad:#c92a2a; --warn:#b35c00; --ok:#2b8a3e; }
    * { box-sizing: border-box; }
    body { margin:0; font-family: "Segoe UI", Arial, sans-serif; background:var(--bg); color:var(--text); }
    header { padding:20px 28px 14px; border-bottom:1px solid var(--line); background:var(--panel); }
    h1 { margin:0 0 10px; font-size:22px; font-weight:650; letter-spacing:0; }
    h2 { margin:0 0 12px; font-size:16px; }
    .sub { color:var(--muted); font-size:13px; display:flex; gap:18px; flex-wrap:wrap; }
    main { padding:18px 28px 28px; display:grid; gap:16px; }
    section { background:var(--panel); border:1px solid var(--line); border-radius:6px; padding:16px; }
    .summary { display:grid; grid-template-columns: repeat(auto-fit, minmax(170px, 1fr)); gap:10px; }
    .metric { border:1px solid var(--line); border-radius:6px; padding:10px 12px; min-height:68px; background:#fbfcfe; }
    .metric span { display:block; color:var(--muted); font-size:12px; }
    .metric strong { display:block; margin-top:6px; font-size:20px; overflow-wrap:anywhere; }
    .paths { display:grid; grid-template-columns: 140px minmax(0, 1fr) 88px; gap:8px; align-items:center; font-size:13px; }
    .paths code { overflow-wrap:anywhere; white-space:normal; }
    button, select, input { font:inherit; }
    button { border:1px solid var(--line); background:#fff; color:var(--text); border-radius:5px; padding:5px 8px; cursor:pointer; }
    button:hover { border-color:var(--accent); color:var(--accent); }
    .filters { display:grid; grid-template-columns: minmax(220px, 2fr) repeat(4, minmax(130px, 1fr)); gap:10px; }
    input, select { width:100%; border:1px solid var(--line); border-radius:5px; padding:7px 8px; background:#fff; color:var(--text); }
    table { width:100%; border-collapse:collapse; table-layout:fixed; font-size:13px; }
    th, td { border-bottom:1px solid var(--line); text-align:left; padding:8px 7px; vertical-align:top; }
    th { color:#344054; background:#f8fafc; position:sticky; top:0; z-index:1; }
    td { overflow-wrap:anywhere; }
    .col-small { width:86px; }
    .col-medium { width:120px; }
    .risk { display:inline-block; border-radius:999px; padding:2px 8px; font-size:12px; border:1px solid var(--line); }
    .risk-ok { color:var(--ok); border-color:#b7dfc0; background:#edf9f0; }
    .risk-low { color:#4263eb; border-color:#c9d3ff; background:#eef2ff; }
    .risk-medium { color:var(--warn); border-color:#ffd8a8; background:#fff4e6; }
    .risk-overflow { color:#9c5a00; border-color:#ffd27a; background:#fff6e5; }
    .risk-overflow::before { content:"! "; font-weight:700; }
    .risk-high, .risk-blocker { color:var(--bad); border-color:#ffc9c9; background:#fff0f0; }
    .details { white-space:pre-wrap; background:#0f172a; color:#e6edf7; border-radius:6px; padding:12px; overflow:auto; max-height:360px; }
    .warning { color:var(--warn); }
    @media (max-width: 900px) {
      header, main { padding-left:14px; padding-right:14px; }
      .filters { grid-template-columns:1fr 1fr; }
      .paths { grid-template-columns:1fr; }
      table { min-width:900px; }
      .table-wrap { overflow:auto; }
    }
  </style>
</head>
<body>
  <header>
    <h1>Pelrenor P1 Batch Review</h1>
    <div class="sub">
      <span id="run-status"></span>
      <span id="run-languages"></span>
      <span id="run-generated"></span>
    </div>
    <div id="error-banner" style="display:none; background:var(--bad); color:#fff; padding:10px 14px; border-radius:6px; margin-top:12px; font-weight:600;"></div>
  </header>
  <main>
    <section>
      <h2>Run Summary</h2>
      <div class="summary" id="summary"></div>
    </section>
    <section>
      <h2>Artifacts</h2>
      <div class="paths" id="paths"></div>
    </section>
    <section>
      <h2>Filters</h2>
      <div class="filters">
        <input id="search" type="search" placeholder="Search source, target, unit, layer">
        <select id="risk"></select>
        <select id="objectType"></select>
        <select id="layer"></select>
        <select id="status"></select>
      </div>
    </section>
    <section>
      <h2>Translation Units <span id="unit-count"></span></h2>
      <div class="table-wrap">
        <table>
          <thead>
            <tr>
              <th class="col-medium">Unit</th>
              <th>Source</th>
              <th>Target</th>
              <th class="col-small">Risk</th>
              <th class="col-small">Object</th>
              <th class="col-medium">Layer</th>
              <th class="col-medium">Layout</th>
              <th class="col-small">Status</th>
            </tr>
          </thead>
          <tbody id="units"></tbody>
        </table>
      </div>
    </section>
    <section>
      <h2>Selected Unit Detail</h2>
      <pre class="details" id="detail">Select a row to inspect source entity and QA findings.</pre>
    </section>
  </main>
  <script type="application/json" id="tw-review-data">{{data}}</script>
  <script>
    const data = JSON.parse(document.getElementById('tw-review-data').textContent);
    const units = data.units || [];
    const byId = id => document.getElementById(id);
    const text = value => value === undefined || value === null || value === '' ? '-' : String(value);
    const unique = values => [...new Set(values.filter(Boolean).map(String))].sort((a, b) => a.localeCompare(b));
    const state = { search: '', risk: '', objectType: '', layer: '', status: '' };

    function setText(id, value) { byId(id).textContent = value; }
    function metric(label, value) {
      const item = document.createElement('div');
      item.className = 'metric';
      const caption = document.createElement('span');
      caption.textContent = label;
      const number = document.createElement('strong');
      number.textContent = text(value);
      item.append(caption, number);
      return item;
    }
    function pathRow(label, value) {
      const name = document.createElement('strong');
      name.textContent = label;
      const code = document.createElement('code');
      code.textContent = text(value);
      const copy = document.createElement('button');
      copy.type = 'button';
      copy.textContent = 'Copy';
      copy.addEventListener('click', () => navigator.clipboard?.writeText(text(value)));
      return [name, code, copy];
    }
    function fillSelect(id, label, values) {
      const select = byId(id);
      select.replaceChildren();
      const empty = document.createElement('option');
      empty.value = '';
      empty.textContent = label;
      select.append(empty);
      for (const value of values) {
        const option = document.createElement('option');
        option.value = value;
        option.textContent = value;
        select.append(option);
      }
      select.addEventListener('change', event => { state[id] = event.target.value; renderUnits(); });
    }
    function riskClass(risk) { return `risk risk-${text(risk).toLowerCase()}`; }
    function matches(unit) {
      const haystack = [unit.unit_id, unit.source_text, unit.target_text, unit.object_type, unit.layer, unit.layout_name, unit.status].join(' ').toLowerCase();
      return (!state.search || haystack.includes(state.search.toLowerCase()))
        && (!state.risk || unit.risk === state.risk)
        && (!state.objectType || unit.object_type === state.objectType)
        && (!state.layer || unit.layer === state.layer)
        && (!state.status || unit.status === state.status);
    }
    function renderUnits() {
      const tbody = byId('units');
      tbody.replaceChildren();
      const filtered = units.filter(matches);
      setText('unit-count', `(${filtered.length}/${units.length})`);
      for (const unit of filtered) {
        const row = document.createElement('tr');
        const cells = [unit.unit_id, unit.source_text, unit.target_text, unit.risk, unit.object_type, unit.layer, unit.layout_name || unit.space, unit.status];
        for (let index = 0; index < cells.length; index++) {
          const cell = document.createElement('td');
          if (index === 3) {
            const badge = document.createElement('span');
            badge.className = riskClass(unit.risk);
            badge.textContent = text(unit.risk);
            cell.append(badge);
          } else {
            cell.textContent = text(cells[index]);
          }
          row.append(cell);
        }
        row.addEventListener('click', () => {
          byId('detail').textContent = JSON.stringify({
            unit_id: unit.unit_id,
            entity_id: unit.entity_id,
            object_handle: unit.object_handle,
            anchor: unit.anchor,
            source_entity: JSON.parse(unit.source_entity_json || '{}'),
            qa_findings: unit.qa_findings || []
          }, null, 2);
        });
        tbody.append(row);
      }
    }

    setText('run-status', `Status: ${text(data.manifest.status)}`);
    setText('run-languages', `${text(data.manifest.source_language)} -> ${text(data.manifest.target_language)}`);
    setText('run-generated', `Review: ${text(data.generated_at)}`);
    if (data.manifest.error_message) {
      const errorBanner = byId('error-banner');
      errorBanner.style.display = 'block';
      errorBanner.textContent = `Pipeline failed at stage '${data.manifest.failed_stage}': ${data.manifest.error_message}`;
    }
    byId('summary').append(
      metric('Units', data.summary?.total_units ?? units.length),
      metric('Written', data.manifest.writeback?.written),
      metric('Failed', data.manifest.writeback?.failed),
      metric('Blocker', data.summary?.blocker_findings),
      metric('High', data.summary?.high_findings),
      metric('Medium', data.summary?.medium_findings),
      metric('Target Layer', data.manifest.expected_target_layer)
    );
    const paths = byId('paths');
    for (const row of [
      pathRow('Manifest', data.manifest.manifest_path),
      pathRow('Input DWG', data.manifest.input_dwg),
      pathRow('Output DWG', data.manifest.output_dwg),
      pathRow('QA JSON', data.qa_report_path),
      pathRow('Main Log', data.manifest.logs?.main_stdout),
      pathRow('Verify Log', data.manifest.logs?.verify_stdout)
    ]) {
      paths.append(...row);
    }
    if ((data.warnings || []).length > 0) {
      const warning = document.createElement('div');
      warning.className = 'warning';
      warning.textContent = data.warnings.join(' ');
      paths.append(document.createElement('strong'), warning, document.createElement('span'));
    }
    fillSelect('risk', 'All risks', unique(units.map(unit => unit.risk)));
    fillSelect('objectType', 'All objects', unique(units.map(unit => unit.object_type)));
    fillSelect('layer', 'All layers', unique(units.map(unit => unit.layer)));
    fillSelect('status', 'All statuses', unique(units.map(unit => unit.status)));
    byId('search').addEventListener('input', event => { state.search = event.target.value; renderUnits(); });
    renderUnits();
  </script>
</body>
</html>
""";
    }

    /// <summary>
    /// Produces the entity snapshot for the detail pane; the indentation only shapes this stored
    /// text, since the page re-parses the value and re-indents it with JSON.stringify.
    /// </summary>
    private static string ToIndentedJson(JsonElement value)
    {
        return JsonSerializer.Serialize(value, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// Strings come back as their value, and other kinds come back through JsonElement.ToString,
    /// e.g. the number 42 becomes "42". A missing property, a null value or a non-object input
    /// gives an empty string, which the page renders as '-'.
    /// </summary>
    private static string GetString(JsonElement value, string propertyName)
    {
        if (value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(propertyName, out var property)
            && property.ValueKind != JsonValueKind.Null
            && property.ValueKind != JsonValueKind.Undefined)
        {
            return property.ValueKind == JsonValueKind.String
                ? property.GetString() ?? string.Empty
                : property.ToString();
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts an integer number or a numeric string, e.g. 7 and "7" both give 7. A fractional
    /// number such as 3.5, a value outside the int range, or anything else gives 0, so a zero count
    /// can also mean an unreadable one.
    /// </summary>
    private static int GetInt(JsonElement value, string propertyName)
    {
        if (value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(propertyName, out var property))
        {
            if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var number))
            {
                return number;
            }

            if (property.ValueKind == JsonValueKind.String && int.TryParse(property.GetString(), out var parsed))
            {
                return parsed;
            }
        }

        return 0;
    }

    /// <summary>
    /// A parent that is missing, or present but not an object, yields 0, because GetInt checks the
    /// element's kind itself.
    /// </summary>
    private static int GetNestedInt(JsonElement value, string parentName, string propertyName)
    {
        return value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(parentName, out var parent)
                ? GetInt(parent, propertyName)
                : 0;
    }

    /// <summary>
    /// Only JSON numbers count; unlike GetInt, a numeric string such as "1.5" gives 0.
    /// </summary>
    private static double GetDouble(JsonElement value, string propertyName)
    {
        if (value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetDouble(out var number))
        {
            return number;
        }

        return 0;
    }

    /// <summary>
    /// Only a literal true counts; the string "true", the number 1, null or a missing property all
    /// give false.
    /// </summary>
    private static bool GetBoolean(JsonElement value, string propertyName)
    {
        return value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// JSON null and blank or whitespace entries are dropped, so the result can be shorter than the
    /// JSON array.
    /// </summary>
    private static IReadOnlyList<string> GetStringArray(JsonElement value, string propertyName)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty(propertyName, out var property)
            || property.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        return property.EnumerateArray()
            .Select(static item => item.GetString())
            .Where(static item => !string.IsNullOrWhiteSpace(item))
            .Select(static item => item!)
            .ToArray();
    }

    /// <summary>
    /// Non-string values are kept as their JSON text rather than dropped. The page reads the
    /// main_stdout and verify_stdout keys of the logs map for its artifact rows.
    /// </summary>
    private static IReadOnlyDictionary<string, string> GetStringMap(JsonElement value, string propertyName)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty(propertyName, out var property)
            || property.ValueKind != JsonValueKind.Object)
        {
            return new Dictionary<string, string>();
        }

        return property.EnumerateObject()
            .ToDictionary(
                item => item.Name,
                item => (item.Value.ValueKind == JsonValueKind.String ? item.Value.GetString() : null) ?? item.Value.ToString());
    }

    /// <summary>
    /// Any value other than a literal true, including the string "true", maps to false, so every
    /// key present in the object keeps an entry.
    /// </summary>
    private static IReadOnlyDictionary<string, bool> GetBooleanMap(JsonElement value, string propertyName)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty(propertyName, out var property)
            || property.ValueKind != JsonValueKind.Object)
        {
            return new Dictionary<string, bool>();
        }

        return property.EnumerateObject()
            .ToDictionary(item => item.Name, item => item.Value.ValueKind == JsonValueKind.True);
    }
}
