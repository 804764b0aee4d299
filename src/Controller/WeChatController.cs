/*
 * Exposes WeChat endpoints for fetching an access token, a ticket and a page config, for the
 * server-address signature check, and for logging in with a code and state. Every action forwards
 * to WeChatService and returns its result, choosing ownerId and sysId from the route and passing
 * null for any id the route lacks. The token, config and ticket routes always pass a null sysId.
 * The signature check returns plain text instead of a JSON result.
 */
using Microsoft.AspNetCore.Mvc;
using CYTANIX.BS.Dev.Entity;
using CYTANIX.BS.Dev.Services;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Services;
using CYTANIX.PF.Web.Controllers;

namespace CYTANIX.BS.Dev.Controller;

[ApiController]
[Route("bs/api/v3/dev/wechat")]
public class WeChatController(WeChatService weChatService, IConfigurationBuilderProvider configurationBuilderService, IHttpContextAccessor contextAccessor) : BaseController
{
    public readonly IConfigurationBuilderProvider _configurationBuilderService = configurationBuilderService;
    private readonly WeChatService _weChatService = weChatService;
    private readonly IHttpContextAccessor _contextAccessor = contextAccessor;

    [HttpGet("access-token/{ownerId}/{state}")]
    public async Task<ResultDetail<WeChatAccessToken>> GetAccessTokenByWeChatAsync(string ownerId, string state)
    {
        // sysId is always null for the token, config and ticket routes, so only ownerId and state
        // scope these calls.
        return await _weChatService.GetAccessTokenByWeChatAsync(ownerId, null, state);
    }

    [HttpPost("config/{ownerId}/{state}")]
    public async Task<ResultDetail<WeChatConfig>> GetWeChatConfigByWeChatAsync(string ownerId, string state, [FromBody] WeChatConfig body)
    {
        // Only Url is read from the posted WeChatConfig and handed to the service.
        return await _weChatService.GetWeChatConfigByWeChatAsync(ownerId, null, state, body.Url);
    }

    [HttpGet("ticket/{ownerId}/{state}")]
    public async Task<ResultDetail<WeChatTicket>> GetWeChatTicketByWeChatAsync(string ownerId, string state)
    {
        return await _weChatService.GetTicketByWeChatAsync(ownerId, null, state);
    }

    [HttpGet("auth/{ownerId}")]
    public ActionResult VerifyAuthByOwnerId(string ownerId, [FromQuery] string signature, [FromQuery] string timestamp, [FromQuery] string nonce, [FromQuery] string echostr)
    {
        // The four query values are copied into a WeChatRequest, and Content sends the string from
        // ValidResult as the raw response body rather than as JSON.
        return Content(_weChatService.ValidResult(ownerId, null, new WeChatRequest
        {
            Signature = signature,
            Timestamp = timestamp,
            Nonce = nonce,
            Echostr = echostr
        }));
    }

    [HttpGet("auth/{ownerId}/{sysId}")]
    public ActionResult VerifyAuthBySysId(string ownerId, string sysId, [FromQuery] string signature, [FromQuery] string timestamp, [FromQuery] string nonce, [FromQuery] string echostr)
    {
        return Content(_weChatService.ValidResult(ownerId, sysId, new WeChatRequest
        {
            Signature = signature,
            Timestamp = timestamp,
            Nonce = nonce,
            Echostr = echostr
        }));
    }

    [HttpGet("auth/login/{code}/{state}")]
    public async Task<ResultDetail<string>> LoginGetUserByWeChatAsync(string code, string state)
    {
        // With no owner segment in this route both scope ids are null; the last argument is an
        // empty string on all three login routes.
        return await _weChatService.LoginGetUserByWeChatAsync(null, null, code, state, "");
    }

    [HttpGet("auth/login/{ownerId}/{code}/{state}")]
    public async Task<ResultDetail<string>> LoginGetUserByWeChatAsyncByOwnerId(string ownerId, string code, string state)
    {
        return await _weChatService.LoginGetUserByWeChatAsync(ownerId, null, code, state, "");
    }

    [HttpGet("auth/login/{ownerId}/{sysId}/{code}/{state}")]
    public async Task<ResultDetail<string>> LoginGetUserByWeChatAsyncBySysId(string ownerId, string sysId, string code, string state)
    {
        return await _weChatService.LoginGetUserByWeChatAsync(ownerId, sysId, code, state, "");
    }
}
