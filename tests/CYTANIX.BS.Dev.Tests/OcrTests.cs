/*
 * Integration tests that post images to the dev OCR endpoints through the shared app client and
 * check the JSON answers, the requests StandInServer records and the image files written under
 * App_Data. Every call goes through PostAsync, which wraps the image text in a one-element JSON
 * array: base64 file bytes, or a URL when remote=1. Most answers are checked by AssertWords
 * against the same printed text. StandInServer.Requests keeps growing across tests, so counts are
 * compared with values read at the start of a test.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using Stubs.Server;
using Xunit;

namespace CYTANIX.BS.Dev.Tests;

[Collection("app")]
public class OcrTests(AppFixture app)
{
    /// <summary>
    /// Relative route prefix. Each test appends a kind, the owner, an optional system segment and a
    /// query.
    /// </summary>
    private const string Api = "bs/api/v3/dev/ocr/";

    /// <summary>
    /// Reads from the Data folder under the test output directory and returns base64, the form the
    /// endpoints take in the body.
    /// </summary>
    private static string Image(string file) => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", file)));

    /// <summary>
    /// The body is parsed whatever the status code, so refusals that answer a JSON error still come
    /// back as a JObject.
    /// </summary>
    private async Task<JObject> PostAsync(string route, string image)
    {
        var response = await app.Client.PostAsync(Api + route, new StringContent(new JArray(image).ToString(), Encoding.UTF8, "application/json"));
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Passing needs exactly one result whose words field is the printed sample text, and a logId
    /// on the answer.
    /// </summary>
    private static void AssertWords(JObject json)
    {
        Assert.True((bool)json["success"]);
        Assert.Equal(1, (int)json["count"]);
        Assert.Equal("HELLO OCR 2026", (string)json["data"][0]["words"]);
        Assert.NotNull(json["logId"]);
    }

    [Fact]
    public async Task EveryKindReadsThePrintedTextAndTheImageIsSaved()
    {
        var folder = Path.Combine(app.ContentRoot, "App_Data", "Ocr", "demo");
        // Zero when the folder does not exist yet. The search is recursive, so PNG files in any
        // subfolder count.
        var saved = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.png", SearchOption.AllDirectories).Length : 0;
        var image = Image("ocr-sample.png");
        var tokens = StandInServer.Requests.Count(p => p.Split('?')[0] == "/baidu/oauth/2.0/token");
        string[] kinds = ["bankcard", "covid/test", "doc/dnalysis", "facade", "formula", "health/code", "health/report", "idcard", "insurance/documents",
            "intelligent/ocr", "business/license", "lottery", "medical/detail", "medical/invoice", "medical/outpatient", "medical/prescription",
            "medical/recipts/classify", "medical/record", "medical/report/detection", "medical/statement", "medical/summary",
            "medical/summary/diagnosis", "meter", "travel/card", "general/basic", "general", "accurate/basic", "accurate"];
        foreach (var kind in kinds)
        {
            // side=back goes on every kind because the idcard kind refuses a missing or unknown
            // side, as the idcard test shows. All the other kinds still answer the words with it.
            AssertWords(await PostAsync(kind + "/demo?side=back", image));
        }
        // All 28 kinds together may add at most one token request, so the token is fetched once
        // and reused. Zero is also accepted in case an earlier test already fetched it.
        Assert.True(StandInServer.Requests.Count(p => p.Split('?')[0] == "/baidu/oauth/2.0/token") <= tokens + 1);
        await Task.Delay(200);
        // One new PNG per kind, 28 in all, counted against the number taken before the loop. The
        // 200 ms pause before counting gives files written after the responses time to appear.
        Assert.Equal(saved + kinds.Length, Directory.GetFiles(folder, "*.png", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public async Task EachTenantGetsATokenForItsOwnCredentials()
    {
        var image = Image("ocr-sample.png");
        // The demo request comes first, so a token for the demo credentials exists before the
        // second tenant asks. The failure that follows shows that token is not reused for other
        // credentials.
        AssertWords(await PostAsync("general/demo", image));
        // TemporaryTenant takes a config file name and a function of the new owner id that builds
        // its JSON, here with secretKey set to wrong. It is disposed at the end of the test.
        using var tenant = new TemporaryTenant(app, "dev_baidu.json", _ => "{\"dev\":{\"baidu\":{\"ai\":{\"secretKey\":\"wrong\"}}}}");
        var response = await app.Client.PostAsync(Api + $"general/{tenant.OwnerId}", new StringContent(new JArray(image).ToString(), Encoding.UTF8, "application/json"));
        Assert.False(response.IsSuccessStatusCode);
    }

    [Fact]
    public async Task IdCardNeedsAValidSideAndGetsTheParamsItAdds()
    {
        var image = Image("ocr-sample.png");
        // A missing side and the unknown value left must both answer errorCode 405001.
        foreach (var query in new[] { "", "?side=left" })
        {
            var refused = await PostAsync("idcard/demo" + query, image);
            Assert.Equal(405001, (int)refused["error"]["errorCode"]);
        }
        // With the app system segment and photo=1, the answer carries imageStatus, idcardType and
        // photoLocation besides the words.
        var front = await PostAsync("idcard/demo/app?side=front&photo=1", image);
        AssertWords(front);
        Assert.Equal("normal", (string)front["imageStatus"]);
        Assert.Equal("normal", (string)front["idcardType"]);
        Assert.NotNull(front["photoLocation"]);
        // Without photo=1 the photoLocation key must be absent. The JObject indexer gives null for
        // a missing key, but not for a JSON null value.
        Assert.Null((await PostAsync("idcard/demo?side=front", image))["photoLocation"]);
    }

    [Fact]
    public async Task RemoteImageIsFetchedOrRefused()
    {
        // With remote=1 the body holds a URL instead of base64, and the image is fetched from
        // StandInServer.
        AssertWords(await PostAsync("general/demo?remote=1", StandInServer.DefaultUrl + "/static/ocr/sample.png"));
        // A URL StandInServer cannot serve answers success false and errorCode 40511102 instead of
        // an OCR result.
        var refused = await PostAsync("general/demo?remote=1", StandInServer.DefaultUrl + "/static/ocr/missing.png");
        Assert.False((bool)refused["success"]);
        Assert.Equal(40511102, (int)refused["error"]["errorCode"]);
    }

    [Fact]
    public async Task NodeModulePostProcessesTheResult()
    {
        // _nodemkey and _nodejs change the answer shape. The text, the echoed module key, the
        // provider name and a secured flag replace the data array that AssertWords expects.
        var json = await PostAsync("meter/demo?_nodemkey=ocrtext&_nodejs=1", Image("ocr-sample.png"));
        Assert.True((bool)json["success"]);
        Assert.Equal("HELLO OCR 2026", (string)json["text"]);
        Assert.Equal("ocrtext", (string)json["mkey"]);
        Assert.Equal("baidu", (string)json["provider"]);
        Assert.True((bool)json["secured"]);
    }

    [Fact]
    public async Task TurnedJpegIsReadUpright()
    {
        // The rotated JPEG must give the same words as the upright PNG.
        AssertWords(await PostAsync("accurate/demo", Image("turned.jpg")));
    }
}
