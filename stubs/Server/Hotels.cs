// Stand-in: the hotel provider's signed search API, its static files and its per-hotel detail files.
// Accounts and hotels come from Data/hotels.json. The detail files are asked for at the provider's own
// host through the http_proxy setting, so they are matched by path whatever the host.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Stubs.Server;

public static class Hotels
{
    private static JsonObject Data => StandInServer.ReadData("hotels.json");

    private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLower();

    public static void Map(WebApplication app)
    {
        app.MapGet("/elong/rest", (string user, string timestamp, string signature, string data) =>
        {
            var account = Data["accounts"].AsArray().FirstOrDefault(a => (string)a["user"] == user);
            if (account == null)
            {
                return Results.Json(new JsonObject { ["Code"] = "H000998", ["Message"] = "用户不存在" });
            }
            if (signature != Md5(timestamp + Md5(data + (string)account["appKey"]) + (string)account["secretKey"]))
            {
                return Results.Json(new JsonObject { ["Code"] = "H000997", ["Message"] = "签名错误" });
            }
            return Results.Json(Search(JsonNode.Parse(data)["Request"]));
        });

        app.MapGet("/elong/static/hotellist.xml", () =>
        {
            var ids = Data["hotels"].AsArray().Select(h => (string)h["id"]).Concat(Data["listedWithoutDetail"].AsArray().Select(i => (string)i));
            return Results.Text(new XElement("HotelIndex", new XElement("Hotels", ids.Select(id => new XElement("Hotel", new XAttribute("HotelId", id))))).ToString(), "text/xml");
        });

        app.MapGet("/elong/static/citylist.xml", () => Results.Text(new XElement("CityIndex",
            Data["hotels"].AsArray().Select(h => (string)h["city"]).Distinct().Select(c => new XElement("City", new XAttribute("Id", c)))).ToString(), "text/xml"));

        app.MapGet("/xml/v2.0/hotel/{lang}/{lastTwo}/{id}.xml", (string lang, string lastTwo, string id) =>
        {
            var hotel = Data["hotels"].AsArray().FirstOrDefault(h => (string)h["id"] == id && id.EndsWith(lastTwo));
            if (hotel == null)
            {
                return Results.NotFound();
            }
            return Results.Text(new XElement("HotelDetail", new XElement("Id", id), new XElement("Lang", lang), new XElement("Name", (string)hotel["name"]),
                new XElement("Address", (string)hotel["address"]), new XElement("StarRate", (int)hotel["star"])).ToString(), "text/xml");
        });
    }

    /// <summary>
    /// Hotels of the asked city whose name holds the query text, within the radius of the point when one is given; paged from 1.
    /// </summary>
    private static JsonObject Search(JsonNode request)
    {
        string Text(string name) => (string)request?[name];
        double.TryParse(Text("Longitude"), out var lng);
        double.TryParse(Text("Latitude"), out var lat);
        var radius = double.TryParse(Text("Radius"), out var r) ? r : 0;
        var matches = Data["hotels"].AsArray()
            .Where(h => string.IsNullOrEmpty(Text("CityId")) || (string)h["city"] == Text("CityId"))
            .Where(h => ((string)h["name"]).Contains(Text("QueryText") ?? ""))
            .Where(h => lng == 0 || radius == 0 || Maps.Distance([(double)h["lng"], (double)h["lat"]], lng, lat) <= radius)
            .ToList();
        var index = int.TryParse(Text("PageIndex"), out var i) && i > 0 ? i : 1;
        var size = int.TryParse(Text("PageSize"), out var s) && s > 0 ? s : 20;
        return new JsonObject
        {
            ["Code"] = "0",
            ["Result"] = new JsonObject
            {
                ["Count"] = matches.Count,
                ["Hotels"] = new JsonArray(matches.Skip((index - 1) * size).Take(size).Select(h => (JsonNode)new JsonObject
                {
                    ["HotelId"] = (string)h["id"], ["LowRate"] = (double)h["rate"], ["CurrencyCode"] = "RMB",
                    ["Detail"] = new JsonObject
                    {
                        ["HotelName"] = (string)h["name"], ["Address"] = (string)h["address"], ["StarRate"] = (int)h["star"],
                        ["Longitude"] = (double)h["lng"], ["Latitude"] = (double)h["lat"]
                    }
                }).ToArray())
            }
        };
    }
}
