// Stand-in: the WeChat APIs the project calls (client-credential token, JS-API ticket, OAuth code exchange,
// user info, mini-program code-to-session). Apps and users come from Data/wechat.json; tokens, tickets and
// openids are derived from the request, and what it issued is remembered in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Server;

public static class WeChat
{
    private record Issued(string AppId, string OpenId);

    /// <summary>
    /// Tokens kept here never expire, though the answers state expires_in 7200; WeChat's own tokens
    /// lapse after that time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Issued> Tokens = new();

    private static JsonObject Data => StandInServer.ReadData("wechat.json");

    private static string Hash(string text) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLower();

    private static IResult Error(int code, string message) => Results.Json(new JsonObject { ["errcode"] = code, ["errmsg"] = message });

    private static bool AppValid(string appid, string secret) => Data["apps"].AsArray().Any(a => (string)a["appid"] == appid && (string)a["secret"] == secret);

    private static JsonNode UserByCode(string code) => Data["users"].AsArray().FirstOrDefault(u => (string)u["code"] == code);

    private static string OpenId(string appid, JsonNode user) => "o" + Hash(appid + ":" + user["id"]).Substring(0, 27);

    private static string UnionId(JsonNode user) => "u" + Hash("union:" + user["id"]).Substring(0, 27);

    private static string Issue(string appid, string openId)
    {
        var token = "at" + Hash(appid + ":" + openId + ":" + Guid.NewGuid()).Substring(0, 38);
        Tokens[token] = new Issued(appid, openId);
        return token;
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/wechat/cgi-bin/token", (string appid, string secret) =>
            AppValid(appid, secret) ? Results.Json(new JsonObject { ["access_token"] = Issue(appid, null), ["expires_in"] = 7200 }) : Error(40125, "invalid appsecret"));

        // Any token this stub issued is accepted, OAuth user tokens included, and no type
        // parameter is read; WeChat asks for type=jsapi and a client-credential token.
        app.MapGet("/wechat/cgi-bin/ticket/getticket", (string access_token) =>
            access_token != null && Tokens.ContainsKey(access_token)
                ? Results.Json(new JsonObject { ["errcode"] = 0, ["errmsg"] = "ok", ["ticket"] = "tk" + Hash("ticket:" + access_token).Substring(0, 38), ["expires_in"] = 7200 })
                : Error(40001, "invalid credential, access_token is invalid or not latest"));

        app.MapGet("/wechat/sns/oauth2/access_token", (string appid, string secret, string code) =>
        {
            if (!AppValid(appid, secret))
            {
                return Error(40125, "invalid appsecret");
            }
            // A user's code from the data file can be exchanged any number of times, whereas
            // WeChat codes are single-use and short-lived.
            var user = UserByCode(code);
            if (user == null)
            {
                return Error(40029, "invalid code");
            }
            var openId = OpenId(appid, user);
            return Results.Json(new JsonObject
            {
                ["access_token"] = Issue(appid, openId), ["expires_in"] = 7200, ["refresh_token"] = "rt" + Hash("refresh:" + openId).Substring(0, 38),
                ["openid"] = openId, ["scope"] = "snsapi_userinfo", ["unionid"] = UnionId(user)
            });
        });

        app.MapGet("/wechat/sns/userinfo", (string access_token, string openid) =>
        {
            if (access_token == null || !Tokens.TryGetValue(access_token, out var issued) || (issued.OpenId != null && issued.OpenId != openid))
            {
                return Error(40001, "invalid credential, access_token is invalid or not latest");
            }
            var user = Data["users"].AsArray().FirstOrDefault(u => OpenId(issued.AppId, u) == openid);
            if (user == null)
            {
                return Error(40003, "invalid openid");
            }
            return Results.Json(new JsonObject
            {
                ["openid"] = openid, ["nickname"] = (string)user["nickname"], ["sex"] = (int)user["sex"], ["province"] = (string)user["province"],
                ["city"] = (string)user["city"], ["country"] = (string)user["country"], ["headimgurl"] = (string)user["headimgurl"], ["unionid"] = UnionId(user)
            });
        });

        app.MapGet("/wechat/sns/jscode2session", (string appid, string secret, string js_code) =>
        {
            if (!AppValid(appid, secret))
            {
                return Error(40125, "invalid appsecret");
            }
            var user = UserByCode(js_code);
            if (user == null)
            {
                return Error(40029, "invalid code");
            }
            return Results.Json(new JsonObject
            {
                ["openid"] = OpenId(appid, user), ["session_key"] = Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(js_code + appid))).Substring(0, 24), ["unionid"] = UnionId(user)
            });
        });
    }
}
