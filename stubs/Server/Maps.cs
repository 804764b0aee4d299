// Stand-in: Baidu's and Tencent's geocoding, reverse-geocoding and place-search APIs, answering from Data/maps.json.
// Baidu answers in bd09, Tencent in gcj02; an unknown key gives a non-zero status and message.
using System.Text.Json.Nodes;

namespace Stubs.Server;

public static class Maps
{
    private static JsonObject Data => StandInServer.ReadData("maps.json");

    public static void Map(WebApplication app)
    {
        app.MapGet("/baidu/geocoding/v3/", (HttpRequest r) => Answer("baidu", r.Query["ak"], places => Geocode("baidu", places, r.Query["address"])));
        app.MapGet("/baidu/reverse_geocoding/v3/", (HttpRequest r) => Answer("baidu", r.Query["ak"], places => Reverse("baidu", places, r.Query["location"])));
        app.MapGet("/baidu/place/v2/search", (HttpRequest r) => Answer("baidu", r.Query["ak"], places =>
            Search("baidu", places, r.Query["query"], r.Query["location"], r.Query["radius"], r.Query["page_num"], r.Query["page_size"])));
        app.MapGet("/tencent/ws/geocoder/v1/", (HttpRequest r) => Answer("tencent", r.Query["key"], places =>
            string.IsNullOrEmpty(r.Query["location"]) ? Geocode("tencent", places, r.Query["address"]) : Reverse("tencent", places, r.Query["location"])));
        // This stub reads separate location and radius parameters for Tencent, whose place search
        // takes the area as one boundary value such as nearby(lat,lng,radius).
        app.MapGet("/tencent/ws/place/v1/search", (HttpRequest r) => Answer("tencent", r.Query["key"], places =>
            Search("tencent", places, r.Query["keyword"], r.Query["location"], r.Query["radius"], r.Query["page_index"], r.Query["page_size"])));
    }

    private static IResult Answer(string provider, string key, Func<JsonArray, JsonObject> answer)
    {
        var data = Data;
        if (!data["keys"][provider].AsArray().Any(k => (string)k == key))
        {
            return Results.Json(provider == "baidu"
                ? new JsonObject { ["status"] = 200, ["message"] = "APP不存在，AK有误请检查再重试" }
                : new JsonObject { ["status"] = 311, ["message"] = "key格式错误" });
        }
        return Results.Json(answer(data["places"].AsArray()));
    }

    private static double[] Point(JsonNode place, string provider) => place[provider == "baidu" ? "bd09" : "gcj02"].AsArray().Select(v => (double)v).ToArray();

    private static JsonObject Location(JsonNode place, string provider)
    {
        var p = Point(place, provider);
        return new JsonObject { ["lng"] = p[0], ["lat"] = p[1] };
    }

    private static JsonObject Geocode(string provider, JsonArray places, string address)
    {
        var place = places.FirstOrDefault(p => !string.IsNullOrEmpty(address) && (address.Contains((string)p["name"]) || ((string)p["address"]).Contains(address)));
        if (place == null)
        {
            return new JsonObject { ["status"] = provider == "baidu" ? 1 : 347, ["message"] = "查询无结果" };
        }
        return new JsonObject { ["status"] = 0, ["message"] = "ok", ["result"] = new JsonObject { ["location"] = Location(place, provider) } };
    }

    private static JsonObject Reverse(string provider, JsonArray places, string location)
    {
        var latLng = location.Split(',').Select(double.Parse).ToArray();
        var near = places.Select(p => (place: p, distance: Distance(Point(p, provider), latLng[1], latLng[0])))
            .Where(x => x.distance <= (double)Data["nearRadius"]).OrderBy(x => x.distance).Select(x => x.place).FirstOrDefault();
        JsonObject result;
        if (provider == "baidu")
        {
            result = new JsonObject
            {
                ["formatted_address"] = near == null ? "" : (string)near["address"],
                ["sematic_description"] = near == null ? "" : (string)near["landmark"] + "附近",
                ["addressComponent"] = new JsonObject
                {
                    ["province"] = (string)near?["province"] ?? "", ["city"] = (string)near?["city"] ?? "", ["district"] = (string)near?["district"] ?? "",
                    ["town"] = (string)near?["town"] ?? "", ["street"] = (string)near?["street"] ?? "", ["adcode"] = (string)near?["adcode"] ?? "0"
                }
            };
        }
        else
        {
            result = new JsonObject
            {
                ["address"] = (string)near?["address"] ?? "",
                ["ad_info"] = new JsonObject { ["adcode"] = (string)near?["adcode"] ?? "", ["province"] = (string)near?["province"] ?? "", ["city"] = (string)near?["city"] ?? "", ["district"] = (string)near?["district"] ?? "" }
            };
            if (near != null)
            {
                result["address_reference"] = new JsonObject
                {
                    ["town"] = new JsonObject { ["title"] = (string)near["town"] },
                    ["street"] = new JsonObject { ["title"] = (string)near["street"] },
                    ["street_number"] = new JsonObject { ["title"] = (string)near["street"] + (string)near["streetNumber"] },
                    ["landmark_l2"] = new JsonObject { ["title"] = (string)near["landmark"] }
                };
            }
        }
        return new JsonObject { ["status"] = 0, ["message"] = "ok", ["result"] = result };
    }

    /// <summary>
    /// Places whose name or tags hold the query, within the radius of the point, nearest first; the page index counts from 0.
    /// </summary>
    private static JsonObject Search(string provider, JsonArray places, string query, string location, string radius, string pageIndex, string pageSize)
    {
        // A missing or malformed location, radius or page value throws here and fails the request
        // with a server error, whereas the real services answer with a non-zero status and
        // message.
        var latLng = location.Split(',').Select(double.Parse).ToArray();
        var matches = places.Select(p => (place: p, distance: Distance(Point(p, provider), latLng[1], latLng[0])))
            .Where(x => ((string)x.place["name"] + " " + (string)x.place["tags"]).Contains(query ?? "") && x.distance <= double.Parse(radius))
            .OrderBy(x => x.distance).ToList();
        int size = int.Parse(pageSize), index = int.Parse(pageIndex);
        // The page index counts from 0 for both providers; Baidu's page_num does too, but
        // Tencent's page_index starts at 1, so Tencent's page 1 here skips the first page.
        var page = matches.Skip(index * size).Take(size);
        if (provider == "baidu")
        {
            return new JsonObject
            {
                ["status"] = 0, ["message"] = "ok", ["total"] = matches.Count,
                ["results"] = new JsonArray(page.Select(x => (JsonNode)new JsonObject
                {
                    // Rating and price in detail_info are fixed values here, while Baidu returns
                    // each place's own values.
                    ["name"] = (string)x.place["name"], ["location"] = Location(x.place, provider), ["address"] = (string)x.place["address"],
                    ["telephone"] = (string)x.place["tel"], ["uid"] = (string)x.place["uid"], ["street_id"] = (string)x.place["streetId"],
                    ["detail_info"] = new JsonObject { ["distance"] = (int)x.distance, ["overall_rating"] = "4.5", ["price"] = "0" }
                }).ToArray())
            };
        }
        return new JsonObject
        {
            ["status"] = 0, ["message"] = "query ok", ["count"] = matches.Count,
            ["data"] = new JsonArray(page.Select(x => (JsonNode)new JsonObject
            {
                ["id"] = (string)x.place["uid"], ["title"] = (string)x.place["name"], ["address"] = (string)x.place["address"],
                ["tel"] = (string)x.place["tel"], ["location"] = Location(x.place, provider), ["_distance"] = Math.Round(x.distance, 1)
            }).ToArray())
        };
    }

    /// <summary>
    /// Great-circle metres between a [lng, lat] point and another.
    /// </summary>
    internal static double Distance(double[] lngLat, double lng, double lat)
    {
        double rad(double d) => d * Math.PI / 180.0;
        var a = Math.Pow(Math.Sin(rad(lat - lngLat[1]) / 2), 2) + Math.Cos(rad(lngLat[1])) * Math.Cos(rad(lat)) * Math.Pow(Math.Sin(rad(lng - lngLat[0]) / 2), 2);
        return 2 * 6378137.0 * Math.Asin(Math.Sqrt(a));
    }
}
