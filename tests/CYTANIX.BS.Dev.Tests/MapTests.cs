using CYTANIX.BS.Dev.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYTANIX.BS.Dev.Tests;

[Collection("app")]
public class MapTests(AppFixture app)
{
    // Tiananmen in the stand-in's data: gcj02 and bd09; wgs84 is gcj02 less the usual Beijing offset.
    private static readonly double[] Gcj02 = [116.397477, 39.908692];
    private static readonly double[] Bd09 = [116.40385, 39.915035];
    private static readonly double[] Wgs84 = [116.391236, 39.907291];

    /// <summary>
    /// bd09 and BAIDU expect the bd09 point and gcj02 expects its own. Every other name, wgs84 and
    /// GPS included, expects the wgs84 point.
    /// </summary>
    private static double[] Expected(string coord) => coord switch { "gcj02" => Gcj02, "bd09" or "BAIDU" => Bd09, _ => Wgs84 };

    [Theory]
    [InlineData("demo", "bd09")]
    [InlineData("demo", "gcj02")]
    [InlineData("demo", "wgs84")]
    [InlineData("demo/app", "bd09")]
    [InlineData("demo/app", "gcj02")]
    [InlineData("demo/app", "wgs84")]
    [InlineData("demo", "GPS")]
    [InlineData("demo/app", "BAIDU")]
    public async Task AddressIsGeocodedIntoTheAskedSystemOnBothProviders(string tenant, string coord)
    {
        var json = await app.GetJsonAsync($"bs/api/v3/dev/map/address/{tenant}?address=北京市天安门&coord={coord}");
        Assert.True((bool)json["success"]);
        // A tolerance of 0.00001 degrees is about a metre.
        Assert.Equal(Expected(coord)[0], (double)json["data"]["lng"], 0.00001);
        Assert.Equal(Expected(coord)[1], (double)json["data"]["lat"], 0.00001);

        using var scope = app.Factory.Services.CreateScope();
        var ids = tenant.Split('/');
        // The tenant path splits into an owner and an optional app, so "demo" is called with app
        // null. The direct result must match the HTTP one to 1e-7 degrees.
        var direct = scope.ServiceProvider.GetRequiredService<MapSearchService>().GetAddress("北京市天安门", coord, ids[0], ids.Length > 1 ? ids[1] : null);
        Assert.Equal((double)json["data"]["lng"], direct.Data.Lng, 0.0000001);
        Assert.Equal((double)json["data"]["lat"], direct.Data.Lat, 0.0000001);
    }

    [Theory]
    [InlineData("demo")]
    [InlineData("demo/app")]
    public async Task AddressWithUrlReservedCharactersIsSentWhole(string tenant)
    {
        // Escaping turns the space and # into %20 and %23, so the whole address reaches the API.
        // Left raw, # would start a URL fragment and cut the address short.
        var json = await app.GetJsonAsync($"bs/api/v3/dev/map/address/{tenant}?address={Uri.EscapeDataString("北京市天安门 #东门")}&coord=gcj02");
        Assert.True((bool)json["success"]);
        Assert.Equal(Gcj02[0], (double)json["data"]["lng"], 0.00001);

        using var scope = app.Factory.Services.CreateScope();
        var ids = tenant.Split('/');
        Assert.True(scope.ServiceProvider.GetRequiredService<MapSearchService>().GetAddress("北京市天安门 #东门", "gcj02", ids[0], ids.Length > 1 ? ids[1] : null).Success);
    }

    [Theory]
    [InlineData("demo", "116.40385", "39.915035", "天安门广场附近")]
    [InlineData("demo/app", "116.397477", "39.908692", "天安门广场")]
    public async Task PointIsReverseGeocodedToItsArea(string tenant, string lng, string lat, string description)
    {
        // Each tenant gets the point in a different system, bd09 for demo and gcj02 for demo/app.
        // Both resolve to the same district and area code, and only the description differs.
        var json = await app.GetJsonAsync($"bs/api/v3/dev/map/position/{tenant}?lng={lng}&lat={lat}");
        Assert.True((bool)json["success"]);
        Assert.Equal("110101", (string)json["data"]["areaCode"]);
        Assert.Equal("东城区", (string)json["data"]["district"]);
        Assert.Equal("东长安街", (string)json["data"]["village"]);
        Assert.Equal(description, (string)json["data"]["description"]);
    }

    [Theory]
    [InlineData("demo")]
    [InlineData("demo/app")]
    public async Task PointWithoutAreaGetsTheDefaultAreaAndFailure(string tenant)
    {
        // A point with no area fails, yet data still carries the default description and area code
        // 110101.
        var json = await app.GetJsonAsync($"bs/api/v3/dev/map/position/{tenant}?lng=10&lat=10");
        Assert.False((bool)json["success"]);
        Assert.Equal("默认位置", (string)json["data"]["description"]);
        Assert.Equal("110101", (string)json["data"]["areaCode"]);
    }

    [Fact]
    public async Task BaiduPlacesComeConvertedWithDistancesFromPointAndUser()
    {
        // The first place is the search centre itself, so its distance is 0. The user point lies
        // 0.009366 degrees of latitude and 0.000451 of longitude away: about 1041 m and 35 m,
        // roughly 1042 m in all, hence the 1030 to 1060 range.
        var json = await app.GetJsonAsync("bs/api/v3/dev/map/place/demo?query=景点&lng=116.397477&lat=39.908692&radius=3000&pageSize=5&coord=gcj02&_userLng=116.397026&_userLat=39.918058");
        Assert.Equal(2, (int)json["paging"]["totalCount"]);
        var first = json["data"][0];
        Assert.Equal("天安门", (string)first["name"]);
        Assert.Equal(Gcj02[0], (double)first["lng"], 0.00001);
        Assert.Equal(0, (int)first["distance"]);
        Assert.InRange((int)first["currentDistance"], 1030, 1060);
        Assert.Equal(116.397026, (double)first["currentLng"]);
    }

    [Fact]
    public async Task TencentPlacesArePagedWithTotal()
    {
        // With pageSize 1, page 1 holds Tiananmen and page 2 the Palace Museum, out of a total of
        // 2, both given in bd09 as asked.
        var first = await app.GetJsonAsync("bs/api/v3/dev/map/place/demo/app?query=景点&lng=116.397477&lat=39.908692&radius=3000&pageIndex=1&pageSize=1&coord=bd09");
        var second = await app.GetJsonAsync("bs/api/v3/dev/map/place/demo/app?query=景点&lng=116.397477&lat=39.908692&radius=3000&pageIndex=2&pageSize=1&coord=bd09");
        Assert.Equal(2, (int)second["paging"]["totalCount"]);
        Assert.Equal("天安门", (string)first["data"].Single()["name"]);
        Assert.Equal(Bd09[0], (double)first["data"][0]["lng"], 0.00001);
        Assert.Equal("故宫博物院", (string)second["data"].Single()["name"]);
        Assert.Equal("010-85007938", (string)second["data"][0]["telephone"]);
    }

    [Theory]
    [InlineData("map/address/demo?address=火星基地", 1, "查询无结果")]
    [InlineData("map/address/demo/app?address=火星基地", 347, "查询无结果")]
    [InlineData("map/address/demo?address=", 55007, "参数【address】值无效")]
    [InlineData("map/place/demo/app?query=景点&lng=0&lat=39.9", 55007, "参数【lng】值无效")]
    [InlineData("map/place/demo?lng=116.3&lat=39.9", 55007, "参数【query】值无效")]
    public async Task ProviderStatusAndMissingArgumentsAnswerTheJsonError(string route, int code, string text)
    {
        // Provider no-result statuses come through as their own codes, 1 and 347. An empty
        // address, a zero lng or a missing query gives 55007, naming the parameter.
        var json = await app.GetJsonAsync("bs/api/v3/dev/" + route);
        Assert.False((bool)json["success"]);
        Assert.Equal(code, (int)json["error"]["errorCode"]);
        Assert.Equal(text, (string)json["error"]["errorText"]);
    }
}
