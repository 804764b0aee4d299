/*
 * Obtains WeChat credentials for an owner and system and builds WeChat results from them: a signed
 * JS-SDK page configuration, a cached access token and JS ticket, the reply to the server's URL
 * check, and an encrypted user profile made from an OAuth code. Each method that reads settings
 * first rebuilds the shared _configDev field from the owner and system ids. It then reads per-app
 * keys under dev:tencent, trying ownerId+sysId before ownerId alone. Config signing calls the
 * ticket method, which calls the access-token method, and each of those two serves an unexpired
 * cached value before making a new request through the named HTTP client. The login method reports
 * each step and each failure as CAP messages on login.services.wechat.success or
 * login.services.wechat.error, told apart by a flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;


using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

using Microsoft.AspNetCore.Http;

using CYTANIX.PF.Utilities.Services;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Abstractions.Consts;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Abstractions.Enums;
using CYTANIX.PF.Abstractions.Interfaces;

using CYTANIX.Abstractions.Utilities;
using System.Net.Http;
using CYTANIX.BS.Dev.Entity;
using DotNetCore.CAP;
using CYTANIX.PF.Utilities.Helpers.Utilities;

namespace CYTANIX.BS.Dev.Services
{
    /// <summary>
    /// 微信服务
    /// </summary>
    public class WeChatService : IService
    {
        private readonly ILogger<WeChatService> _logger;
        /// <summary>
        /// Rebuilt at the start of each method that reads settings and only read after that, so it
        /// carries nothing between calls; the ticket method reads it again after the access-token
        /// method has rebuilt it from the same ids.
        /// </summary>
        private IConfiguration _configDev;

        public readonly IHttpContextAccessor _accessor;
        private readonly ICache _cache;
        /// <summary>
        /// Holds access tokens and JS tickets under owner-and-app keys; an entry is reused only
        /// while the cache keeps it and its own ExpiresIn countdown is still positive.
        /// </summary>
        private readonly IDataResultCache _dataResultCache;
        public readonly IConfigurationBuilderProvider _configurationBuilderService;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Encrypts the serialized user profile that the login method returns as its Data.
        /// </summary>
        private readonly DesService _desRepository;
        /// <summary>
        /// Computes the JS-SDK config signature and checks the signature of the server's URL
        /// verification request.
        /// </summary>
        private readonly WeChatSHA1Service _weChatSHA1Service;

        /// <summary>
        /// Publishes the login method's progress and error messages.
        /// </summary>
        private readonly ICapPublisher _capBus;

        /// <summary>
        /// 获取业务数据
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="sysId"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public async Task<ResultDetail<WeChatConfig>> GetWeChatConfigByWeChatAsync(string ownerId, string sysId, string state, string url)
        {
            // Builds the signed configuration that a page hands to the WeChat JS-SDK for the given
            // url. The app id and jsApiList come from the ticket section. Signing needs a JS
            // ticket, so the ticket method (and through it the access-token method) runs before
            // anything is signed.
            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, "tencent");

            string _fromSource = "ticket";
            string _appId = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId + sysId}:appId");
            if (string.IsNullOrEmpty(_appId))
            {
                _appId = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId}:appId");
            }
            List<string> jsApiList = new List<string>();
            // Bind adds items to the existing list; when the ownerId+sysId section is missing the
            // list stays empty and the owner-only section is bound instead.
            _configDev.GetSection($"dev:tencent:{_fromSource}:{ownerId + sysId}:jsApiList").Bind(jsApiList);
            if (jsApiList == null || jsApiList.Count == 0)
            {
                _configDev.GetSection($"dev:tencent:{_fromSource}:{ownerId}:jsApiList").Bind(jsApiList);
            }

            ResultDetail<WeChatTicket>? responseWeChatTicket = await GetTicketByWeChatAsync(ownerId, sysId, state);

            // Outside production the result carries debug data: the ticket, the access token, the
            // exact signed string, and the ticket error text in place of the fixed message.
            var isDebug = !EnvPFUtil.IsProduction();
            if (responseWeChatTicket == null || responseWeChatTicket.Data == null)
            {
                ResultDetail<WeChatConfig> responseWxConfig = new ResultDetail<WeChatConfig>();
                responseWxConfig.Success = false;
                responseWxConfig.Error = new Error { ErrorText = isDebug ? responseWeChatTicket.Error.ErrorText : "微信Ticket获取错误" };
                // Awaiting Task.FromResult gives the same value as returning responseWxConfig
                // directly; the other methods use the same pattern.
                return await Task.FromResult(responseWxConfig);
            }

            // Current Unix time in whole seconds as text; the "f0" format prints the number with
            // no decimals and no group separators.
            string _timestamp = Convert.ToDouble(DateTimePFUtil.ToTimestampSecond(DateTimePFUtil.Now())).ToString("f0"); //时间戳
            // A GUID's 32 lowercase hex digits with the dashes removed, cut to the first 16, so
            // the nonce is always 16 hex characters.
            string _noncestr = string.Join("", Guid.NewGuid().ToString().Split('-')).Substring(0, 16); //随机码

            string[] arrayParameters = {
                "timestamp=" + _timestamp,
                "jsapi_ticket=" + responseWeChatTicket.Data.Ticket,
                "noncestr=" + _noncestr,
                "url=" + url
            };

            // Sorting the key=value strings orders them by key, because the four keys differ in
            // their first letter: jsapi_ticket, noncestr, timestamp, url. The signature covers
            // exactly this order, so any added parameter has to sort into its place as well.
            Array.Sort(arrayParameters);
            // Gives jsapi_ticket=T&noncestr=N&timestamp=S&url=U; the url is used exactly as the
            // caller passed it, with no encoding or trimming here.
            string _joinParameters = string.Join("&", arrayParameters);


            string _signature = _weChatSHA1Service.GetWxSHA1(_joinParameters);

            // Debug, Ticket, AccessToken and SignatureStr depend on isDebug, while Timestamp,
            // NonceStr, Signature, AppId and JsApiList are set in every environment.
            WeChatConfig _entityConfig = new WeChatConfig
            {
                Debug = isDebug,
                Timestamp = _timestamp,
                NonceStr = _noncestr,
                Signature = _signature,
                AppId = _appId,
                Ticket = isDebug ? responseWeChatTicket.Data.Ticket : null,
                AccessToken = isDebug ? responseWeChatTicket.Data.AccessToken : null,
                SignatureStr = isDebug ? _joinParameters : null,
                JsApiList = jsApiList
            };


            string _appLogDays = $"{DateTimePFUtil.Now():yyyy-MM-dd}";
            // The file name is the current time as a Windows file time, under a folder for the
            // current day, so each call writes its own file as long as the clock has moved on.
            string _config_json = PhyPathUtil.ConvertVirToPhyPath($"~/App_Logs/{_fromSource}/{_appLogDays}/wxconfig/{DateTimePFUtil.Now().ToFileTime()}.json");

            // This log is written in every environment, and it records the ticket and the signed
            // string even when the returned config leaves them out.
            FileUtil.CreateFileAndContentAsync(_config_json, JsonUtil.Serialize(new
            {
                debug = isDebug,
                timestamp = _timestamp,
                noncestr = _noncestr,
                signature = _signature,
                appid = _appId,
                ticket = responseWeChatTicket.Data.Ticket,
                signStr = _joinParameters,
                jsApiList = jsApiList
            }), true);

            ResultDetail<WeChatConfig> responseResult = new ResultDetail<WeChatConfig>();
            responseResult.Success = true;
            responseResult.Data = _entityConfig;

            return await Task.FromResult(responseResult);
        }

        /// <summary>
        /// 获取业务数据
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="sysId"></param>
        /// <returns></returns>
        public async Task<ResultDetail<WeChatAccessToken>> GetAccessTokenByWeChatAsync(string ownerId, string sysId, string state)
        {
            // Returns an access token for this owner's and system's app: from the cache while it
            // has time left, otherwise from the accessToken URL of the ticket section. The cache
            // key falls back with ??, so a combined app id that is empty rather than null is kept,
            // unlike the IsNullOrEmpty fallbacks below.
            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, "tencent");
            // One token per owner and app: the systems of an owner may each have an app of their own.
            string _drCacheKey = ownerId + "-" + (_configDev.GetValue<string>($"dev:tencent:ticket:{ownerId + sysId}:appId") ?? _configDev.GetValue<string>($"dev:tencent:ticket:{ownerId}:appId")) + "-wechat-tat";

            // A cache miss and an entry without a token are treated alike and lead to a fresh
            // request.
            WeChatAccessToken? _cacheEntity = _dataResultCache.Get<WeChatAccessToken>(_drCacheKey);
            if (_cacheEntity != null && !string.IsNullOrEmpty(_cacheEntity.AccessToken))
            {
                if (_cacheEntity.StartDate != DateTime.MinValue)
                {
                    // Remaining lifetime is the stored lifetime minus the seconds since StartDate,
                    // rounded to an int. Example: ExpiresIn 7200 with StartDate 1000.4 s ago gives
                    // 6199.6, which rounds to 6200, so the token is served. Once 7200 s have
                    // passed the value is 0 or less and a new token is requested. An entry with no
                    // StartDate keeps its stored value.
                    _cacheEntity.ExpiresIn = Convert.ToInt32(_cacheEntity.ExpiresIn - (DateTimePFUtil.Now().ToLocalTime() - _cacheEntity.StartDate).TotalSeconds);
                }

                // Zero or negative remaining time falls through to a fresh request, even though
                // the cache still holds the entry.
                if (_cacheEntity.ExpiresIn > 0)
                {
                    ResultDetail<WeChatAccessToken> _drCached = new ResultDetail<WeChatAccessToken>();
                    _drCached.Success = true;
                    _drCached.Data = _cacheEntity;
                    return _drCached;
                }
            }

            string _weChatLogPath = $"{DateTimePFUtil.Now():yyyy-MM-dd}";

            var _appLog = _configDev.GetValue<bool>("providers:logs:wechat");

            ResultDetail<WeChatAccessToken> drResult = new ResultDetail<WeChatAccessToken>();
            drResult.Success = false;
            drResult.Data = null;
            drResult.Error = new Error();

            // Names the error log file, so each failed request writes a file of its own.
            string _uuid = Guid.NewGuid().ToString();


            string _fromSource = "ticket";

            //获取Token编号
            string _token = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId + sysId}:token");
            if (string.IsNullOrEmpty(_token))
            {
                _token = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId}:token");
            }

            //获取AppSecret
            string _appSecret = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId + sysId}:appSecret");
            if (string.IsNullOrEmpty(_appSecret))
            {
                _appSecret = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId}:appSecret");
            }

            //获取AppId
            string _appId = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId + sysId}:appId");
            if (string.IsNullOrEmpty(_appId))
            {
                _appId = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId}:appId");
            }


            string _root = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:url:root");
            // Placeholders are replaced in this order. A null value such as a missing state or app
            // id removes its placeholder, while a missing template key makes the first Replace
            // throw on null.
            string _url = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:url:accessToken")
                .Replace("{appid}", _appId)
                .Replace("{secret}", _appSecret)
                .Replace("{root}", _root)
                .Replace("{state}", state);

            //请求绝对地址
            var _httpClient = _httpClientFactory.CreateClient(HttpClientEnum.TencentWeChat.ToString());
            // Blocks on .Result; a transport failure or non-success status surfaces here as an
            // exception to the caller, since this method catches nothing.
            var _tat_result = _httpClient.GetByteArrayAsync(_url).Result;
            var _tat_content = Encoding.UTF8.GetString(_tat_result);
            // The reply must be a JSON object; any other body makes deserialization throw.
            var _tat_dic = JsonUtilText.Deserialize<Dictionary<string, JsonElement>>(_tat_content);

            // Missing fields default to 0 or null. A reply with neither errcode nor access_token
            // therefore passes the errcode test and is caught by the empty-token test. StartDate
            // is the point from which the cached countdown runs.
            WeChatAccessToken _wat = new WeChatAccessToken
            {
                ExpiresIn = _tat_dic.ContainsKey("expires_in") ? _tat_dic["expires_in"].GetInt32() : 0,
                AccessToken = _tat_dic.ContainsKey("access_token") ? _tat_dic["access_token"].GetString() : null,
                Errcode = _tat_dic.ContainsKey("errcode") ? _tat_dic["errcode"].GetInt32() : 0,
                Errmsg = _tat_dic.ContainsKey("errmsg") ? _tat_dic["errmsg"].GetString() : null,
                StartDate = DateTimePFUtil.Now().ToLocalTime()
            };

            //errcode 是 返回码，为 0 表示请求成功；非 0 表示请求有错误，可通过下面表格来了解错误详情
            //errmsg 是 错误信息
            if (_wat.Errcode != 0)
            {
                drResult.Success = false;
                drResult.Error.ErrorText = _wat.Errmsg;

                // Each failure writes ownerId, sysId, state and the error to its own file under
                // the day's errcode folder.
                string _appLogPathException = PhyPathUtil.ConvertVirToPhyPath($"~/App_Logs/{_fromSource}/{_weChatLogPath}/errcode/{_uuid}.json");

                //错误日志
                FileUtil.CreateFileAndContentAsync(_appLogPathException, JsonUtil.Serialize(new { ownerId, sysId, state, error = drResult.Error }), true);
                return await Task.FromResult(drResult);
            }
            else if (string.IsNullOrEmpty(_wat.AccessToken))
            {
                drResult.Success = false;
                // ErrorText can be null here when the reply has no errmsg.
                drResult.Error.ErrorText = _wat.Errmsg;

                string _appLogPathException = PhyPathUtil.ConvertVirToPhyPath($"~/App_Logs/{_fromSource}/{_weChatLogPath}/errcode/{_uuid}.json");

                //错误日志
                FileUtil.CreateFileAndContentAsync(_appLogPathException, JsonUtil.Serialize(new
                {
                    ownerId,
                    sysId,
                    state,
                    error = drResult.Error
                }), true);
                return await Task.FromResult(drResult);
            }

            drResult.Success = true;
            drResult.Data = _wat;
            // Only successful tokens are cached, with a cache lifetime built from 6000; a later
            // call reuses the entry only while both that lifetime and the ExpiresIn countdown
            // hold.
            _dataResultCache.Set(_drCacheKey, _wat, DateTimeUtil.GetDateTimeOffset(6000));

            return await Task.FromResult(drResult);
        }

        /// <summary>
        /// 获取业务数据
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="sysId"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public async Task<ResultDetail<WeChatTicket>> GetTicketByWeChatAsync(string ownerId, string sysId, string state)
        {
            // Returns a JS-SDK ticket with the same cache-then-request pattern as the access
            // token, under its own -wechat-ticket key. A fresh ticket needs an access token, so a
            // cache miss here calls the access-token method, which may in turn make its own
            // request.
            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, "tencent");
            // One ticket per owner and app, like its access token.
            string _drCacheKey = ownerId + "-" + (_configDev.GetValue<string>($"dev:tencent:ticket:{ownerId + sysId}:appId") ?? _configDev.GetValue<string>($"dev:tencent:ticket:{ownerId}:appId")) + "-wechat-ticket";

            WeChatTicket? _cacheEntity = _dataResultCache.Get<WeChatTicket>(_drCacheKey);
            if (_cacheEntity != null && !string.IsNullOrEmpty(_cacheEntity.Ticket))
            {
                if (_cacheEntity.StartDate != DateTime.MinValue)
                {
                    // Same countdown as for the access token: stored lifetime minus the seconds
                    // since StartDate.
                    _cacheEntity.ExpiresIn = Convert.ToInt32(_cacheEntity.ExpiresIn - (DateTimePFUtil.Now().ToLocalTime() - _cacheEntity.StartDate).TotalSeconds);
                }

                if (_cacheEntity.ExpiresIn > 0)
                {
                    ResultDetail<WeChatTicket> _drCached = new ResultDetail<WeChatTicket>();
                    _drCached.Success = true;
                    _drCached.Data = _cacheEntity;
                    return _drCached;
                }
            }

            // Starts failed with an empty Error, which the branches below fill or replace.
            ResultDetail<WeChatTicket> result = new ResultDetail<WeChatTicket>();
            result.Success = false;
            result.Data = null;
            result.Error = new Error();

            // The token may come from its own cache; when it fails, its Error is passed back
            // unchanged and no ticket request is made.
            var drAccessToken = await GetAccessTokenByWeChatAsync(ownerId, sysId, state);

            string? _access_token = null;
            if (drAccessToken != null && drAccessToken.Data != null)
            {
                _access_token = drAccessToken.Data.AccessToken;
            }
            else
            {
                if (drAccessToken != null && drAccessToken.Error != null)
                {
                    result.Success = false;
                    result.Error = drAccessToken.Error;
                    return await Task.FromResult(result);
                }
                else
                {
                    result.Success = false;
                    result.Error = new Error { ErrorText = "AccessToken获取错误，请确认白名单是否配置。" };
                    return await Task.FromResult(result);
                }
            }

            //获取唯一编号
            string _uuid = Guid.NewGuid().ToString();
            string _fromSource = "ticket";

            string _root = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:url:root");

            // {root} is filled before {access_token}, and the token goes into the URL as it is.
            string _url = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:url:jsTicket")
                .Replace("{root}", _root)
                .Replace("{access_token}", _access_token);

            //请求绝对地址
            var _httpClient = _httpClientFactory.CreateClient(HttpClientEnum.TencentWeChat.ToString());
            // Blocks like the token request; HTTP and parsing exceptions reach the caller.
            var _tat_result = _httpClient.GetByteArrayAsync(_url).Result;
            var _tat_content = Encoding.UTF8.GetString(_tat_result);
            var _tat_dic = JsonUtilText.Deserialize<Dictionary<string, JsonElement>>(_tat_content);

            var isDebug = !EnvPFUtil.IsProduction();
            // The access token is stored on the ticket only outside production, so the config
            // method can show it as debug data; StartDate starts the ticket's cache countdown.
            WeChatTicket _wat = new WeChatTicket
            {
                ExpiresIn = _tat_dic.ContainsKey("expires_in") ? _tat_dic["expires_in"].GetInt32() : 0,
                Ticket = _tat_dic.ContainsKey("ticket") ? _tat_dic["ticket"].GetString() : null,
                Errcode = _tat_dic.ContainsKey("errcode") ? _tat_dic["errcode"].GetInt32() : 0,
                Errmsg = _tat_dic.ContainsKey("errmsg") ? _tat_dic["errmsg"].GetString() : null,

                AccessToken = isDebug ? _access_token : null,
                StartDate = DateTimePFUtil.Now().ToLocalTime()
            };

            //errcode 是 返回码，为 0 表示请求成功；非 0 表示请求有错误，可通过下面表格来了解错误详情
            //errmsg 是 错误信息
            if (_wat.Errcode != 0)
            {
                // Ticket failures return the endpoint's errmsg and, unlike token failures, write
                // no log file.
                result.Success = false;
                result.Error.ErrorText = _wat.Errmsg;

                return await Task.FromResult(result);
            }
            else if (string.IsNullOrEmpty(_wat.Ticket))
            {
                result.Success = false;
                result.Error.ErrorText = _wat.Errmsg;

                return await Task.FromResult(result);
            }

            result.Success = true;
            result.Data = _wat;
            // Only a ticket that passed both checks is cached, with a lifetime built from 4800.
            _dataResultCache.Set(_drCacheKey, _wat, DateTimeUtil.GetDateTimeOffset(4800));

            return await Task.FromResult(result);
        }

        public WeChatService(
            ICapPublisher capBus,
            WeChatSHA1Service weChatSHA1Service,
            IDataResultCache dataResultCache,
            IConfigurationBuilderProvider configurationBuilderService,
            DesService desRepository,
            ILogger<WeChatService> logger,
            IHttpClientFactory httpClientFactory,
            IConfiguration config,
            IHttpContextAccessor accessor,
            ICache cache
        )
        {
            // Stores the injected services; _configDev is not set here but at the start of each
            // call, through configurationBuilderService.
            _logger = logger;
            _accessor = accessor;
            _cache = cache;
            _configurationBuilderService = configurationBuilderService;
            _httpClientFactory = httpClientFactory;
            _desRepository = desRepository;
            _dataResultCache = dataResultCache;
            _weChatSHA1Service = weChatSHA1Service;
            _capBus = capBus;
        }

        /// <summary>
        /// 微信验证
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="sysId"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public string ValidResult(string ownerId, string sysId, WeChatRequest item)
        {
            // Answers the WeChat server's URL check. With a signature that is valid for the
            // configured token it returns the echostr the server sent; otherwise it returns a
            // diagnostic string. A sysId of "undefined" becomes empty, so ownerId+sysId equals
            // ownerId and both lookups read the same key.
            if (sysId == "undefined")
            {
                sysId = string.Empty;
            }

            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, "tencent");


            //获取Token编号
            string _token = _configDev.GetValue<string>($"dev:tencent:wechat:{ownerId + sysId}:token");
            if (string.IsNullOrEmpty(_token))
            {
                _token = _configDev.GetValue<string>($"dev:tencent:wechat:{ownerId}:token");
            }

            string _result = item.Echostr;
            // Even a valid signature gets the diagnostic string instead of an echo when echostr is
            // empty.
            if (_weChatSHA1Service.CheckSignature(item, _token))
            {
                if (!string.IsNullOrEmpty(_result))
                {
                    Console.WriteLine("认证成功：" + _result);
                    return _result;
                }
                else
                {
                    // Lists the received fields; the separators after Timestamp and Nonce are
                    // full-width punctuation, and the string is both printed and returned.
                    string _str = $"Signature:{item.Signature};Timestamp:{item.Timestamp}；Nonce：{item.Nonce}；item：{item.Echostr}";

                    Console.WriteLine("认证失败：" + _str);
                    return _str;
                }
            }
            else
            {
                string _str = $"Signature:{item.Signature};Timestamp:{item.Timestamp}；Nonce：{item.Nonce}；item：{item.Echostr}";

                Console.WriteLine("认证失败：" + _str);
                return _str;
            }
        }

        /// <summary>
        /// 微信验证
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="sysId"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public string ValidResultPost(string ownerId, string sysId, WeChatRequest item)
        {
            // Returns an empty string for any input; it reads no settings and checks no signature.
            string _result = string.Empty;

            return _result;
        }

        /// <summary>
        /// 获取业务数据
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public async Task<ResultDetail<string>> LoginGetUserByWeChatAsync(string ownerId, string sysId, string code, string state, string redirectUrl = "")
        {
            // Exchanges an OAuth code for the user's WeChat identity and returns the UserBo
            // profile as a string from the DES service. The _fromSource request parameter picks
            // the config section, with "unknown" when it is absent. The value "wechatmini" selects
            // the mini-program path instead of the web path.
            string _fromSource = RequestPFUtil.GetUrlOrFormParamValueByName("_fromSource", _accessor.HttpContext) ?? "unknown";

            string _appLogDays = $"{DateTimePFUtil.Now():yyyy-MM-dd}";

            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, "tencent");
            var _appLog = _configDev.GetValue<bool>("providers:logs:wechat");


            ResultDetail<string> result = new ResultDetail<string>();
            result.Success = false;
            result.Data = null;
            // The result starts failed with the TOKEN_22007 error. Failure branches change its
            // ErrorCode or ErrorText rather than assign a new Error, and only the success path
            // clears it.
            result.Error = ErrorCodeConst.TOKEN_22007;

            string _uuid = Guid.NewGuid().ToString();

            // Declared outside the try so the catch can report them; each stays empty until its
            // URL is built.
            string _accessTokenUrl = string.Empty;
            string _userInfoUrl = string.Empty;

            // Without a code no request is made: the error gets code 222222 and a message saying
            // authorization was refused, and flag 1 is published.
            if (string.IsNullOrEmpty(code))
            {
                result.Success = false;
                result.Error.ErrorCode = 222222;
                result.Error.ErrorText = "拒绝了授权，无法获取认证信息";

                //生成微信结果
                _capBus.Publish("login.services.wechat.error", new
                {
                    flag = 1,
                    ownerId,
                    sysId,
                    code,
                    state,
                    redirectUrl,
                    error = result.Error
                });
                return await Task.FromResult(result);
            }

            // Any exception from here on ends in the catch with flag 6, whether it comes from a
            // failed HTTP call, a missing JSON key read by indexer or a value of the wrong kind.
            // Error flags: 1 no code, 2 token reply, 3 mini openId reply, 5 user-info reply, 6
            // exception. Success flags: 1 raw user info (web path only), 2 token data, 3 token
            // data with the encrypted profile.
            try
            {
                string? _token = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId + sysId}:token");
                if (string.IsNullOrEmpty(_token))
                {
                    _token = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId}:token");
                }

                string _appSecret = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId + sysId}:appSecret");
                if (string.IsNullOrEmpty(_appSecret))
                {
                    _appSecret = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId}:appSecret");
                }

                string _appId = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId + sysId}:appId");
                if (string.IsNullOrEmpty(_appId))
                {
                    _appId = _configDev.GetValue<string>($"dev:tencent:{_fromSource}:{ownerId}:appId");
                }


                string _root = _configDev.GetValue<string>("dev:tencent:" + _fromSource + ":url:root");
                string _url = _configDev.GetValue<string>("dev:tencent:" + _fromSource + ":url:accessToken");

                // The code goes into the URL with the app id and secret; placeholders missing from
                // the template are left alone, and null values remove theirs.
                _accessTokenUrl = _url
                    .Replace("{appid}", _appId)
                    .Replace("{secret}", _appSecret)
                    .Replace("{code}", code)
                    .Replace("{root}", _root)
                    .Replace("{state}", state);

                string _access_token = null;
                int _expires_in = 0;
                string _refresh_token = null;
                string _openid = null;
                string _scope = null;
                string _unionid = null;

                //请求绝对地址
                var _httpClient = _httpClientFactory.CreateClient(HttpClientEnum.TencentWeChat.ToString());
                var _tat_result = _httpClient.GetByteArrayAsync(_accessTokenUrl).Result;
                var _tat_content = Encoding.UTF8.GetString(_tat_result);
                var _tat_dic = JsonUtilText.Deserialize<Dictionary<string, JsonElement>>(_tat_content);

                if (_tat_dic.ContainsKey("errcode"))
                {
                    // JsonElement.ToString gives a number's raw text, so errcode 0 yields "0" and
                    // passes. A nonzero errcode returns errmsg, and a missing errmsg throws into
                    // the catch instead.
                    if (_tat_dic["errcode"].ToString() != "0")
                    {
                        result.Success = false;
                        result.Error.ErrorText = _tat_dic["errmsg"].ToString();

                        //生成微信结果
                        _capBus.Publish("login.services.wechat.error", new
                        {
                            flag = 2,
                            ownerId,
                            sysId,
                            code,
                            state,
                            redirectUrl,
                            error = result.Error
                        });
                        return await Task.FromResult(result);
                    }
                }

                dynamic _objectTokenUser = null;
                UserBo _tokenUser = null;
                // Mini-program logins make a second request to the openId URL, built from the same
                // values as the token URL, and take openid and unionid from that reply; no
                // nickname, gender or avatar is read on this path.
                if (_fromSource == "wechatmini")
                {
                    _userInfoUrl = _configDev.GetValue<string>("dev:tencent:" + _fromSource + ":url:openId")
                        .Replace("{appid}", _appId)
                        .Replace("{secret}", _appSecret)
                        .Replace("{code}", code)
                        .Replace("{root}", _root)
                        .Replace("{state}", state);

                    //请求绝对地址
                    var _client = _httpClientFactory.CreateClient(HttpClientEnum.TencentWeChat.ToString());
                    var _result = _client.GetByteArrayAsync(_userInfoUrl).Result;
                    var _content = Encoding.UTF8.GetString(_result);
                    var _ret = JsonUtilText.Deserialize<Dictionary<string, JsonElement>>(_content);

                    if (_ret.ContainsKey("errcode"))
                    {
                        if (_ret["errcode"].ToString() != "0")
                        {
                            result.Success = false;
                            result.Error.ErrorText = _ret["errmsg"].ToString();

                            //生成微信结果
                            _capBus.Publish("login.services.wechat.error", new
                            {
                                flag = 3,
                                ownerId,
                                sysId,
                                code,
                                state,
                                redirectUrl,
                                error = result.Error
                            });
                            return await Task.FromResult(result);
                        }
                    }

                    // access_token is still read from the first reply; if it is absent, the
                    // indexer throws into the catch.
                    string _access_token_nz = _tat_dic["access_token"].GetString();
                    _openid = _ret["openid"].GetString();
                    _unionid = _ret.ContainsKey("unionid") ? _ret["unionid"].GetString() : null;

                    _objectTokenUser = new
                    {
                        AccessToken = _access_token_nz,
                        OpenId = _openid,
                        UnionId = _unionid
                    };

                    // OpenId is the unionid when present, else the openid; the openid itself is
                    // kept in WxAppOpenId here and in WxOpenId on the web path.
                    _tokenUser = new UserBo();
                    _tokenUser.WxAppOpenId = _objectTokenUser.OpenId;
                    _tokenUser.WxUnionId = _objectTokenUser.UnionId;
                    _tokenUser.OpenId = _objectTokenUser.UnionId ?? _objectTokenUser.OpenId;
                }
                else
                {
                    //如果含有错误码返回错误，请求成功后返回正确内容
                    _access_token = _tat_dic["access_token"].GetString();
                    // The web path requires access_token, expires_in, refresh_token, openid and
                    // scope in the token reply. Only unionid is optional, and any other missing
                    // key throws into the catch.
                    _expires_in = _tat_dic["expires_in"].GetInt32();
                    _refresh_token = _tat_dic["refresh_token"].GetString();
                    _openid = _tat_dic["openid"].GetString();
                    _scope = _tat_dic["scope"].GetString();
                    _unionid = _tat_dic.ContainsKey("unionid") ? _tat_dic["unionid"].GetString() : null;

                    // _objectTokenUser is dynamic, so the member reads below are bound at run time
                    // on this anonymous object; Flag 4 travels with the published token data.
                    _objectTokenUser = new
                    {
                        Flag = 4,
                        AccessToken = _access_token,
                        ExpiresIn = _expires_in,
                        RefreshToken = _refresh_token,
                        OpenId = _openid,
                        Scope = _scope,
                        UnionId = _unionid
                    };

                    string _userInfoUrlOrigin = _configDev.GetValue<string>("dev:tencent:" + _fromSource + ":url:userInfo")
                            .Replace("{root}", _root);

                    // {root} was filled first; the token, openid and state follow here.
                    _userInfoUrl = _userInfoUrlOrigin
                        .Replace("{access_token}", _objectTokenUser.AccessToken)
                        .Replace("{openid}", _objectTokenUser.OpenId)
                        .Replace("{state}", state);

                    //请求绝对地址
                    var _httpClient1 = _httpClientFactory.CreateClient(HttpClientEnum.TencentWeChatUserInfo.ToString());
                    // Uses the separate TencentWeChatUserInfo named client, and it blocks like the
                    // other requests.
                    var _tat_result1 = _httpClient1.GetByteArrayAsync(_userInfoUrl).Result;
                    var _tat_content1 = Encoding.UTF8.GetString(_tat_result1);
                    var _hashtable = JsonUtilText.Deserialize<Dictionary<string, JsonElement>>(_tat_content1);

                    if (_hashtable.ContainsKey("errcode"))
                    {
                        if (_hashtable["errcode"].ToString() != "0")
                        {
                            result.Success = false;
                            result.Error.ErrorText = _hashtable["errmsg"].ToString();

                            //生成微信结果
                            _capBus.Publish("login.services.wechat.error", new
                            {
                                flag = 5,
                                ownerId,
                                sysId,
                                code,
                                state,
                                redirectUrl,
                                error = result.Error
                            });
                            return await Task.FromResult(result);
                        }
                    }

                    //生成微信结果
                    _capBus.Publish("login.services.wechat.success", new
                    {
                        flag = 1,
                        ownerId,
                        sysId,
                        code,
                        state,
                        redirectUrl,
                        wechat = _hashtable
                    });

                    string _wxAvatarUrl = null;
                    //兼容微信端头像
                    if (_hashtable.ContainsKey("headimgurl"))
                    {
                        if (!string.IsNullOrEmpty(_hashtable["headimgurl"].ToString()))
                        {
                            _wxAvatarUrl = _hashtable["headimgurl"].ToString();
                        }
                    }
                    //兼容小程序端头像
                    if (_hashtable.ContainsKey("avatarUrl"))
                    {
                        if (!string.IsNullOrEmpty(_hashtable["avatarUrl"].ToString()))
                        {
                            _wxAvatarUrl = _hashtable["avatarUrl"].ToString();
                        }
                    }

                    _tokenUser = new UserBo();
                    // nickname, sex, province, city and country are required, and a missing key or
                    // a non-integer sex throws into the catch. sex is stored as text, so 2 becomes
                    // "2" before it is normalized below.
                    _tokenUser.NikeName = _hashtable["nickname"].GetString();
                    _tokenUser.Gender = _hashtable["sex"].GetInt32().ToString();
                    _tokenUser.WxOpenId = _objectTokenUser.OpenId;
                    _tokenUser.WxUnionId = _objectTokenUser.UnionId;
                    _tokenUser.OpenId = _objectTokenUser.UnionId ?? _objectTokenUser.OpenId;
                    _tokenUser.HeadIcon = _wxAvatarUrl;
                    _tokenUser.Province = _hashtable["province"].GetString();
                    _tokenUser.City = _hashtable["city"].GetString();
                    _tokenUser.Country = _hashtable["country"].GetString();
                }

                // Published on both paths, with the token data of whichever path ran.
                _capBus.Publish("login.services.wechat.success", new
                {
                    flag = 2,
                    ownerId,
                    sysId,
                    code,
                    state,
                    redirectUrl,
                    token = _objectTokenUser
                });

                // Normalizes Gender to "1" or "0": "1" stays, and any other non-empty value such
                // as "2" becomes "0". The mini path leaves Gender unset, so it is skipped.
                if (!string.IsNullOrEmpty(_tokenUser.Gender))
                {
                    _tokenUser.Gender = _tokenUser.Gender == "1" ? "1" : "0";
                }

                // The profile is serialized and passed with the owner and system ids to
                // EncryptDefault; the string it returns becomes the result's Data.
                var _encrypt = _desRepository.EncryptDefault(ownerId, sysId, JsonUtilText.Serialize(_tokenUser, true, true, false));

                _capBus.Publish("login.services.wechat.success", new
                {
                    flag = 3,
                    ownerId,
                    sysId,
                    code,
                    state,
                    redirectUrl,
                    token = _objectTokenUser,
                    encrypt = _encrypt
                });

                result.Data = _encrypt;
                result.Success = true;
                // Error is cleared only here, after the last publish, so every earlier exit leaves
                // an error in place.
                result.Error = null;
            }
            catch (Exception ex)
            {
                result.Success = false;
                // ErrorText takes the exception's message; for a failed .Result call that is the
                // message of the AggregateException that wraps the HTTP error.
                result.Error.ErrorText = ex.Message;

                //生成微信结果
                _capBus.Publish("login.services.wechat.error", new
                {
                    flag = 6,
                    ownerId,
                    sysId,
                    code,
                    state,
                    redirectUrl,
                    // Only the address without its query: the query holds the app secret, the code and the token.
                    userInfoUrl = _userInfoUrl.Split('?')[0],
                    accessTokenUrl = _accessTokenUrl.Split('?')[0],
                    error = result.Error,
                    trace = ex
                });
            }

            // Reached after success or after the catch; the earlier failures return before this
            // point.
            return await Task.FromResult(result);
        }
    }
}
