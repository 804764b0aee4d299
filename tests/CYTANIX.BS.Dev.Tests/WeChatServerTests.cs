/*
 * Tests for the WeChat server-address check, signed mini-program message pushes, and the JSON
 * error answer, all through the shared app client. Sign builds the signature the endpoints check,
 * sent with a fixed timestamp and nonce: once with the tenant's token and once with another token.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CYTANIX.BS.Dev.Tests;

[Collection("app")]
public class WeChatServerTests(AppFixture app)
{
    /// <summary>
    /// Sorts token, timestamp and nonce in ordinal order, joins them with no separator and returns
    /// lowercase hex SHA-1. For demo-wechat-token, 1700000000 and 123456 the joined text is
    /// 1234561700000000demo-wechat-token, since '2' sorts before '7' and digits before letters.
    /// </summary>
    private static string Sign(string token, string timestamp, string nonce)
    {
        var parts = new[] { token, timestamp, nonce };
        Array.Sort(parts, StringComparer.Ordinal);
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(string.Concat(parts)))).ToLower();
    }

    /// <summary>
    /// Each token is checked with and without the app system segment, and the segment does not
    /// change which token applies.
    /// </summary>
    [Theory]
    [InlineData("wechat/auth/demo", "demo-wechat-token")]
    [InlineData("wechat/auth/demo/app", "demo-wechat-token")]
    [InlineData("wechatmini/msg/demo", "demo-mini-token")]
    [InlineData("wechatmini/msg/demo/app", "demo-mini-token")]
    public async Task ServerAddressCheckEchoesOnlyForTheTenantToken(string route, string token)
    {
        var good = Sign(token, "1700000000", "123456");
        Assert.Equal("hello", await app.Client.GetStringAsync($"bs/api/v3/dev/{route}?signature={good}&timestamp=1700000000&nonce=123456&echostr=hello"));

        var other = Sign("another-token", "1700000000", "123456");
        // GetStringAsync throws on a non-success status, so the refusal is also a success
        // response. It is told apart only by text starting with the received signature and
        // timestamp.
        var refused = await app.Client.GetStringAsync($"bs/api/v3/dev/{route}?signature={other}&timestamp=1700000000&nonce=123456&echostr=hello");
        Assert.StartsWith($"Signature:{other};Timestamp:1700000000", refused);
    }

    [Fact]
    public async Task MiniProgramPushIsPublishedWithOwnerAndSystemOnlyWhenSigned()
    {
        // A fresh marker in the message content lets PublishedAsync pick out only this test's
        // messages.
        var marker = Guid.NewGuid().ToString("N");
        async Task<string> PushAsync(string token) => await (await app.Client.PostAsync($"bs/api/v3/dev/wechatmini/msg/demo/app?signature={Sign(token, "1700000000", "123456")}&timestamp=1700000000&nonce=123456",
            new StringContent($"{{\"MsgType\":\"text\",\"Content\":\"{marker}\"}}", Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync();

        // The wrong-token push runs first, so the empty check cannot see the message the valid
        // push publishes afterwards.
        Assert.NotEqual("success", await PushAsync("another-token"));
        Assert.Empty(await app.PublishedAsync("push.wechatmini.msg.service", marker));

        Assert.Equal("success", await PushAsync("demo-mini-token"));
        // Exactly one message is published, carrying the owner and system taken from the route.
        var published = Assert.Single(await app.PublishedAsync("push.wechatmini.msg.service", marker));
        Assert.Contains("\"ownerId\":\"demo\"", published);
        Assert.Contains("\"sysId\":\"app\"", published);
    }

    [Fact]
    public async Task BusinessErrorIsAnsweredAsJsonResult()
    {
        // For owner nobody the answer is a JSON error with errorCode 55007, whose text names the
        // providers:map:provider setting. The body is parsed whatever the status code.
        var response = await app.Client.GetAsync("bs/api/v3/dev/map/address/nobody?address=x");
        var json = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.False((bool)json["success"]);
        Assert.Equal(55007, (int)json["error"]["errorCode"]);
        Assert.Contains("providers:map:provider", (string)json["error"]["errorText"]);
    }
}
