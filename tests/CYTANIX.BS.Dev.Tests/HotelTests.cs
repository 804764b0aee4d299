using System.Web;
using Newtonsoft.Json.Linq;
using Stubs.Server;
using Xunit;

namespace CYTANIX.BS.Dev.Tests;

[Collection("app")]
public class HotelTests(AppFixture app)
{
    private const string Api = "bs/api/v3/dev/hotel/";

    private static List<string> ProviderRequests() => StandInServer.Requests.Where(p => p.StartsWith("/elong/rest?")).ToList();

    /// <summary>
    /// The user and the request data of the last signed search the stand-in received.
    /// </summary>
    private static (string User, JToken Request) LastSearch()
    {
        // Splitting at the first question mark only keeps any later ones inside the query. Last
        // throws if no provider call has been logged yet. The data value is JSON whose Request
        // member holds the search fields.
        var query = HttpUtility.ParseQueryString(ProviderRequests().Last().Split('?', 2)[1]);
        return (query["user"], JToken.Parse(query["data"])["Request"]);
    }

    [Fact]
    public async Task SearchAnswersMappedHotelsWithPagingForTwoQueries()
    {
        // Page 2 of size 3 over the 4 matches holds just the fourth hotel, so data has a single
        // entry.
        var beijing = await app.GetJsonAsync(Api + "demo/app/hotel-list/page/x?cityId=0101&query=北京&pageIndex=2&pageSize=3");
        Assert.True((bool)beijing["success"]);
        Assert.Equal(4, (int)beijing["paging"]["totalCount"]);
        Assert.Equal(2, (int)beijing["paging"]["pageIndex"]);
        var only = Assert.Single(beijing["data"]);
        Assert.Equal("90101348", (string)only["id"]);
        Assert.Equal("北京望京商务酒店", (string)only["name"]);
        Assert.Equal(3, (int)only["star"]);
        Assert.Equal(460, (double)only["price"]);

        var shanghai = await app.GetJsonAsync(Api + "demo/app/hotel-list/page/x?cityId=0201&query=外滩");
        Assert.Equal(1, (int)shanghai["paging"]["totalCount"]);
        Assert.Equal("上海市黄浦区中山东一路18号", (string)shanghai["data"][0]["address"]);
    }

    [Theory]
    [InlineData("page", "x", true)]
    [InlineData("list", "page", true)]
    [InlineData("list", "x", false)]
    public async Task PagingIsAnsweredOnlyWhenResFieldOrRmtAsks(string resField, string rmt, bool paged)
    {
        // Paging is filled when the result field or the rmt segment is "page". With list and x it
        // comes back as JSON null, while every case still returns the two Shanghai hotels.
        var json = await app.GetJsonAsync(Api + $"demo/app/hotel-list/{resField}/{rmt}?cityId=0201");
        Assert.Equal(2, json["data"].Count());
        Assert.Equal(paged, json["paging"].Type != JTokenType.Null);
    }

    [Fact]
    public async Task RawAnswerAndInitSkipTheMapping()
    {
        // The ori suffix gives back the provider's own answer, with its PascalCase Result, instead
        // of the mapped success/data shape.
        var raw = JToken.Parse(await app.Client.GetStringAsync(Api + "demo/app/hotel-list/page/x/ori?cityId=0201"));
        Assert.Equal(2, (int)raw["Result"]["Count"]);
        Assert.Equal("上海陆家嘴酒店", (string)raw["Result"]["Hotels"][1]["Detail"]["HotelName"]);

        var before = ProviderRequests().Count;
        var init = await app.GetJsonAsync(Api + "demo/app/hotel-list/page/x?_init=true&cityId=0201");
        Assert.True((bool)init["success"]);
        Assert.Empty(init["data"]);
        Assert.Equal(before, ProviderRequests().Count);
    }

    [Fact]
    public async Task DatesAndRadiusDefaultWhenNotGiven()
    {
        await app.GetJsonAsync(Api + "demo/app/hotel-list/list/x?cityId=0101&lng=116.4012&lat=39.9003");
        var request = LastSearch().Request;
        // With no dates the search runs from today to tomorrow. With coordinates but no radius,
        // the radius sent is 5000.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)request["ArrivalDate"]);
        Assert.Equal(DateTime.Now.AddDays(1).ToString("yyyy-MM-dd"), (string)request["DepartureDate"]);
        Assert.Equal("5000", (string)request["Radius"]);
        Assert.Equal("All", (string)request["PaymentType"]);

        await app.GetJsonAsync(Api + "demo/app/hotel-list/list/x?cityId=0101&startDate=2027-01-02&endDate=2027-01-05&lng=116.4012&lat=39.9003&radius=800");
        request = LastSearch().Request;
        Assert.Equal("2027-01-02", (string)request["ArrivalDate"]);
        Assert.Equal("800", (string)request["Radius"]);

        await app.GetJsonAsync(Api + "demo/app/hotel-list/list/x?cityId=0101");
        // Without lng and lat no Radius member is sent at all, not even the default.
        Assert.Null(LastSearch().Request["Radius"]);
    }

    [Fact]
    public async Task SystemCredentialsOverrideTheOwnersKeyByKey()
    {
        // The user that signs the search follows the owner and app: demo/app and demo/expired sign
        // as demo-elong-user, demo/other as demo-other-user.
        await app.GetJsonAsync(Api + "demo/app/hotel-list/list/x?cityId=0201");
        Assert.Equal("demo-elong-user", LastSearch().User);

        var other = await app.GetJsonAsync(Api + "demo/other/hotel-list/list/x?cityId=0201");
        Assert.Equal("demo-other-user", LastSearch().User);
        Assert.Equal(2, other["data"].Count());

        var refused = JToken.Parse(await app.Client.GetStringAsync(Api + "demo/expired/hotel-list/list/x/ori?cityId=0201"));
        Assert.Equal("demo-elong-user", LastSearch().User);
        Assert.Equal("H000997", (string)refused["Code"]);
    }

    [Fact]
    public async Task DownloadsWriteStaticFilesDetailsAndErrorMarkersAndTheRetryMovesThem()
    {
        // Both folders are removed first so that files left by an earlier run cannot satisfy the
        // waits below.
        var root = Path.Combine(app.ContentRoot, "DataElong");
        var retried = Path.Combine(app.ContentRoot, "DataElongError");
        foreach (var folder in new[] { root, retried })
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        Assert.True((bool)(await app.GetJsonAsync(Api + "elong/static"))["success"]);
        await WaitForAsync(Path.Combine(root, "hotellist.xml"));
        await WaitForAsync(Path.Combine(root, "citylist.xml"));

        // A detail file left in the root from the older layout is moved, not fetched again.
        File.WriteAllText(Path.Combine(root, "detail_90101045.xml"), "<HotelDetail>kept</HotelDetail>");
        // Checked right after the call in the first page folder 000000000: hotel 90201150 gets its
        // downloaded XML, and 90109999, whose download fails, gets an error marker.
        Assert.True((bool)(await app.GetJsonAsync(Api + "elong/detail"))["success"]);
        var page = Path.Combine(root, "000000000");
        Assert.Equal("<HotelDetail>kept</HotelDetail>", File.ReadAllText(Path.Combine(page, "detail_90101045.xml")));
        Assert.Contains("<Name>上海陆家嘴酒店</Name>", File.ReadAllText(Path.Combine(page, "detail_90201150.xml")));
        // An error marker holds the address of the detail that could not be fetched.
        Assert.Equal("http://api.elongstatic.com/xml/v2.0/hotel/cn/99/90109999.xml", File.ReadAllText(Path.Combine(page, "error_90109999.xml")));
        Assert.Equal(7, Directory.GetFiles(page).Length);

        // Empty markers in the root are enough for the retry. 90201049 now downloads into
        // DataElongError, 90109999 fails again and gets a marker there, and both root markers are
        // removed.
        File.WriteAllText(Path.Combine(root, "error_90109999.xml"), "");
        File.WriteAllText(Path.Combine(root, "error_90201049.xml"), "");
        Assert.True((bool)(await app.GetJsonAsync(Api + "elong/detail/error"))["success"]);
        await WaitForAsync(Path.Combine(retried, "detail_90201049.xml"));
        await WaitForAsync(Path.Combine(retried, "error_90109999.xml"));
        await WaitForAsync(Path.Combine(root, "error_90109999.xml"), false);
        await WaitForAsync(Path.Combine(root, "error_90201049.xml"), false);
    }

    /// <summary>
    /// Polls every 100 ms for up to 50 rounds, about five seconds, until the file's presence
    /// matches exists. The final assert then makes a timeout fail with the actual state.
    /// </summary>
    private static async Task WaitForAsync(string file, bool exists = true)
    {
        for (var i = 0; i < 50 && File.Exists(file) != exists; i++)
        {
            await Task.Delay(100);
        }
        Assert.Equal(exists, File.Exists(file));
    }
}
