/*
 * Integration tests of the batch-run HTTP API, run in-process through `ApiFactory` in Production.
 * They cover ingest, fetch, list, validation errors and idempotent replay. All tests in the class
 * share one factory, and with it the same stored runs, so each test uses its own tenant id to keep
 * its listings apart. `Body` wraps a manifest in an ingest request, and `Post` sends it with an
 * optional Idempotency-Key.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Pelrenor.Server.Api.Tests;

/// <summary>
/// The program as `dotnet run` starts it: Production, where a bad query or body is a 400.
/// </summary>
public sealed class ApiFactory : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment("Production");
}

/// <summary>
/// The class fixture creates one host for every test here, so runs posted by one test stay visible
/// to the others.
/// </summary>
public sealed class BatchRunApiTests : IClassFixture<ApiFactory>
{
    private readonly HttpClient _client;

    public BatchRunApiTests(ApiFactory factory) => _client = factory.CreateClient();

    private static string Body(string tenant, string request, string manifest = """
        {"status":"succeeded","generated_at":"2026-01-02T03:04:05Z","input_dwg":" in.dwg ","output_dwg":"out.dwg",
         "review_html":"review.html","reports":["a.qa.json"," "],"logs":{"main_stdout":"main.txt"},
         "writeback":{"written":3,"failed":1},"acceptance":{"l0_business_flow":true,"l1_clean_process":true,"l2_persisted_dwg":false}}
        """) => $$"""{"request_id":"{{request}}","tenant_id":"{{tenant}}","project_id":"p1","manifest":{{manifest}}}""";

    private async Task<(HttpResponseMessage Response, JsonElement Json)> Post(string body, string? key = null)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, "/api/v1/batch-runs")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        if (key is not null)
        {
            message.Headers.Add("Idempotency-Key", key);
        }

        var response = await _client.SendAsync(message);
        // The body is parsed whatever the status code, so error envelopes come back as JSON too.
        return (response, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    [Fact]
    public async Task HealthAndServerInfoAnswer()
    {
        // Exact string comparison pins property order and the absence of whitespace in these
        // payloads.
        Assert.Equal("""{"status":"ok","service":"Pelrenor.Server.Api","contract_version":"0.1.0"}""",
            await _client.GetStringAsync("/healthz"));
        Assert.Equal("""{"service_name":"Pelrenor.Server.Api","api_version":"v1","capabilities":["batch_run_ingest","batch_run_query","manifest_review_index"]}""",
            await _client.GetStringAsync("/api/v1/server-info"));
    }

    [Fact]
    public async Task PostStoresRunThatGetAndListReturn()
    {
        var (response, json) = await Post(Body("t-create", "r1"));
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var run = json.GetProperty("batch_run");
        var runId = run.GetProperty("run_id").GetString()!;
        Assert.Equal($"/api/v1/batch-runs/{runId}", response.Headers.Location!.OriginalString);
        // The padded " in.dwg " is stored trimmed.
        Assert.Equal("in.dwg", run.GetProperty("input_dwg").GetString());
        // The request names no languages, so the source defaults to zh-CN.
        Assert.Equal("zh-CN", run.GetProperty("source_language").GetString());
        // The blank report entry is dropped, leaving one.
        Assert.Equal(1, run.GetProperty("reports").GetArrayLength());
        Assert.Equal(1, run.GetProperty("writeback").GetProperty("failed").GetInt32());
        // The warnings are derived from the manifest: failed=1 gives
        // writeback_failed_items_present, and l2_persisted_dwg=false gives the second warning, in
        // that order.
        Assert.Equal("""["writeback_failed_items_present","l2_persisted_dwg_not_confirmed"]""", json.GetProperty("warnings").GetRawText());

        var fetched = await _client.GetFromJsonAsync<JsonElement>($"/api/v1/batch-runs/{runId}");
        // Fetching by id returns exactly the run object the POST returned.
        Assert.Equal(run.GetRawText(), fetched.GetRawText());

        await Post(Body("t-create", "r2"));
        await Post(Body("t-other", "r3"));
        var list = await _client.GetFromJsonAsync<JsonElement[]>("/api/v1/batch-runs?tenant_id=t-create&project_id=p1");
        // The list is filtered by tenant and project and ordered newest first, so r3 of t-other is
        // absent and r2 precedes r1.
        Assert.Equal(["r2", "r1"], list!.Select(item => item.GetProperty("request_id").GetString()));
        // A limit of 0 and an offset of -1 still return a page, here holding only the newest run.
        var limited = await _client.GetFromJsonAsync<JsonElement[]>("/api/v1/batch-runs?tenant_id=t-create&project_id=p1&limit=0&offset=-1");
        Assert.Equal("r2", Assert.Single(limited!).GetProperty("request_id").GetString());
        // Listing without project_id is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/v1/batch-runs?tenant_id=t-create")).StatusCode);
    }

    [Fact]
    public async Task UnknownRunIsNotFoundEnvelope()
    {
        var response = await _client.GetAsync("/api/v1/batch-runs/run_nope");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        // Unknown ids get the shared error envelope, with empty details and a null request_id.
        Assert.Equal("""{"error":{"code":"TW_NOT_FOUND","message":"Batch run was not found: run_nope","details":[],"request_id":null}}""",
            await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ValidationFailuresAreReportedTogether()
    {
        // Every field problem is reported in one response, in field order. Whitespace and empty
        // strings count as missing values, and the raw request_id " " is echoed back.
        var (response, json) = await Post("""{"request_id":" ","tenant_id":"","project_id":null,"manifest":null}""");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("""{"code":"TW_CONTRACT_VALIDATION_FAILED","message":"Request validation failed.","details":[{"field":"request_id","reason":"required"},{"field":"tenant_id","reason":"required"},{"field":"project_id","reason":"required"},{"field":"manifest","reason":"missing"}],"request_id":" "}""",
            json.GetProperty("error").GetRawText());

        (response, json) = await Post(Body("t-valid", "r1", "{}"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(["manifest.status", "manifest.input_dwg", "manifest.output_dwg"],
            json.GetProperty("error").GetProperty("details").EnumerateArray().Select(detail => detail.GetProperty("field").GetString()));
    }

    [Fact]
    public async Task ManifestWithOnlyRequiredFieldsTakesDefaults()
    {
        // "ok" is accepted as a status, and an unparsable generated_at becomes null instead of a
        // validation error.
        var (response, json) = await Post(Body("t-min", "r1", """{"status":"ok","generated_at":"not a date","input_dwg":"a","output_dwg":"b"}"""));
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var run = json.GetProperty("batch_run");
        Assert.Equal("", run.GetProperty("review_html").GetString());
        Assert.Equal(JsonValueKind.Null, run.GetProperty("manifest_generated_at").ValueKind);
        Assert.Equal("en-US", run.GetProperty("target_language").GetString());
        // With no acceptance block, l2 is still reported as not confirmed, and no writeback block
        // means no writeback warning.
        Assert.Equal("""["l2_persisted_dwg_not_confirmed"]""", json.GetProperty("warnings").GetRawText());
    }

    [Fact]
    public async Task SameIdempotencyKeyReplaysWithinTenantOnly()
    {
        var (first, firstJson) = await Post(Body("t-idem", "r1"), "key-1");
        // Same key and tenant with a different request_id replays the first run with 200 and no
        // warnings.
        var (replay, replayJson) = await Post(Body("t-idem", "r2"), "key-1");
        // The same key under another tenant creates a new run, so keys are scoped per tenant.
        var (otherTenant, otherJson) = await Post(Body("t-idem-2", "r1"), "key-1");

        Assert.Equal(HttpStatusCode.Created, first.StatusCode);
        Assert.Equal(HttpStatusCode.OK, replay.StatusCode);
        Assert.Equal(HttpStatusCode.Created, otherTenant.StatusCode);
        var runId = firstJson.GetProperty("batch_run").GetProperty("run_id").GetString();
        Assert.Equal(runId, replayJson.GetProperty("batch_run").GetProperty("run_id").GetString());
        Assert.Equal("[]", replayJson.GetProperty("warnings").GetRawText());
        Assert.NotEqual(runId, otherJson.GetProperty("batch_run").GetProperty("run_id").GetString());
    }
}
