/*
 * Sends a verification SMS to one phone number over three GET routes, which differ only in whether
 * ownerId and sysId come from the route; absent ones are passed as null. Each action first checks
 * verifySmsGuid through DesService.VerifyGuidAsync. Only when that check succeeds does it call
 * SmsService.SendVerifySms; otherwise it returns a failed SmsResult carrying the verification
 * error. verifySmsGuid is not part of any route template, so it is bound from the query string.
 */
using Microsoft.AspNetCore.Mvc;
using CYTANIX.BS.Dev.Services;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Services;
using CYTANIX.PF.Web.Controllers;

namespace CYTANIX.BS.Dev.Controller;

[ApiController]
[Route("bs/api/v3/dev/sms")]
public class SmsController : BaseController
{
    private readonly SmsService _smsService;

    private readonly DesService _des;

    public SmsController(DesService des, SmsService smsService)
    {
        _smsService = smsService;
        _des = des;
    }

    [HttpGet("verify/{moduleKey}/{phoneNumber}")]
    public async Task<SmsResult> VerifySmsAsync(string moduleKey, string verifySmsGuid, string phoneNumber)
    {
        // The guid is checked in the same ownerId and sysId scope that the send below uses, so a
        // failed check ends the request before any SMS goes out.
        var verify = await _des.VerifyGuidAsync(null, null, verifySmsGuid, false, true);
        if (!verify.Success)
        {
            return new SmsResult { Success = false, Error = verify.Error };
        }

        // The single phone number is wrapped in a one-element collection, and the caller's IP from
        // the current request is passed along with the same guid.
        return _smsService.SendVerifySms(null, null, moduleKey, verifySmsGuid, [phoneNumber], HttpContextUtil.GetClientUserIp(HttpContext, true));
    }

    [HttpGet("verify/{ownerId}/{sysId}/{moduleKey}/{phoneNumber}")]
    public async Task<SmsResult> VerifySmsAsyncBySysId(string ownerId, string sysId, string moduleKey, string verifySmsGuid, string phoneNumber)
    {
        var verify = await _des.VerifyGuidAsync(ownerId, sysId, verifySmsGuid, false, true);
        if (!verify.Success)
        {
            return new SmsResult { Success = false, Error = verify.Error };
        }

        return _smsService.SendVerifySms(ownerId, sysId, moduleKey, verifySmsGuid, [phoneNumber], HttpContextUtil.GetClientUserIp(HttpContext, true));
    }

    [HttpGet("verify/{ownerId}/{moduleKey}/{phoneNumber}")]
    public async Task<SmsResult> VerifySmsAsyncByOwnerId(string ownerId, string moduleKey, string verifySmsGuid, string phoneNumber)
    {
        var verify = await _des.VerifyGuidAsync(ownerId, null, verifySmsGuid, false, true);
        if (!verify.Success)
        {
            return new SmsResult { Success = false, Error = verify.Error };
        }

        return _smsService.SendVerifySms(ownerId, null, moduleKey, verifySmsGuid, [phoneNumber], HttpContextUtil.GetClientUserIp(HttpContext, true));
    }
}
