/*
 * Serves a WeChat mini program for a given owner and system. ValidResult checks the signature on
 * WeChat's server-verification request and echoes its echostr. LoginGeOpenIdByCode exchanges a
 * login code for openid, session key and unionid. LoginGeUserInfoByCode calls it first, then
 * fetches an access token and the user profile, and returns the profile as JSON encrypted by
 * DesService. The first two methods load the "tencent" configuration into _configDev. The third
 * reads that field after its own call to LoginGeOpenIdByCode, so that call must come first.
 * Per-app settings are looked up under ownerId+sysId first, then under ownerId alone.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CYTANIX.BS.Dev.Entity;
using CYTANIX.PF.Abstractions.Consts;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Abstractions.Enums;
using CYTANIX.PF.Abstractions.Exceptions;
using CYTANIX.PF.Abstractions.Interfaces;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

using DotNetCore.CAP;
using DateTimePFUtil = CYTANIX.Abstractions.Utilities.DateTimePFUtil;

namespace CYTANIX.BS.Dev.Services
{
    /// <summary>
    /// 微信小程序 业务
    /// </summary>
    public class WechatMiniService: IService
    {
        private readonly ILogger<WechatMiniService> _logger;

        /// <summary>
        /// Shared across calls and reset by ValidResult and LoginGeOpenIdByCode.
        /// LoginGeUserInfoByCode relies on the value left by the LoginGeOpenIdByCode call it makes
        /// just before.
        /// </summary>
        private IConfiguration _configDev;

        public readonly IConfigurationBuilderProvider _configurationBuilderService;
        public readonly IHttpContextAccessor _accessor;
        private readonly ICache _cache;

        /// <summary>
        /// Every outbound request uses the client named by HttpClientEnum.DevService.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Encrypts the serialized user profile per owner and system in LoginGeUserInfoByCode.
        /// </summary>
        private readonly DesService _desRepository;
        /// <summary>
        /// Checks the signature of verification requests against the configured token.
        /// </summary>
        private readonly WeChatSHA1Service _weChatSHA1Service;
        private readonly ICapPublisher _capBus;

        public WechatMiniService(ICapPublisher capBus, WeChatSHA1Service weChatSHA1Service, IConfigurationBuilderProvider configurationBuilderService, DesService desRepository, ILogger<WechatMiniService> logger,
            IHttpClientFactory httpClientFactory,
            IConfiguration config, IHttpContextAccessor accessor, ICache cache)
        {
            _logger = logger;
            _accessor = accessor;
            _cache = cache;

            _configurationBuilderService = configurationBuilderService;

            _httpClientFactory = httpClientFactory;
            _desRepository = desRepository;
            _weChatSHA1Service = weChatSHA1Service;

            _capBus = capBus;
        }

        /// <summary>
        /// 接收微信发送的消息
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="sysId"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public async Task<string> ValidResult(string ownerId, string sysId, WeChatRequest item)
        {
            // A client that sends the literal "undefined" is treated as having no system id, so
            // the lookups fall to owner-level keys.
            if (sysId == "undefined")
            {
                sysId = string.Empty;
            }

            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, "tencent");

            // For ownerId "A" and sysId "B" this reads "dev:tencent:wechatmini:AB:token". If that
            // is empty it falls back to "dev:tencent:wechatmini:A:token".
            string token = _configDev.GetValue<string>("dev:tencent:wechatmini:" + ownerId + sysId + ":token");

            if (string.IsNullOrEmpty(token))
            {
                token = _configDev.GetValue<string>("dev:tencent:wechatmini:" + ownerId + ":token");
            }

            string str = item.Echostr;

            // The result depends only on the request fields and the token. An empty or null token
            // is passed as is.
            bool flag = _weChatSHA1Service.CheckSignature(item, token);

            string responseStr = null;
            string Reinfo = null;

            // Echoing echostr back is the success reply. Both a valid signature and a non-empty
            // echostr are required.
            if (flag && !string.IsNullOrEmpty(str))
            {
                responseStr = str;
                Reinfo = $"【认证成功】【{DateTimePFUtil.Now()}】：{str}";
            }
            else
            {
                // On failure the response lists the received signature, timestamp, nonce and
                // echostr instead of an echo.
                responseStr = $"Signature:{item.Signature};Timestamp:{item.Timestamp}；Nonce：{item.Nonce}；item：{item.Echostr}";
                Reinfo = $"【认证失败】【{DateTimePFUtil.Now()}：{responseStr}";
            }

            // A null console mode becomes empty, so the Contains checks below cannot throw.
            string sr = AppArgsUtil.GetConsoleMode() ?? "";

            // The outcome is printed only when the console mode contains "wx" or "user".
            if(sr.Contains("wx") || sr.Contains("user"))
            {
                System.Console.WriteLine(Reinfo);
            }

            // All the work above is synchronous. The result is wrapped in a completed task.
            return await Task.FromResult(responseStr);
        }

        /// <summary>
        /// 微信端登录
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="sysId"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public async Task<ResultDetail<AppletsOpenInfo>> LoginGeOpenIdByCode(string ownerId, string sysId, string code)
        {
            /*
             微信小程序登录获取openId
             */
            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, "tencent");

            // Starts as a failure carrying TOKEN_22007. The result keeps that error unless the
            // exchange below succeeds.
            ResultDetail<AppletsOpenInfo> rd = new ResultDetail<AppletsOpenInfo>
            {
                //还没获取用户信息
                Success = false,
                Data = null,
                Error = ErrorCodeConst.TOKEN_22007
            };

            // An empty or null code yields the failed result with a refusal message and no HTTP
            // call.
            if (string.IsNullOrEmpty(code))
            {
                rd.Success = false;
                // The error code stays TOKEN_22007. Only the text is replaced.
                rd.Error.ErrorText = "拒绝了授权，无法获取认证信息";
            }
            else
            {
                try
                {
                    #region 微信端登录获取OpenId 再获取Access_token

                    // App secret and app id each use the owner+system key first, then the
                    // owner-only key, as in ValidResult.
                    string appSecret = _configDev.GetValue<string>("dev:tencent:wechatmini:" + ownerId + sysId + ":appSecret");
                    if (string.IsNullOrEmpty(appSecret))
                    {
                        appSecret = _configDev.GetValue<string>("dev:tencent:wechatmini:" + ownerId + ":appSecret");
                    }

                    string appId = _configDev.GetValue<string>("dev:tencent:wechatmini:" + ownerId + sysId + ":appId");
                    if (string.IsNullOrEmpty(appId))
                    {
                        appId = _configDev.GetValue<string>("dev:tencent:wechatmini:" + ownerId + ":appId");
                    }

                    // The root is a shared setting. It is not looked up per owner.
                    string root = _configDev.GetValue<string>("dev:tencent:wechatmini:url:root");

                    // The openId URL template gets appid, secret, code and root substituted. A
                    // placeholder the template lacks is left unchanged.
                    string url = _configDev.GetValue<string>("dev:tencent:wechatmini:url:openId").Replace("{appid}", appId).Replace("{secret}", appSecret).Replace("{code}", code).Replace("{root}", root);

                    var client = _httpClientFactory.CreateClient(HttpClientEnum.DevService.ToString());
                    // Blocks on the download. A network failure here is caught below and reported
                    // as a failed result.
                    var json = Encoding.UTF8.GetString(client.GetByteArrayAsync(url).Result);
                    var jsonObj = JsonUtilText.Deserialize<Dictionary<string, JsonElement>>(json);
                    // An errcode in the reply turns into a failed result with WeChat's code and
                    // message, and no data.
                    if (jsonObj.ContainsKey("errcode"))
                    {
                        var item = new ResultDetail<AppletsOpenInfo>
                        {
                            Success = false,
                            Error = new Error
                            {
                                ErrorCode = Convert.ToInt32(jsonObj["errcode"].ToString()),
                                ErrorText = jsonObj["errmsg"].ToString()
                            }
                        };

                        return item;
                    }
                    // Each field is copied only if present. A missing openid, session_key or
                    // unionid stays null while the result still counts as success.
                    AppletsOpenInfo appletsOpenInfo = new AppletsOpenInfo();
                    if (jsonObj.ContainsKey("openid"))
                        appletsOpenInfo.WxOpenId = jsonObj["openid"].GetString();
                    if (jsonObj.ContainsKey("session_key"))
                        appletsOpenInfo.SessionKey = jsonObj["session_key"].GetString();
                    if (jsonObj.ContainsKey("unionid"))
                        appletsOpenInfo.WxUnionId = jsonObj["unionid"].GetString();

                    // Success clears the error, so callers can tell success by Success or by a
                    // null Error.
                    rd.Data = appletsOpenInfo;
                    rd.Success = true;
                    rd.Error = null;
                    #endregion

                }
                catch (Exception ex)
                {
                    // Any exception, including a JSON parse or config failure, becomes a failed
                    // result carrying the exception message.
                    rd.Success = false;
                    rd.Error.ErrorText = ex.Message;
                }
            }

            return await Task.FromResult(rd);
        }

        /// <summary>
        /// 获取微信个人认证信息
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="sysId"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public async Task<ResultDetail<string>> LoginGeUserInfoByCode(string ownerId, string sysId, string code)
        {
            /*
             微信小程序登录获取openId
             */
            ResultDetail<AppletsOpenInfo> rOpenInfo = await LoginGeOpenIdByCode(ownerId, sysId, code);

            // Unlike the later steps, a failure in the openId step is raised as a BizException
            // with that step's code and text instead of being returned.
            if (!rOpenInfo.Success)
            {
                throw new BizException(rOpenInfo.Error.ErrorCode, rOpenInfo.Error.ErrorText);
            }

            // This reads _configDev as loaded by the LoginGeOpenIdByCode call above, so it is the
            // configuration of the same owner and system.
            string appSecret = _configDev.GetValue<string>("dev:tencent:wechatmini:" + ownerId + sysId + ":appSecret");
            if (string.IsNullOrEmpty(appSecret))
            {
                appSecret = _configDev.GetValue<string>("dev:tencent:wechatmini:" + ownerId + ":appSecret");
            }

            string appId = _configDev.GetValue<string>("dev:tencent:wechatmini:" + ownerId + sysId + ":appId");
            if (string.IsNullOrEmpty(appId))
            {
                appId = _configDev.GetValue<string>("dev:tencent:wechatmini:" + ownerId + ":appId");
            }

            string root = _configDev.GetValue<string>("dev:tencent:wechatmini:url:root");

            // The accessToken template gets the same substitutions as the openId URL, including
            // the login code.
            string url = _configDev.GetValue<string>("dev:tencent:wechatmini:url:accessToken").Replace("{appid}", appId).Replace("{secret}", appSecret).Replace("{code}", code).Replace("{root}", root);

            // Both requests below go through factory-created DevService clients and block on
            // Result.
            var client = _httpClientFactory.CreateClient(HttpClientEnum.DevService.ToString());

            var accessJson = Encoding.UTF8.GetString(client.GetByteArrayAsync(url).Result);
            var accessJsonObj = JsonUtilText.Deserialize<Dictionary<string, JsonElement>>(accessJson);

            // An error reply carries errcode instead of access_token, and is returned as a failed result.
            if (accessJsonObj.ContainsKey("errcode"))
            {
                return new ResultDetail<string> { Success = false, Error = new Error { ErrorCode = Convert.ToInt32(accessJsonObj["errcode"].ToString()), ErrorText = accessJsonObj["errmsg"].ToString() } };
            }
            // access_token must be present once no errcode is seen, or the indexer throws.
            string accessToken = accessJsonObj["access_token"].ToString();

            #region 微信端登录获取用户信息

            // The profile URL takes the new access token and the openid from the first step, along
            // with the other placeholders.
            string userInfoUrl = _configDev.GetValue<string>("dev:tencent:wechatmini:url:userInfo").Replace("{root}", root).Replace("{appid}", appId).Replace("{secret}", appSecret).Replace("{code}", code).Replace("{access_token}", accessToken).Replace("{openid}", rOpenInfo.Data.WxOpenId);

            var client1 = _httpClientFactory.CreateClient(HttpClientEnum.DevService.ToString());

            var userJson = Encoding.UTF8.GetString(client1.GetByteArrayAsync(userInfoUrl).Result);
            var userJsonObj = JsonUtilText.Deserialize<Dictionary<string, JsonElement>>(userJson);
            // The profile reply, too, is checked for errcode before its fields are read.
            if (userJsonObj.ContainsKey("errcode"))
            {
                var item = new ResultDetail<string>
                {
                    Success = false,
                    Error = new Error
                    {
                        ErrorCode = Convert.ToInt32(userJsonObj["errcode"].ToString()),
                        ErrorText = userJsonObj["errmsg"].ToString()
                    }
                };

                return item;
            }
            // Each field is read with GetString or GetInt32. A missing key, or a value of the
            // wrong JSON kind, throws and is not caught here.
            UserBo userbo = new UserBo
            {
                NikeName = userJsonObj["nickname"].GetString(),

                Gender = userJsonObj["sex"].GetInt32().ToString(),
                WxOpenId = rOpenInfo.Data.WxOpenId,
                WxUnionId = rOpenInfo.Data.WxUnionId,
                HeadIcon = userJsonObj["headimgurl"].GetString(),
                Province = userJsonObj["province"].GetString(),
                City = userJsonObj["city"].GetString(),
                Country = userJsonObj["country"].GetString()

            };
            // WeChat's sex value maps to "1" only for 1. For example 2 gives "0", and 0 also gives
            // "0".
            if (!string.IsNullOrEmpty(userbo.Gender))
            {
                userbo.Gender = userbo.Gender == "1" ? "1" : "0"; //微信 1为男 2为女
            }

            // Built as a failure with TOKEN_22007, then switched to success below once the
            // encrypted data is set.
            ResultDetail<string> rd = new ResultDetail<string>
            {
                //还没获取用户信息
                Success = false,
                Data = null,
                Error = ErrorCodeConst.TOKEN_22007
            };


            // The profile is serialized to JSON and encrypted with the owner and system, so
            // callers receive ciphertext, not plain user fields.
            string strData = _desRepository.EncryptDefault(ownerId, sysId, JsonUtilText.Serialize(userbo,true,true,false));


            rd.Data = strData;
            rd.Success = true;
            rd.Error = null;

            #endregion

            // Success here means every request succeeded and encryption returned. The caller
            // decrypts Data to read the profile.
            return rd;
        }
    }
}
