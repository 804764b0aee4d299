/*
 * Runs text recognition on an image given as Base64 or, when the "remote" key is present, as a URL
 * to download, and returns the recognizer's JSON as a string. General resolves the OCR provider
 * from per-owner, per-system configuration, normalizes image orientation, and for provider "baidu"
 * hands off to BaiDuGeneralBasic. That method gets an access token, builds the endpoint and extra
 * form parameters (OcrParams), posts the image (BaiDuGeneralUtil) and rewrites the response's keys
 * to camelCase (OcrResult). If both "_nodemkey" and "_nodejs" are present, the JSON is then passed
 * through a per-owner Node.js script, whose output becomes the result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using CYTANIX.PF.Abstractions.Consts;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Abstractions.Enums;
using CYTANIX.PF.Abstractions.Exceptions;
using CYTANIX.PF.Abstractions.Interfaces;
using CYTANIX.PF.PinYinScriptEngineCliWrap.Interfaces;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Service;
using CYTANIX.PF.Utilities.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;

namespace CYTANIX.BS.Dev.Services
{
    public class OcrService : IService
    {
        private readonly ILogger<OcrService> _logger;
        /// <summary>
        /// Reassigned on every General call and then passed on to BaiDuGeneralBasic, so it holds
        /// the configuration of the most recent request.
        /// </summary>
        private IConfiguration _configDev;
        /// <summary>
        /// 用来获取请求属性
        /// </summary>    
        public readonly IHttpContextAccessor _accessor;
        private readonly ICache _cache;
        private readonly Base64Service _base64Service;
        private readonly TokenService _tokenService;
        public readonly IConfigurationBuilderProvider _configurationBuilderService;
        
        ///<summary>
        /// nodejs服务
        ///</summary>
        readonly INodeServices _nodeServices;
        private readonly IHttpClientFactory _httpClientFactory;

         #region 百度

       
        /// <summary>
        /// With base64 true, imgUrl is already Base64 and only has its spaces restored to '+'.
        /// Otherwise imgUrl is loaded as an image and converted. The returned string is the
        /// provider's JSON with a "success" flag added and keys renamed.
        /// </summary>
        private String BaiDuGeneralBasic(IConfiguration _config, string ownerId, string sysId,string configKey, String imgUrl, bool base64,Dictionary<string, string> dictionaryUrl)
        {
            TokenResponsePF _tokenResponse = _tokenService.BaiduToken(ownerId, sysId);
            // URL or form decoding turns '+' into a space, so every space is turned back into '+'
            // to restore valid Base64.
            String img64 = imgUrl.Replace(" ", "+");
            //获取图片并转换成Base64字符串
            if (!base64)
            {
                img64 = _base64Service.ConvertBase64FromImage(imgUrl);
                img64= _base64Service.ConvertBase64FromImageOrientation(img64);
            }
            var root = _config.GetValue<string>("dev:baidu:ai:root");
            // The configured template for configKey must contain {root} and {access_token}; for
            // example, configKey "idcard" reads "dev:baidu:ai:url:idcard".
            var url = _config.GetValue<string>("dev:baidu:ai:url:" + configKey).Replace("{root}", root).Replace("{access_token}", _tokenResponse.AccessToken);
            var ocrParams = OcrParams(configKey, dictionaryUrl);
            // The same parameter string is appended to the URL query and also sent in the form
            // body after the image field.
            StringBuilder result = new StringBuilder(BaiDuGeneralUtil(img64, url+ ocrParams, ocrParams));
            // This is a plain text search, so any occurrence of "words_result" anywhere in the
            // response counts as success.
            if (result.ToString().Contains("words_result"))
            {
                // Index 1 is just after the opening '{', so the response must start with an
                // object; for example, {"log_id":1} becomes {"success":true,"log_id":1}.
                result.Insert(1, "\"success\":true,");
            }
            else
            {
                result.Insert(1, "\"success\":false,");
            }
            
            // "words_result_num" must be renamed before "words_result"; otherwise it would become
            // "data_num" instead of "count".
            result.Replace("words_result_num", "count");
            result.Replace("words_result", "data");
            // OcrResult runs after the generic renames, and all renames act on the raw text, keys
            // and values alike.
            OcrResult(configKey, result);
            result.Replace("log_id", "logId");
            
            return result.ToString();
        }
        /// <summary>
        /// Posts the URL-encoded Base64 image as a form field named "image", followed by any extra
        /// "&amp;k=v" pairs in body. It returns the whole response body as text; a non-success HTTP
        /// status makes GetResponse throw a WebException.
        /// </summary>
        private  string BaiDuGeneralUtil(string strBase64,string generalUrl,string body="")
        {
            Encoding myEncoding = Encoding.Default;
            HttpWebRequest myHttpWebRequest = (HttpWebRequest)HttpWebRequest.Create(generalUrl);
            myHttpWebRequest.Method = "post";
            myHttpWebRequest.ContentType = "application/x-www-form-urlencoded";
            myHttpWebRequest.KeepAlive = true;
            // UrlEncode escapes '+', '/' and '=' in the Base64 so that the form decoder on the
            // server gets the exact image bytes back.
            string content = "image=" + HttpUtility.UrlEncode(strBase64)+body;
            byte[] bs = myEncoding.GetBytes(content);
            // HttpWebRequest needs ContentLength set before GetRequestStream is opened.
            myHttpWebRequest.ContentLength = bs.Length;
            using Stream requestStream = myHttpWebRequest.GetRequestStream();
            requestStream.Write(bs, 0, bs.Length);
            using HttpWebResponse httpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();
            using StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.Default);
            string result = streamReader.ReadToEnd();
            return result;
        }

        /// <summary>
        /// 识别参数
        /// </summary>
        /// <param name="configKey"></param>
        /// <param name="dictionaryUrl"></param>
        /// <returns></returns>
        /// <exception cref="BizException"></exception>
        private string OcrParams(string configKey, Dictionary<string, string> dictionaryUrl)
        {
            // Builds extra "&name=value" pairs in a fixed order: photo, side, business, location,
            // probability. For example, {side: "front", photo: "1"} gives
            // "&detect_photo=true&id_card_side=front".
            var result = new StringBuilder();
            if (configKey == "idcard")
            {
                // The "idcard" recognizer needs side to be exactly "front" or "back"; anything
                // else, or a missing side, throws BizException 405001 before any request is made.
                if (!dictionaryUrl.ContainsKey("side") || (dictionaryUrl["side"] != "front" && dictionaryUrl["side"] != "back"))
                {
                    throw new BizException(405001, "side必须填写，其中 front：身份证含照片的一面；back：身份证带国徽的一面");
                }

            }
            // Only the presence of "photo" matters; its value is ignored.
            if (dictionaryUrl.ContainsKey("photo"))
            {
                result.Append("&detect_photo=true");
            }

            if (dictionaryUrl.ContainsKey("side"))
            {
                result.Append($"&id_card_side={dictionaryUrl["side"]}");
            }

            if (dictionaryUrl.ContainsKey("business"))
            {
                result.Append($"&kv_business={dictionaryUrl["business"]}");
            }
            if (dictionaryUrl.ContainsKey("location"))
            {
                result.Append($"&location={dictionaryUrl["location"]}");
            }
            if (dictionaryUrl.ContainsKey("probability"))
            {
                result.Append($"&probability={dictionaryUrl["probability"]}");
            }
            return result.ToString();
        }

        /// <summary>
        /// 结果集
        /// </summary>
        /// <param name="configKey"></param>
        /// <param name="sb"></param>
        private void OcrResult(string configKey, StringBuilder sb)
        {
            // Maps recognizer-specific keys to camelCase. The order inside each branch matters
            // wherever one key contains another as a prefix.
            if (configKey == "idcard")
            {
                sb.Replace("photo_location", "photoLocation");
                sb.Replace("idcard_type", "idcardType");
                sb.Replace("image_status", "imageStatus");
            }
            else if (configKey == "insuranceDocuments")
            {
                sb.Replace("BenPerLst", "benPerLst");
                sb.Replace("BenCltNa", "benCltNa");
                sb.Replace("BenPerPro", "benPerPro");
                sb.Replace("BenPerOrd", "benPerOrd");
                sb.Replace("BenPerTyp", "benPerTyp");
                sb.Replace("InsBilCom", "insBilCom");
                sb.Replace("InsBilNo", "insBilNo");
                sb.Replace("InsTolAmt", "insTolAmt");
                sb.Replace("InsBilTim", "insBilTim");
                sb.Replace("InsCltGd1", "insCltGd1");
                sb.Replace("InsCltNa1", "insCltNa1");
                sb.Replace("InsBthDa1", "insBthDa1");
                sb.Replace("InsIdcNb1", "insIdcNb1");
                sb.Replace("InsIdcTy1", "insIdcTy1");
                sb.Replace("InsPerLst", "insPerLst");
                sb.Replace("InsCltGd2", "insCltGd2");
                sb.Replace("InsCltNa2", "insCltNa2");
                sb.Replace("InsBthDa2", "insBthDa2");
                sb.Replace("InsIdcNb2", "insIdcNb2");
                sb.Replace("InsIdcTy2", "insIdcTy2");
                sb.Replace("InsPrdList", "insPrdList");
                sb.Replace("InsCovDur", "insCovDur");
                sb.Replace("InsIcvAmt", "insIcvAmt");
                sb.Replace("InsPayDur", "insPayDur");
                sb.Replace("InsPayFeq", "insPayFeq");
                sb.Replace("InsPerAmt", "insPerAmt");
                sb.Replace("InsPrdNam", "insPrdNam");
            }
            else if (configKey == "medicalReportDetection")
            {
                sb.Replace("CommonData_result_num", "commonDataResultNum");
                sb.Replace("CommonData", "commonData");
            }
            // "Item_row_num" is replaced before "Item"; otherwise the generic rename would leave
            // "item_row_num" behind.
            sb.Replace("Item_row_num", "count");
            sb.Replace("word_name", "wordName");
            sb.Replace("Item", "item");
        }


      
        #endregion
        /// <summary>
        /// The config argument is not stored; configuration is loaded per request in General.
        /// </summary>
        public OcrService(INodeServices nodeServices, IHttpClientFactory httpClientFactory, IConfigurationBuilderProvider configurationBuilderService, ILogger<OcrService> logger, TokenService tokenService, Base64Service base64Service, IConfiguration config, IHttpContextAccessor accessor, ICache cache)
        {
            _logger = logger;
            _accessor = accessor;
            _cache = cache;
            _base64Service = base64Service;
            _configurationBuilderService = configurationBuilderService;
            _tokenService = tokenService;
            _httpClientFactory = httpClientFactory;
            _nodeServices = nodeServices;
        }
        /// <summary>
        /// 通用文字识别
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="sysId"></param>
        /// <param name="configKey"></param>
        /// <param name="strBase64"></param>
        /// <param name="dictionaryUrl"></param>
        /// <returns></returns>
        public string General(string ownerId, string sysId,string configKey, string strBase64,Dictionary<string,string> dictionaryUrl)
        {
            // Restores '+' characters that URL decoding turned into spaces; when "remote" is set,
            // this string is a URL rather than Base64.
            strBase64 = strBase64.Replace(" ", "+");
            string provider = null;
            // The first load, with a null provider, is only used to read "providers:ocr:provider".
            // Configuration is then loaded again for that provider, since provider is still null
            // at the check.
            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, provider);
            if (string.IsNullOrEmpty(provider))
            {
                provider = _configDev.GetValue<string>("providers:ocr:provider");
                _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, provider);
            }
            // With "remote", strBase64 is fetched as a URL through the named client, and anything
            // other than 200 throws BizException 40511102.
            if (dictionaryUrl.ContainsKey("remote"))
            {
                using (HttpClient client = _httpClientFactory.CreateClient(HttpClientEnum.AliBaBaApi.ToString()))
                {

                    using var response = client.GetAsync(strBase64).Result;
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new BizException(40511102, $"图片获取失败，请确认网络和路径是否正确");
                    }
                    else
                    {
                        using Stream stream = response.Content.ReadAsStreamAsync().Result;

                        // The response stream is copied in 4096-byte chunks into memory so that
                        // the Base64 converter receives the complete image.
                        byte[] buffer = new byte[4096];
                        int bytesRead;
                        using (MemoryStream bufferedStream = new MemoryStream())
                        {
                            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                bufferedStream.Write(buffer, 0, bytesRead);
                            }

                            strBase64 = _base64Service.ConvertBase64FromImage(bufferedStream);
                        }
                    }
                }
            }
            // Applied to every input, whether remote or inline, before recognition.
            strBase64 = _base64Service.ConvertBase64FromImageOrientation(strBase64);
            // Stays "{}" when the provider is not "baidu", and that is what gets returned unless
            // the Node.js step runs.
            var json = "{}";
            if(provider == "baidu")
            {
                json = BaiDuGeneralBasic(_configDev, ownerId, sysId,configKey, strBase64, true, dictionaryUrl);
            }
            // Both keys are required. "_nodemkey" picks the script file
            // ~/AppNodeJs/{ownerId}/devs/fn-devs-{_nodemkey}.js.
            if (dictionaryUrl.ContainsKey("_nodemkey") && dictionaryUrl.ContainsKey("_nodejs"))
            {
                var config = _configurationBuilderService.GetConfigurationAppAuthSecurity(ownerId,sysId, "~/Config", null);
                // 安全验证
                var transmissionSecurityConfigKVI = config.GetValue<string>("transmission:securityVI");
                var transmissionSecurityConfigKKey = config.GetValue<string>("transmission:securityKey");
                var transmissionSecurityMethod = config.GetValue<string>("transmission:securityMethod");

                // These writes change the caller's dictionary, adding transmission security
                // settings and the provider before it is serialized as the script parameters.
                dictionaryUrl["transmissionSecurityVI"] = transmissionSecurityConfigKVI;
                dictionaryUrl["transmissionSecurityMethod"] = transmissionSecurityMethod;
                dictionaryUrl["transmissionSecurityKey"] = transmissionSecurityConfigKKey;
                dictionaryUrl["_provider"] = provider;
                var _params = JsonUtil.Serialize(dictionaryUrl);
                // Blocks on the script result, which receives the current recognition JSON, the
                // serialized parameters and the module type "devs"; its serialized output replaces
                // json.
                json = JsonUtil.Serialize(_nodeServices.InvokeAsync<dynamic>(PhyPathUtil.ConvertVirToPhyPath($"~/AppNodeJs/{ownerId}/devs/fn-devs-{dictionaryUrl["_nodemkey"]}.js"), json, _params, RequestModuleType.devs.ToString().ToLower()).Result, false, false, false);
            }
            return json;
        }
       
    }
}
