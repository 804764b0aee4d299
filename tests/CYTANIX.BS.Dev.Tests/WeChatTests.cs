/*
 * Tests for the WeChat access-token, ticket, page-config and login endpoints, and for
 * WeChatService and WechatMiniService called directly. Caching is checked by counting
 * StandInServer requests on the token and getticket paths. Login answers are decrypted with the
 * demo tenant's transmission key, and published login events are read back by a per-test state
 * value. Tenants with altered credentials or addresses come from TemporaryTenant, whose JSON is
 * built from its generated owner id.
 */
using System.Security.Cryptography;
using System.Text;
using CYTANIX.BS.Dev.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Stubs.Server;
using Xunit;

namespace CYTANIX.BS.Dev.Tests;

[Collection("app")]
public class WeChatTests(AppFixture app)
{
    private const string Api = "bs/api/v3/dev/";

    /// <summary>
    /// Counts requests to one path with the query cut off. Comparing counts across calls shows
    /// whether a cached value was reused.
    /// </summary>
    private static int TokenRequests() => StandInServer.Requests.Count(p => p.Split('?')[0] == "/wechat/cgi-bin/token");

    private static int TicketRequests() => StandInServer.Requests.Count(p => p.Split('?')[0] == "/wechat/cgi-bin/ticket/getticket");

    /// <summary>
    /// Reads the demo tenant's appauth.json and uses the UTF-8 bytes of transmission.securityKey
    /// and securityVI as the DES key and IV, which DES needs to be 8 bytes each. It then decrypts
    /// the base64 text with .NET's default CBC mode and PKCS7 padding; the plaintext is the user
    /// JSON.
    /// </summary>
    private JObject Decrypt(string cipher)
    {
        var settings = JObject.Parse(File.ReadAllText(Path.Combine(app.ContentRoot, "Config", "AppAuth", "demo", "appauth.json")));
        using var des = DES.Create();
        des.Key = Encoding.UTF8.GetBytes((string)settings["transmission"]["securityKey"]);
        des.IV = Encoding.UTF8.GetBytes((string)settings["transmission"]["securityVI"]);
        var data = Convert.FromBase64String(cipher);
        return JObject.Parse(Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length)));
    }

    [Fact]
    public async Task AccessTokenAndTicketAreCachedAfterTheFirstRequest()
    {
        // The first call may fetch a token, so the count is taken after it. The second call, with
        // a different last segment, must return the same at-prefixed token without another
        // request.
        var token = await app.GetJsonAsync(Api + "wechat/access-token/demo/s1");
        var tokens = TokenRequests();
        var again = await app.GetJsonAsync(Api + "wechat/access-token/demo/s2");
        Assert.True((bool)again["success"]);
        Assert.StartsWith("at", (string)again["data"]["accessToken"]);
        Assert.Equal((string)token["data"]["accessToken"], (string)again["data"]["accessToken"]);
        Assert.Equal(tokens, TokenRequests());

        // Tickets are checked the same way: tk-prefixed values and an unchanged getticket count.
        var ticket = await app.GetJsonAsync(Api + "wechat/ticket/demo/s1");
        var tickets = TicketRequests();
        var ticketAgain = await app.GetJsonAsync(Api + "wechat/ticket/demo/s1");
        Assert.StartsWith("tk", (string)ticketAgain["data"]["ticket"]);
        Assert.Equal((string)ticket["data"]["ticket"], (string)ticketAgain["data"]["ticket"]);
        Assert.Equal(tickets, TicketRequests());
    }

    [Fact]
    public async Task ConfigSignatureIsTheSha1OfTheSortedTicketString()
    {
        var response = await app.Client.PostAsync(Api + "wechat/config/demo/s1", new StringContent("{\"url\":\"http://app.test/page?a=1\"}", Encoding.UTF8, "application/json"));
        var data = JObject.Parse(await response.Content.ReadAsStringAsync())["data"];
        // The signed text lists jsapi_ticket, noncestr, timestamp and url in that order, with the
        // URL and its query unchanged. The test rebuilds it from the returned fields.
        var plain = $"jsapi_ticket={data["ticket"]}&noncestr={data["nonceStr"]}&timestamp={data["timestamp"]}&url=http://app.test/page?a=1";
        Assert.Equal(plain, (string)data["signatureStr"]);
        // Convert.ToHexString gives uppercase hex, so this signature is uppercase, unlike the
        // lowercase one the server-address check uses.
        Assert.Equal(Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(plain))), (string)data["signature"]);
        Assert.Equal("wx-demo-oa", (string)data["appId"]);
        Assert.Equal(2, data["jsApiList"].Count());
    }

    [Fact]
    public async Task ConfigPassesOnTheTokenErrorOfATenantWithAWrongSecret()
    {
        // The new owner's ticket entry has the demo appId but a wrong secret. The provider's
        // invalid appsecret text must come back unchanged as errorText.
        using var tenant = new TemporaryTenant(app, "dev_tencent.json", owner => $"{{\"dev\":{{\"tencent\":{{\"ticket\":{{\"{owner}\":{{\"appId\":\"wx-demo-oa\",\"appSecret\":\"wrong\"}}}}}}}}}}");
        var response = await app.Client.PostAsync(Api + $"wechat/config/{tenant.OwnerId}/s1", new StringContent("{\"url\":\"http://app.test/\"}", Encoding.UTF8, "application/json"));
        var json = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.False((bool)json["success"]);
        Assert.Equal("invalid appsecret", (string)json["error"]["errorText"]);
    }

    [Fact]
    public async Task LoginAnswersTheEncryptedUserAndPublishesIt()
    {
        var state = Guid.NewGuid().ToString("N");
        // The route carries owner, code and state. _fromSource tells this shared login route which
        // login to run; compare the wechatmini case below.
        var alice = await app.GetJsonAsync(Api + $"wechat/auth/login/demo/alice-code/{state}?_fromSource=wechat");
        // data holds the DES cipher text. The decrypted user uses the field spelling nikeName.
        var user = Decrypt((string)alice["data"]);
        Assert.Equal("Alice", (string)user["nikeName"]);
        Assert.Equal("1", (string)user["gender"]);
        Assert.Equal("Beijing", (string)user["city"]);
        Assert.StartsWith("u", (string)user["openId"]);
        Assert.StartsWith("o", (string)user["wxOpenId"]);
        // The state is a fresh GUID, so PublishedAsync counts only this login's success messages,
        // of which there must be three.
        Assert.Equal(3, (await app.PublishedAsync("login.services.wechat.success", state)).Count);

        // bob-code gives a user with gender 0, where Alice has 1.
        var bob = Decrypt((string)(await app.GetJsonAsync(Api + "wechat/auth/login/demo/bob-code/s?_fromSource=wechat"))["data"]);
        Assert.Equal("0", (string)bob["gender"]);
    }

    [Fact]
    public async Task LoginWithARefusedCodeAnswersTheErrorAndPublishesIt()
    {
        var state = Guid.NewGuid().ToString("N");
        var json = await app.GetJsonAsync(Api + $"wechat/auth/login/demo/unknown/{state}?_fromSource=wechat");
        Assert.False((bool)json["success"]);
        Assert.Equal("invalid code", (string)json["error"]["errorText"]);
        // A refused code publishes exactly one error message, which contains "flag":2.
        Assert.Contains("\"flag\":2", Assert.Single(await app.PublishedAsync("login.services.wechat.error", state)));
    }

    [Fact]
    public async Task LoginFailurePublishesTheAddressesWithoutTheSecret()
    {
        // The wechat url root points at a /missing path on StandInServer while the secret is
        // correct, so the failure comes from the address.
        using var tenant = new TemporaryTenant(app, "dev_tencent.json", owner => $"{{\"dev\":{{\"tencent\":{{\"wechat\":{{\"url\":{{\"root\":\"{StandInServer.DefaultUrl}/missing\"}},\"{owner}\":{{\"appId\":\"wx-demo-oa\",\"appSecret\":\"demo-oa-secret\"}}}}}}}}}}");
        var state = Guid.NewGuid().ToString("N");
        Assert.False((bool)(await app.GetJsonAsync(Api + $"wechat/auth/login/{tenant.OwnerId}/alice-code/{state}?_fromSource=wechat"))["success"]);
        var published = Assert.Single(await app.PublishedAsync("login.services.wechat.error", state));
        // The published error names the address built from that root plus
        // /sns/oauth2/access_token. The app secret must not appear anywhere in it.
        Assert.Contains("/missing/sns/oauth2/access_token", published);
        Assert.DoesNotContain("demo-oa-secret", published);
    }

    [Fact]
    public async Task SystemsWithAppsOfTheirOwnGetTheirOwnTokenAndTicket()
    {
        // The ticket section holds one entry under the owner id and one under the owner id
        // followed by mini. Passing mini as the system must pick the second, giving a different
        // ticket, token and appId.
        using var tenant = new TemporaryTenant(app, "dev_tencent.json", owner => $"{{\"dev\":{{\"tencent\":{{\"ticket\":{{\"{owner}\":{{\"appId\":\"wx-demo-oa\",\"appSecret\":\"demo-oa-secret\"}},\"{owner}mini\":{{\"appId\":\"wx-demo-mini\",\"appSecret\":\"demo-mini-secret\"}}}}}}}}}}");
        using var scope = app.Factory.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<WeChatService>();
        var ownerTicket = await service.GetTicketByWeChatAsync(tenant.OwnerId, null, "s");
        var miniTicket = await service.GetTicketByWeChatAsync(tenant.OwnerId, "mini", "s");
        Assert.True(miniTicket.Success);
        Assert.NotEqual(ownerTicket.Data.Ticket, miniTicket.Data.Ticket);
        var ownerToken = await service.GetAccessTokenByWeChatAsync(tenant.OwnerId, null, "s");
        var miniToken = await service.GetAccessTokenByWeChatAsync(tenant.OwnerId, "mini", "s");
        Assert.NotEqual(ownerToken.Data.AccessToken, miniToken.Data.AccessToken);
        Assert.Equal("wx-demo-mini", (await service.GetWeChatConfigByWeChatAsync(tenant.OwnerId, "mini", "s", "http://app.test/")).Data.AppId);
    }

    [Fact]
    public async Task MiniProgramLoginThroughTheSharedRouteGivesTheOpenIdUser()
    {
        // With _fromSource=wechatmini the same login route returns a user whose openId equals
        // wxUnionId, with a wxAppOpenId and no nikeName.
        var json = await app.GetJsonAsync(Api + "wechat/auth/login/demo/alice-code/s?_fromSource=wechatmini");
        var user = Decrypt((string)json["data"]);
        Assert.Equal((string)user["wxUnionId"], (string)user["openId"]);
        Assert.StartsWith("o", (string)user["wxAppOpenId"]);
        Assert.Null(user["nikeName"]);
    }

    [Fact]
    public async Task MiniProgramCodeGivesOpenIdOrTheProvidersError()
    {
        var json = await app.GetJsonAsync(Api + "wechatmini/auth/open/demo/alice-code");
        Assert.True((bool)json["success"]);
        Assert.StartsWith("o", (string)json["data"]["wxOpenId"]);
        // Cast to string, a missing key and a JSON null both read as null, so either way no
        // session key is returned.
        Assert.Null((string)json["data"]["sessionKey"]);

        var refused = await app.GetJsonAsync(Api + "wechatmini/auth/open/demo/unknown");
        // The unknown code's answer carries errorCode 40029.
        Assert.Equal(40029, (int)refused["error"]["errorCode"]);
    }

    [Fact]
    public async Task MiniProgramCodeGivesTheEncryptedUser()
    {
        using var scope = app.Factory.Services.CreateScope();
        var mini = await app.GetJsonAsync(Api + "wechatmini/auth/open/demo/bob-code");
        // Called with owner demo, no system and the same bob-code as the open endpoint, it returns
        // the cipher text in Data. The decrypted user's wxOpenId must match the one the endpoint
        // returned.
        var result = await scope.ServiceProvider.GetRequiredService<WechatMiniService>().LoginGeUserInfoByCode("demo", null, "bob-code");
        var user = Decrypt(result.Data);
        Assert.Equal("Bob", (string)user["nikeName"]);
        Assert.Equal("0", (string)user["gender"]);
        Assert.Equal((string)mini["data"]["wxOpenId"], (string)user["wxOpenId"]);
    }
}
