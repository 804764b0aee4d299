/*
 * Integration tests for the SMS verification-code endpoints. Each sends a GET with a verifySmsGuid
 * query and a client address in X-Forwarded-For, then checks the JSON answer. They also check how
 * many requests StandInServer recorded under each gateway path, and in one case what SmsService
 * reports for the send. Routes carry an owner, an optional system segment, the purpose (register,
 * login or forget) and the phone number. Which gateway a route reaches is shown by comparing
 * request counts before and after.
 */
using CYTANIX.BS.Dev.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Stubs.Server;
using Xunit;

namespace CYTANIX.BS.Dev.Tests;

[Collection("app")]
public class SmsTests(AppFixture app)
{
    private const string Api = "bs/api/v3/dev/sms/verify/";

    /// <summary>
    /// A new GUID is made for each call unless one is passed, so two calls share a GUID only when a
    /// test asks for it. The X-Forwarded-For address is the one the later SmsService lookup matches
    /// on.
    /// </summary>
    private async Task<JObject> SendAsync(string route, string ip, string guid = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, Api + route + "?verifySmsGuid=" + (guid ?? Guid.NewGuid().ToString()));
        request.Headers.Add("X-Forwarded-For", ip);
        var response = await app.Client.SendAsync(request);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Counts recorded requests whose path, cut at the first '?', equals the given path exactly.
    /// </summary>
    private static int Requests(string path) => StandInServer.Requests.Count(p => p.Split('?')[0] == path);

    [Fact]
    public async Task TencentSendIsFoundByTheRecentSendLookup()
    {
        var guid = Guid.NewGuid().ToString();
        var sent = await SendAsync("register/13900000101", "10.0.0.1", guid);
        Assert.True((bool)sent["success"]);
        Assert.Equal(60, (int)sent["data"]["second"]);

        // A scope is opened so SmsService can be resolved from the app's container and called
        // directly.
        using var scope = app.Factory.Services.CreateScope();
        // The lookup uses the same purpose, GUID, number and address as the send. The code must be
        // four digits with no leading zero, so 1000 to 9999.
        var recent = scope.ServiceProvider.GetRequiredService<SmsService>().GetSendVerifySms(null, null, "register", guid, ["13900000101"], "10.0.0.1");
        Assert.Matches("^[1-9][0-9]{3}$", recent.Data.SmsCode);
        Assert.Equal(guid, recent.Data.VerifyGuid);
        Assert.Null(scope.ServiceProvider.GetRequiredService<SmsService>().GetSendVerifySms(null, null, "register", guid, ["13900000101"], "10.0.0.2"));
    }

    [Fact]
    public async Task AliyunResendInsideTheHoldTimeAnswersTheCachedResult()
    {
        var before = Requests("/aliyun/");
        Assert.True((bool)(await SendAsync("demo/app/register/13900000102", "10.0.0.3"))["success"]);
        Assert.Equal(before + 1, Requests("/aliyun/"));

        // The same number and address again succeeds with the cached-send message. The /aliyun/
        // count stays at before + 1, so no second gateway request is made.
        var again = await SendAsync("demo/app/register/13900000102", "10.0.0.3");
        Assert.True((bool)again["success"]);
        Assert.Equal("短信在5分钟内已经发送，可以直接使用", (string)again["message"]);
        Assert.Equal(before + 1, Requests("/aliyun/"));
    }

    [Fact]
    public async Task VcomcnSendReachesTheGateway()
    {
        var before = Requests("/vcomcn/");
        Assert.True((bool)(await SendAsync("demo/vcom/register/13900000103", "10.0.0.4"))["success"]);
        Assert.Equal(before + 1, Requests("/vcomcn/"));
    }

    [Fact]
    public async Task NumbersOfThe16And19RangesAreSent()
    {
        // Numbers starting 166 and 199 must pass the number check, unlike the 144 numbers refused
        // below.
        Assert.True((bool)(await SendAsync("demo/register/16600000108", "10.0.0.7"))["success"]);
        Assert.True((bool)(await SendAsync("demo/register/19900000109", "10.0.0.7"))["success"]);
    }

    /// <summary>
    /// 13800000001 is already known, since app/register refuses it as existing below. Login accepts
    /// it as well as the unused 13900000104.
    /// </summary>
    [Theory]
    [InlineData("demo/login/13800000001")]
    [InlineData("demo/login/13900000104")]
    public async Task LoginAcceptsRegisteredAndNewNumbers(string route)
    {
        Assert.True((bool)(await SendAsync(route, "10.0.0.5"))["success"]);
    }

    /// <summary>
    /// Each case checks the exact errorText. The cases are an unknown number for forget, a known
    /// number for register, and a ten-digit number quoted back in the text. Then come 144 numbers,
    /// answered with different texts on the vcom and app routes, and a GUID that does not parse,
    /// also quoted back.
    /// </summary>
    [Theory]
    [InlineData("demo/forget/13900000105", null, "【手机号不存在】,请先注册或填写")]
    [InlineData("demo/app/register/13800000001", null, "【手机号已存在】，可以直接使用或找回密码。")]
    [InlineData("demo/register/1390000010", null, "手机号【1390000010】非法")]
    [InlineData("demo/vcom/register/14400000106", null, "13")]
    [InlineData("demo/app/register/14400000107", null, "非法手机号")]
    [InlineData("demo/register/13900000108", "not-a-guid", "校验码【not-a-guid】无效")]
    public async Task RefusalsAnswerTheJsonError(string route, string guid, string text)
    {
        var json = await SendAsync(route, "10.0.0.6", guid);
        Assert.False((bool)json["success"]);
        Assert.Equal(text, (string)json["error"]["errorText"]);
    }
}
