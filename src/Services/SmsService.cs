/*
 * Sends a four-digit SMS verification code through one of three providers chosen by configuration:
 * Aliyun, Tencent, or an XML-over-HTTP gateway keyed "vcomcn". SendVerifySms loads per-owner and
 * per-system settings and validates them and the phone numbers. It can check whether the number is
 * already registered, then generates the code and passes a shared SmsResult to the matching
 * private sender. On success the sender stores the code in the cache under verifyGuid.
 * SendVerifySms then caches the whole result under a key built from owner, system, module, numbers
 * and client IP, so a repeat request inside the window returns the earlier result;
 * GetSendVerifySms reads that same key without sending.
 */
using Aliyun.Acs.Core;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json.Converters;

using qcloudsms_csharp;

using CYTANIX.Abstractions.Utilities;
using CYTANIX.DO.Abstractions.Interfaces;
using CYTANIX.PF.Abstractions.Consts;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Abstractions.Exceptions;
using CYTANIX.PF.Abstractions.Extentions;
using CYTANIX.PF.Abstractions.Interfaces;
using CYTANIX.PF.Abstractions.Securitys;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Services;

using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CYTANIX.BS.Dev.Services
{
    /// <summary>
    /// 短信服务
    /// </summary>
    public class SmsService : IService
    {
        private readonly ILogger<SmsService> _logger;
        /// <summary>
        /// Reassigned at the start of every SendVerifySms call, and read only after that
        /// assignment.
        /// </summary>
        IConfiguration _configDev;
        public readonly IHttpContextAccessor _accessor;
        private readonly ICache _cache;
        private readonly IDbContext _db;
        private readonly IMapperProvider _imp;
        public readonly IConfigurationBuilderProvider _configurationBuilderService;
        private readonly LogConsoleAbstract _logConsoleAbstract;
        /// <summary>
        /// Sends through Aliyun's generic CommonRequest API with region, key and secret taken from
        /// the SmsInfo. It fills sr and caches the code under verifyGuid only when the response's
        /// Message is "OK". Provider and SDK failures become error 22200 on sr rather than
        /// exceptions.
        /// </summary>
        private void SendVerifySmsAliyun(string verifyGuid, List<string> phoneNumbers, SmsResult sr, SmsInfo sms, string smsMinute, int? secondHt = 10 * 60)
        {
            #region 阿里云  
            // 创建DefaultAcsClient实例并初始化 
            IClientProfile profile = DefaultProfile
            .GetProfile(
                sms.NationCode,//中国专属环境id：cn-hangzhou
                sms.AppKey, //AppKey
                sms.AppSecret//AppSecret
            );
            var client = new DefaultAcsClient(profile);
            var request = new CommonRequest
            {
                Method = MethodType.POST,
                Domain = sms.Url,//中国专属环境域名
                Version = sms.Version,
                Action = sms.Action,
            };

            // Only the first number is sent; SendVerifySms has already rejected an empty list.
            request.AddQueryParameters("PhoneNumbers", phoneNumbers[0]);
            request.AddQueryParameters("SignName", sms.SmsSign);//后台设置的签名名称
            request.AddQueryParameters("TemplateCode", sms.TemplateId);
            // TemplateParam is the configured content with the literal {code} placeholder
            // replaced, e.g. {"code":"{code}"} with code 4821 becomes {"code":"4821"}.
            request.AddQueryParameters("TemplateParam", sms.Content.Replace("{code}", sms.SmsCode));
            try
            {
                CommonResponse response = client.GetCommonResponse(request);
                // The raw response body is decoded and parsed as a JSON object; its "Message"
                // field decides success.
                var data = JsonUtil.Deserialize<Dictionary<string, object>>(Encoding.Default.GetString(response.HttpResponse.Content));
                if (data["Message"].ToString() == "OK")
                {
                    // The code's lifetime is secondHt converted to whole minutes by integer
                    // division, e.g. 300 becomes 5 minutes and 90 becomes 1 minute.
                    _cache.Set(verifyGuid, sms.SmsCode, DateTimePFUtil.Now().AddMinutes(Convert.ToInt32(secondHt / 60)));
                    sr.Success = true;
                    // sr.Data is replaced, keeping only Second; the start time set next is what
                    // SendVerifySms later compares against SecondHt to decide whether a cached
                    // send is still current.
                    sr.Data = new SmsInfo { Second = sms.Second };
                    sr.Data.CacheStartDateHt = DateTimePFUtil.Now();
                    sr.Message = "短信验证发送成功，请查收。";
                }
                else
                {
                    sr.Success = false;
                    // The provider's own message becomes the error text, and the full response is
                    // logged for diagnosis.
                    sr.Error = new Error { ErrorCode = 22200, ErrorText = data["Message"].ToString() };
                    _logger.LogError(JsonUtil.Serialize(data));
                }
            }
            catch (ServerException e)
            {
                // Server-side SDK errors map to the same generic error as client-side ones; only
                // the exception message is logged.
                sr.Success = false;
                sr.Error = new Error { ErrorCode = 22200, ErrorText = "短信获取失败" };
                _logger.LogError(JsonUtil.Serialize(e.Message));
            }
            catch (ClientException e)
            {
                // Client-side SDK errors, such as bad credentials or network failures, get the
                // same generic error.
                sr.Success = false;
                sr.Error = new Error { ErrorCode = 22200, ErrorText = "短信获取失败" };
                _logger.LogError(JsonUtil.Serialize(e.Message));
            }
            #endregion

        }

        /// <summary>
        /// 腾讯短信
        /// </summary>
        /// <param name="phoneNumbers"></param>
        /// <param name="sr"></param>
        /// <param name="sms"></param>
        private void SendVerifySmsTencent(string verifyGuid, List<string> phoneNumbers, SmsResult sr, SmsInfo sms, string smsMinute, int? secondHt = 10 * 60)
        {
            #region 腾讯云
            // AppId must be numeric; a non-numeric value makes Convert.ToInt32 throw before
            // anything is sent.
            SmsSingleSender ssender = new SmsSingleSender(Convert.ToInt32(sms.AppId), sms.AppKey);
            //签名参数未提供或者为空时，会使用默认签名发送短信
            SmsSingleSenderResult result = ssender.sendWithParam(sms.NationCode, phoneNumbers[0], Convert.ToInt32(sms.TemplateId), new string[] { sms.SmsCode, smsMinute }, sms.SmsSign, "", ""); // 签名参数未提供或者为空时，会使用默认签名发送短信
            // A result of 0 means accepted; any other value is passed through unchanged as the
            // error code, together with the provider's errMsg.
            if (result.result != 0)
            {
                sr.Success = false;
                sr.Error = new Error { ErrorCode = result.result, ErrorText = result.errMsg };
                return;
            }
            // Stores the code under verifyGuid for secondHt/60 whole minutes, the same rule the
            // other senders use.
            _cache.Set(verifyGuid, sms.SmsCode, DateTimePFUtil.Now().AddMinutes(Convert.ToInt32(secondHt / 60)));
            // Rewrites the local content with {0} as the sign, {1} as the code and {2} as minutes,
            // e.g. sign "A", content "code {1}, {2} min", code 4821 and minutes "1" give "【A】code
            // 4821, 1 min".
            sms.Content = string.Format("【{0}】" + sms.Content, sms.SmsSign, sms.SmsCode, smsMinute);
            sr.Success = true;
            sr.Data = new SmsInfo { Second = sms.Second };
            sr.Data.CacheStartDateHt = DateTimePFUtil.Now();
            sr.Message = "短信验证发送成功，请查收。";
            #endregion
        }
        /// <summary>
        /// 卫**网发送
        /// </summary>
        /// <param name="phoneNumbers"></param>
        /// <param name="sr"></param>
        /// <param name="sms"></param>
        private void SendVerifySmsVcomcn(string verifyGuid, List<string> phoneNumbers, SmsResult sr, SmsInfo sms, string smsMinute, int? secondHt = 10 * 60)
        {
            #region 卫**网短信接口
            // The content template is filled here because this gateway receives the full text. The
            // bracketed sign prefix is dropped when no sign is configured, e.g. "code {1}" with
            // code 4821 becomes "code 4821".
            sms.Content = string.Format((string.IsNullOrEmpty(sms.SmsSign) ? string.Empty : "【{0}】") + sms.Content, sms.SmsSign, sms.SmsCode, smsMinute);
            StringBuilder str = new StringBuilder();  //定义变量
            // Logs in with AppId as the login name and the uppercase hex MD5 of AppKey as the
            // password.
            str.AppendFormat("<Group Login_Name=\"{0}\" Login_Pwd=\"{1}\" OpKind=\"0\" InterFaceID=\"2\">", sms.AppId, EncryptTomd5(sms.AppKey));

            str.AppendFormat("<E_Time>{0}</E_Time>", "");
            str.AppendFormat("<Item>");

            str.AppendFormat("<Task><Recive_Phone_Number>{0}</Recive_Phone_Number>", phoneNumbers[0]);
            // CDATA lets the message contain characters such as < or & without XML escaping.
            str.AppendFormat("<Content><![CDATA[{0}]]></Content>", sms.Content);
            // The configured TemplateId is sent as the task's Search_ID.
            str.AppendFormat("<Search_ID>{0}</Search_ID>", sms.TemplateId);

            str.Append("</Task>");
            str.Append("</Item></Group>");
            // The gateway answers "00" on success; any other reply is used verbatim as the error
            // text.
            string sendresult = PostHttp(str.ToString(), sms.Url);
            if (sendresult != "00")
            {
                sr.Success = false;
                sr.Error = new Error { ErrorCode = ErrorCodeConst.SMS_56000.ErrorCode, ErrorText = sendresult };
                return;
            }
            _cache.Set(verifyGuid, sms.SmsCode, DateTimePFUtil.Now().AddMinutes(Convert.ToInt32(secondHt / 60)));

            sr.Success = true;
            sr.Data = new SmsInfo { Second = sms.Second };
            sr.Data.CacheStartDateHt = DateTimePFUtil.Now();
            sr.Message = "短信验证发送成功，请查收。";
            #endregion
        }
        /// <summary>
        /// Post方式请求
        /// </summary>
        /// <param name="postContent"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        private static string PostHttp(string postContent, string url)
        {
            // On .NET Core, GetEncoding("gb2312") throws unless the code-pages provider is
            // registered first.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string temp = string.Empty;
            Encoding code = Encoding.GetEncoding("gb2312");
            System.Net.WebRequest objRequest = System.Net.HttpWebRequest.Create(url);
            objRequest.Method = "POST";
            objRequest.ContentType = "text/xml";
            // Timeout is in milliseconds, so 1,000,000 is about 16.7 minutes.
            objRequest.Timeout = 1000000;//设置响应时间
            // The request body is encoded as GB2312, while the response below is decoded as UTF-8.
            byte[] bytes = code.GetBytes(postContent);
            // ContentLength must be the encoded byte count, not the string length, because GB2312
            // uses two bytes per Chinese character.
            objRequest.ContentLength = bytes.Length;
            using Stream requestStream = objRequest.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length);
            requestStream.Close();
            using System.Net.WebResponse objResponse = objRequest.GetResponse();
            using Stream responseStream = objResponse.GetResponseStream();
            using (StreamReader objStreamReader = new StreamReader(responseStream, Encoding.UTF8))
            {
                temp = objStreamReader.ReadToEnd();
                objStreamReader.Close();
            }
            responseStream.Close();
            objResponse.Close();
            return temp;
        }

        /// <summary>
        /// 对指定的字符串进行MD5加密 
        /// </summary>
        /// <param name="strPassword">密</param>
        /// <returns></returns>
        private string EncryptTomd5(string strPassword)
        {
            // ASCIIEncoding replaces any non-ASCII character with '?' before hashing, so such
            // characters in the key all hash alike.
            ASCIIEncoding ce = new ASCIIEncoding();
            byte[] cebytes = ce.GetBytes(strPassword);
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] result = md5.ComputeHash(cebytes);
            string secpassword = "";
            for (int i = 0; i < result.Length; i++)
            {
                // Bytes below 16 get a leading zero so each byte yields exactly two uppercase hex
                // digits, e.g. 0x0A gives "0A" and 0xAB gives "AB", for a fixed 32-character
                // result.
                if (result[i] < 16)
                {
                    secpassword += "0" + result[i].ToString("X");
                }
                else
                {
                    secpassword += result[i].ToString("X");
                }
            }

            return secpassword;
        }

        /// <summary>
        /// Stores injected services; the provider configuration is not loaded here but at each
        /// SendVerifySms call.
        /// </summary>
        public SmsService(LogConsoleAbstract logConsoleAbstract, IConfigurationBuilderProvider configurationBuilderService, ILogger<SmsService> logger, IConfiguration config, IHttpContextAccessor accessor, ICache cache, IDbContext db, IMapperProvider imp)
        {
            _logger = logger;
            _accessor = accessor;
            _cache = cache;
            _db = db;
            _imp = imp;
            _configurationBuilderService = configurationBuilderService;
            _logConsoleAbstract = logConsoleAbstract;
        }

        /// <summary>
        /// Returns the cached result of an earlier send for the same owner, system, module, numbers
        /// and IP. It returns null when nothing is cached or clientIp is empty, and it does not
        /// check the reuse window itself.
        /// </summary>
        public SmsResult GetSendVerifySms(string ownerId, string sysId, string moduleKey, string verifyGuid, List<string> phoneNumbers, string clientIp)
        {
            string clientIpHt = clientIp;
            if (!string.IsNullOrEmpty(clientIp))
            {
                // Same key layout as SendVerifySms writes, so a recent send is found here.
                clientIpHt = $"{ownerId}JJ{sysId}JJ{moduleKey}JJ{JsonUtil.Serialize(phoneNumbers)}".MD5Encrypt() + "JJ" + clientIp;
            }
            if (!string.IsNullOrEmpty(clientIpHt) && _cache.Get<SmsResult>(clientIpHt) != null)
            {
                var smsrs = _cache.Get<SmsResult>(clientIpHt);
                // The message reports Data.Second in whole minutes, e.g. 60 gives 1.
                smsrs.Message = $"短信在{smsrs.Data.Second / 60}分钟内已经发送,请查收后填写。";
                return smsrs;
            }
            return null;
        }
        /// <summary>
        /// Validates input and configuration, returns an earlier result while its window is still
        /// open, optionally checks registration status, and generates and sends a code. It returns
        /// a trimmed result on success and throws BizException on any failure.
        /// </summary>
        public SmsResult SendVerifySms(string ownerId, string sysId, string moduleKey, string verifyGuid, List<string> phoneNumbers, string clientIp)
        {
            if (phoneNumbers == null || phoneNumbers.Count == 0)
            {
                throw new BizException(ErrorCodeConst.SMS_56000.ErrorCode, "【手机号不存在】");
            }
            // This parameter object scopes the mapper lookup and the existence query below.
            var pgp = new PFGlobalParameter { OwnerId = ownerId, SysId = sysId, ModuleKey = moduleKey, ClientUserIp = clientIp };

            if (string.IsNullOrEmpty(moduleKey))
            {
                throw new BizException(ErrorCodeConst.SMS_56000.ErrorCode, "未找到短信发送模块【" + moduleKey + "】");
            }
            // providerKey is still null when checked next, so the branch always runs. It loads the
            // base configuration, reads providers:sms:provider, and reloads so the
            // provider-specific keys are available.
            string providerKey = null;
            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, providerKey);
            if (string.IsNullOrEmpty(providerKey))
            {
                providerKey = _configDev.GetValue<string>("providers:sms:provider");
                _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, providerKey);
            }
            if (string.IsNullOrEmpty(providerKey))
            {
                throw new BizException(ErrorCodeConst.SMS_56000.ErrorCode, "【dev:sms:provider】未配置");
            }
            // Without a client IP the key stays empty, and both the reuse check and result caching
            // are skipped.
            string clientIpHt = clientIp;
            if (!string.IsNullOrEmpty(clientIp))
            {
                // For example, owner "o1", system "s1", module "reg" and numbers ["13800000000"]
                // hash "o1JJs1JJregJJ[\"13800000000\"]" and append "JJ" plus the IP. The order of
                // the numbers therefore changes the key.
                clientIpHt = $"{ownerId}JJ{sysId}JJ{moduleKey}JJ{JsonUtil.Serialize(phoneNumbers)}".MD5Encrypt() + "JJ" + clientIp;
            }
            if (!string.IsNullOrEmpty(clientIpHt) && _cache.Get<SmsResult>(clientIpHt) != null)
            {
                var smsrs = _cache.Get<SmsResult>(clientIpHt);
                var cacheStartDateHt = smsrs.Data.CacheStartDateHt;
                // A result started at 10:00:00 with SecondHt 300 is reused until 10:05:00; at or
                // after that time it is removed and a new code is sent.
                if (cacheStartDateHt.AddSeconds(Convert.ToInt32(smsrs.Data.SecondHt)) <= DateTimePFUtil.Now())
                {
                    _cache.Remove(clientIpHt);
                }
                else
                {
                    // The reused result carries the earlier VerifyGuid, so the caller verifies
                    // against the code already sent, not a new one.
                    var cachedSr = new SmsResult
                    {
                        Success = true,
                        Data = new SmsInfo { Second = smsrs.Data.Second, CacheKeyHt = smsrs.Data.CacheKeyHt, VerifyGuid = smsrs.Data.VerifyGuid }
                    };
                    cachedSr.Message = $"短信在{smsrs.Data.SecondHt / 60}分钟内已经发送，可以直接使用";
                    return cachedSr;
                }
            }
            #region 验证参数
            // Aliyun authenticates with a key and secret; the other providers need at least an
            // AppId.
            if (providerKey == "aliyun")
            {
                if (string.IsNullOrEmpty(_configDev.GetValue<string>("dev:" + providerKey + ":sms:appKey")))
                {
                    throw new BizException(ErrorCodeConst.SMS_56000.ErrorCode, "【dev:" + providerKey + ":sms:appKey】未配置");
                }
                if (string.IsNullOrEmpty(_configDev.GetValue<string>("dev:" + providerKey + ":sms:appSecret")))
                {
                    throw new BizException(ErrorCodeConst.SMS_56000.ErrorCode, "【dev:" + providerKey + ":sms:appSecret】未配置");
                }
            }
            else
            {
                if (string.IsNullOrEmpty(_configDev.GetValue<string>("dev:" + providerKey + ":sms:appId")))
                {
                    throw new BizException(ErrorCodeConst.SMS_56000.ErrorCode, "【dev:" + providerKey + ":sms:appId】未配置");
                }
            }
            foreach (var phoneNumber in phoneNumbers)
            {
                // Accepts 11 digits starting with 1 and a second digit from 3 to 9, e.g.
                // 13812345678 passes and 12812345678 fails. Every number is checked even though
                // only the first is sent.
                if (!Regex.IsMatch(phoneNumber, @"^1(3|4|5|6|7|8|9)\d{9}$"))
                {
                    throw new BizException(ErrorCodeConst.SMS_56000.ErrorCode, "手机号【" + phoneNumber + "】非法");
                }
            }
            #endregion
            // Starts with Success false, so an unrecognised provider key leaves it failed and ends
            // in the exception at the end.
            var sr = new SmsResult { Data = new SmsInfo() };
            // Module-specific keys come first where applicable; the sign falls back to the
            // provider-level value. Missing int keys read as 0 and missing bool keys as false.
            var sms = new SmsInfo
            {
                Url = _configDev.GetValue<string>("dev:" + providerKey + ":sms:url"),
                AppId = _configDev.GetValue<string>("dev:" + providerKey + ":sms:appId"),
                AppKey = _configDev.GetValue<string>("dev:" + providerKey + ":sms:appKey"),
                AppSecret = _configDev.GetValue<string>("dev:" + providerKey + ":sms:appSecret"),
                SignId = _configDev.GetValue<string>("dev:" + providerKey + ":sms:signId"),
                SmsSign = _configDev.GetValue<string>($"dev:{providerKey}:sms:{moduleKey}:smsSign") ?? _configDev.GetValue<string>("dev:" + providerKey + ":sms:smsSign"),
                Second = _configDev.GetValue<int>($"dev:{providerKey}:sms:{moduleKey}:second"),
                SecondHt = _configDev.GetValue<int>($"dev:{providerKey}:sms:{moduleKey}:secondHt"),
                TemplateId = _configDev.GetValue<string>($"dev:{providerKey}:sms:{moduleKey}:templateId"),
                Multi = _configDev.GetValue<bool>($"dev:{providerKey}:sms:{moduleKey}:multi"),
                NationCode = _configDev.GetValue<string>($"dev:{providerKey}:sms:nationCode"),
                Content = _configDev.GetValue<string>($"dev:{providerKey}:sms:{moduleKey}:content"),
                Version = _configDev.GetValue<string>("dev:" + providerKey + ":sms:version"),
                Action = _configDev.GetValue<string>($"dev:{providerKey}:sms:{moduleKey}:action")
            };
            // Zero means unset, so the defaults are a 300-second reuse window and a 60-second
            // resend interval.
            if (sms.SecondHt == 0) { sms.SecondHt = 300; }
            if (sms.Second == 0) { sms.Second = 60; }
            // Logs the effective settings, leaving out AppKey and AppSecret.
            this._logConsoleAbstract.Write(new PFGlobalParameter { FromOpRmt = CYTANIX.PF.Abstractions.Enums.RequestModuleType.RunLogic, OwnerId = ownerId, SysId = sysId, ModuleKey = moduleKey }, JsonUtil.Serialize(new { sms.Url, sms.AppId, sms.SignId, sms.SmsSign, sms.Second, sms.SecondHt, sms.TemplateId, sms.Multi, sms.NationCode, sms.Content, sms.Version, sms.Action }));
            var mapperKey = "bo_operation_common.s_sms_phone_";
            var mapper = string.Empty;
            try
            {
                mapper = mapperKey + $"{ownerId}_{moduleKey}";
                // GetMapper throwing is taken as "no such query". The owner-specific name is tried
                // first, then the module-only name, and null means the existence check is skipped.
                _imp.GetMapper(pgp, mapper, false);
            }
            catch (Exception)
            {
                mapper = null;
            }
            if (mapper == null)
            {
                try
                {
                    mapper = mapperKey + moduleKey;
                    _imp.GetMapper(pgp, mapper, false);
                }
                catch (Exception)
                {
                    mapper = null;
                }
            }

            #region 前置验证
            if (mapper != null)
            {
                // The mapped query receives the whole number list; any count above zero counts as
                // existing.
                var exists = _db.ExecuteScalar<int>(pgp, mapper, new { phoneNumbers }) > 0;
                // "forget" modules require a registered number and take precedence if the key also
                // contains "login". Other non-login modules, such as registration, require an
                // unregistered one, and login modules skip both checks.
                if (moduleKey.Contains("forget"))
                {
                    if (!exists)
                    {
                        throw new BizException(ErrorCodeConst.SMS_56000.ErrorCode, "【手机号不存在】,请先注册或填写");
                    }
                }
                else
                {
                    if (!moduleKey.Contains("login"))
                    {
                        if (exists)
                        {
                            throw new BizException(ErrorCodeConst.SMS_56000.ErrorCode, "【手机号已存在】，可以直接使用或找回密码。");
                        }
                    }
                }
            }

            #endregion

            // The upper bound is exclusive, so the code is always a four-digit number from 1000 to
            // 9999.
            sms.SmsCode = RandomNumberGenerator.GetInt32(1000, 10000).ToString();
            // Whole minutes by integer division: 60 gives "1", 90 gives "1" and 30 gives "0".
            var smsMinute = (sms.Second / 60).ToString();

            // Provider keys are compared case-sensitively; any other value sends nothing.
            if (providerKey == "tencent")
            {
                SendVerifySmsTencent(verifyGuid, phoneNumbers, sr, sms, smsMinute, sms.SecondHt);
            }
            else if (providerKey == "vcomcn")
            {
                SendVerifySmsVcomcn(verifyGuid, phoneNumbers, sr, sms, smsMinute, sms.SecondHt);
            }
            else if (providerKey == "aliyun")
            {
                SendVerifySmsAliyun(verifyGuid, phoneNumbers, sr, sms, smsMinute, sms.SecondHt);
            }
            #region 缓存
            if (sr.Success && !string.IsNullOrEmpty(clientIpHt))
            {
                sr.Data.CacheKeyHt = clientIpHt;
                sr.Data.SecondHt = sms.SecondHt;
                // Reads back the code the sender stored under verifyGuid, so the cached result can
                // be matched to it later.
                sr.Data.SmsCode = _cache.Get<string>(verifyGuid);
                sr.Data.VerifyGuid = verifyGuid;
                // Expires after SecondHt/60 whole minutes, e.g. 300 gives 5 minutes, while the
                // window check above uses the exact seconds.
                _cache.Set(clientIpHt, sr, DateTimePFUtil.Now().AddMinutes(Convert.ToInt32(sms.SecondHt / 60)));
            }
            #endregion
            if (sr.Success)
            {
                // The caller gets only Second and the cache key; the code and VerifyGuid stay in
                // the cache.
                return new SmsResult { Success = true, Data = new SmsInfo { Second = sr.Data.Second, CacheKeyHt = sr.Data.CacheKeyHt } };
            }
            else
            {
                // The sender's error text is surfaced when present, otherwise a generic failure
                // message.
                throw new BizException(ErrorCodeConst.SMS_56000.ErrorCode, sr.Error?.ErrorText ?? "短信发送失败");
            }
        }
    }
}
