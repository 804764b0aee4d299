/*
 * Receives WeChat mini-program message pushes, answers the server-address check and exchanges a
 * login code for open-id data. A POST to msg is checked through WechatMiniService.ValidResult. A
 * push that passes gets its ownerId and sysId stamped into the JSON and is published on the CAP
 * topic "push.wechatmini.msg.service". A GET to msg returns ValidResult's string directly.
 * Owner-only routes delegate to the sysId variants with an empty sysId. Console output is written
 * only when the console mode contains "wx" or "user".
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using CYTANIX.Abstractions.Utilities;
using CYTANIX.BS.Dev.Entity;
using CYTANIX.BS.Dev.Services;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Services;
using CYTANIX.PF.Web.Controllers;

namespace CYTANIX.BS.Dev.Controller;

[ApiController]
[Route("bs/api/v3/dev/wechatmini")]
public class WechatMiniController(DotNetCore.CAP.ICapPublisher capBus, WechatMiniService wechatminiService, IConfigurationBuilderProvider configurationBuilderService, IHttpContextAccessor contextAccessor) : BaseController
{
    public readonly IConfigurationBuilderProvider _configurationBuilderService = configurationBuilderService;
    private readonly WechatMiniService _wechatminiService = wechatminiService;
    private readonly IHttpContextAccessor _contextAccessor = contextAccessor;
    private readonly DotNetCore.CAP.ICapPublisher _capBus = capBus;

    [HttpPost("msg/{ownerId}/{sysId}")]
    public async Task<ActionResult<string>> PullMsgByOwnerIdSysId(string ownerId, string sysId, [FromBody] JToken body, [FromQuery] string signature, [FromQuery] string timestamp, [FromQuery] string nonce)
    {
        // The push carries the same signature as the server-address check: only a signed push is published.
        var checkedResult = await _wechatminiService.ValidResult(ownerId, sysId, new WeChatRequest { Signature = signature, Timestamp = timestamp, Nonce = nonce, Echostr = "success" });
        // Only the exact string "success" counts as a passed check. Any other text from
        // ValidResult is returned as the response, and nothing is published.
        var success = checkedResult == "success";
        if (!success)
        {
            return checkedResult;
        }
        // Only JSON object bodies get the two ids added; arrays, scalar values and a null body are
        // published as received.
        if (body != null && body is JObject)
        {
            // Existing ownerId or sysId fields in the pushed JSON are overwritten. On the
            // owner-only route, sysId is set to an empty string.
            body["ownerId"] = ownerId;
            body["sysId"] = sysId;
        }

        // Success is always true at this point because failed checks returned earlier, and
        // publishing completes before the push is logged or acknowledged.
        await _capBus.PublishAsync("push.wechatmini.msg.service", new ResultObject<JToken> { Success = success, Data = body });

        #region 打印
        // A missing console mode becomes an empty string, so the Contains checks run without a
        // null and no logging happens.
        string mode = AppArgsUtil.GetConsoleMode() ?? "";
        if (mode.Contains("wx") || mode.Contains("user"))
        {
            var _json = JsonUtil.Serialize(body, false, false, true, false);
            Console.WriteLine("【消息接收】" + _json);
        }
        #endregion
        return "success";
    }

    [HttpPost("msg/{ownerId}")]
    public async Task<ActionResult<string>> PullMsgByOwnerId(string ownerId, [FromBody] JToken body, [FromQuery] string signature, [FromQuery] string timestamp, [FromQuery] string nonce)
    {
        // string.Empty rather than null is passed, so a published body carries sysId as an empty
        // string.
        return await PullMsgByOwnerIdSysId(ownerId, string.Empty, body, signature, timestamp, nonce);
    }

    [HttpGet("msg/{ownerId}/{sysId}")]
    public async Task<ActionResult<string>> VerifyMsgByOwnerIdSysId(string ownerId, string sysId, [FromQuery] string signature, [FromQuery] string timestamp, [FromQuery] string nonce, [FromQuery] string echostr)
    {
        return await _wechatminiService.ValidResult(ownerId, sysId, new WeChatRequest { Signature = signature, Timestamp = timestamp, Nonce = nonce, Echostr = echostr });
    }

    [HttpGet("msg/{ownerId}")]
    public async Task<ActionResult<string>> VerifyMsgByOwnerId(string ownerId, [FromQuery] string signature, [FromQuery] string timestamp, [FromQuery] string nonce, [FromQuery] string echostr)
    {
        return await VerifyMsgByOwnerIdSysId(ownerId, string.Empty, signature, timestamp, nonce, echostr);
    }

    [HttpGet("auth/open/{ownerId}/{code}")]
    public async Task<ResultDetail<AppletsOpenInfo>> LoginGeOpenIdByCode(string ownerId, string code)
    {
        #region 本地日志
        string mode = AppArgsUtil.GetConsoleMode() ?? "";
        if (mode.Contains("wx") || mode.Contains("user"))
        {
            Console.WriteLine($"【{nameof(WechatMiniController)}】{DateTimePFUtil.Now()}{nameof(LoginGeOpenIdByCode)}({ownerId},{code})");
        }
        #endregion
        // No route gives a sysId for the code exchange, so the service receives null for it.
        var resultDetail = await _wechatminiService.LoginGeOpenIdByCode(ownerId, null, code);
        // The session key stays on the server: it is neither logged nor returned to the client.
        if (resultDetail.Data != null)
        {
            resultDetail.Data.SessionKey = null;
        }
        #region 本地日志
        if (mode.Contains("wx") || mode.Contains("user"))
        {
            Console.WriteLine($"【{nameof(WechatMiniController)}】{DateTimePFUtil.Now()}{JsonUtil.Serialize(resultDetail)}");
        }
        #endregion
        return resultDetail;
    }
}
