/*
 * Reverse-geocodes a longitude/latitude pair into an administrative area and address for a given
 * owner and system. GetPosition asks MapService.SetAk for the configured provider name and ak,
 * loads that provider's dev configuration, fills a URL template and calls the provider through a
 * named HttpClient. The JSON reply is checked for a non-zero status. Its area code then decides
 * the path: a blank code yields the configured default location with Success false. Otherwise
 * SetPositionBaidu or SetPositionTencent copy the provider-specific fields into the PositionInfo
 * returned in PositionResult.Data.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using CYTANIX.PF.Abstractions.Consts;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Abstractions.Enums;
using CYTANIX.PF.Abstractions.Exceptions;
using CYTANIX.PF.Abstractions.Interfaces;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Services;
using System.Globalization;
using System.Text;

namespace CYTANIX.BS.Dev.Services
{
    /// <summary>
    /// 地图定位服务
    /// </summary>
    public class MapPositionService(IConfigurationBuilderProvider configurationBuilderService, MapService mapService,
        ILogger<MapPositionService> logger, IConfiguration config
        , IHttpContextAccessor accessor, ICache cache, IHttpClientFactory httpClientFactory) : IService
    {
        /*
         * 错误码
    0	请求处理成功
    310	请求参数信息有误
    311	Key格式错误
    306	请求有护持信息请检查字符串
    110	请求来源未被授权
         */
        private readonly ILogger<MapPositionService> _logger = logger;
        /// <summary>
        /// Replaced on every GetPosition call with the configuration for the resolved provider, so
        /// it holds whichever owner and system called last on this instance.
        /// </summary>
        private IConfiguration _configDev;
        public readonly IHttpContextAccessor _accessor = accessor;
        private readonly ICache _cache = cache;
        private readonly MapService _mapService = mapService;
        private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
        public readonly IConfigurationBuilderProvider _configurationBuilderService = configurationBuilderService;

        /// <summary>
        /// 获取坐标
        /// </summary>
        /// <param name="lng">经度</param>
        /// <param name="lat">纬度</param>
        /// <param name="coord">坐标类型BAIDU、GCJ02、GPS（这个目前不支持获取地址）由服务商提供</param>
        public PositionResult GetPosition(double lng, double lat, string coord, string ownerId, string sysId)
        {
            PositionResult p = new();
            string ak, provider = null;
            // provider starts as null so SetAk reads it from providers:map:provider; ak comes back
            // as the system-specific key or the provider-wide one, and SetAk throws if either
            // cannot be found.
            _mapService.SetAk(ref provider, out ak, ownerId, sysId);
            // Reloaded with the resolved provider so the dev:{provider}:map:* keys below are read
            // from that provider's configuration.
            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, provider);
            var rootDev = _configDev.GetValue<string>($"dev:{provider}:map:root");
            var urlDev = _configDev.GetValue<string>($"dev:{provider}:map:position:url");
            // Without a URL template there is nothing to call, so the request fails before any
            // HTTP traffic.
            if (string.IsNullOrEmpty(urlDev))
            {
                throw new BizException(ErrorCodeConst.DEV_BAI_DU_55007.ErrorCode, $"【{string.Format("dev:{0}:map:position:url", provider)}】未配置");
            }
            // The template may embed {root}, {lng}, {lat} and {ak}, and each placeholder is
            // replaced in turn; for example lng 116.4 and lat 39.9 turn {lng} and {lat} into 116.4
            // and 39.9.
            urlDev = urlDev.Replace("{root}", rootDev);
            var urlParm = new StringBuilder();
            urlParm.Append(urlDev);
            // Written with the invariant culture, so the decimal separator is always a point.
            urlParm.Replace("{lng}", lng.ToString(CultureInfo.InvariantCulture));
            urlParm.Replace("{lat}", lat.ToString(CultureInfo.InvariantCulture));
            urlParm.Replace("{ak}", ak);
            urlDev = urlParm.ToString();
            HttpClient http = null;
            // Each provider string maps to its own named client from the factory.
            if (provider == "baidu")
            {
                http = _httpClientFactory.CreateClient(HttpClientEnum.MapBaiDu.ToString());
            }
            else if (provider == "tencent")
            {
                http = _httpClientFactory.CreateClient(HttpClientEnum.MapTencent.ToString());
            }
            // Waits synchronously for the response body, then decodes it as UTF-8 JSON.
            var result = http.GetByteArrayAsync(urlDev).Result;
            var jo = JsonUtil.Deserialize<JObject>(Encoding.UTF8.GetString(result));
            PositionInfo areaResult = new PositionInfo();
            // A reply without a status converts from null to 0 and is treated as success; any
            // other non-zero status is raised as a BizException carrying the provider's code and
            // message.
            int status = Convert.ToInt32(jo.GetValue("status")?.ToString());
            if (status != 0)
            {
                throw new BizException(status, jo["message"].ToString());
            }
            // The two providers put adcode under different objects, result.addressComponent and
            // result.ad_info; an empty code or "0" means the point could not be placed in an area.
            bool isBlank = false;
            if (provider == "baidu")
            {
                areaResult.AreaCode = jo["result"]["addressComponent"]["adcode"]?.ToString();
                isBlank = (string.IsNullOrEmpty(areaResult.AreaCode) || areaResult.AreaCode == "0");
            }
            else if(provider == "tencent")
            {
                areaResult.AreaCode = jo["result"]["ad_info"]["adcode"]?.ToString();
                isBlank = (string.IsNullOrEmpty(areaResult.AreaCode) || areaResult.AreaCode == "0");
            }
            // A blank area code does not throw: every field is taken from the providers:map:*
            // defaults, Success is false and Error says the default location is used, but Data is
            // still filled and returned.
            if (isBlank)
            {
                areaResult.AreaCode = _configDev.GetValue<string>("providers:map:areaCode");
                areaResult.Province =_configDev.GetValue<string>("providers:map:province");
                areaResult.City =_configDev.GetValue<string>("providers:map:city");
                areaResult.District =_configDev.GetValue<string>("providers:map:district");
                areaResult.Town =_configDev.GetValue<string>("providers:map:town");
                areaResult.Village =_configDev.GetValue<string>("providers:map:village");
                areaResult.Address =_configDev.GetValue<string>("providers:map:address");
                areaResult.Description = _configDev.GetValue<string>("providers:map:description");
                p.Success = false;
                p.Error = new Error() { ErrorCode = ErrorCodeConst.DEV_BAI_DU_55007.ErrorCode, ErrorText = $"【无法获取当前位置】，将使用默认位置" };
            }
            else if (provider == "baidu")
            {
                SetPositionBaidu(p, jo, areaResult);
            }
            else if (provider == "tencent")
            {
                SetPositionTencent(p, jo, areaResult);
            }
            p.Data = areaResult;
            return p;
        }

        /// <summary>
        /// Copies the address parts from result.addressComponent, which GetPosition has already
        /// read adcode from; the street value is stored as Village and formatted_address as
        /// Address.
        /// </summary>
        private void SetPositionBaidu(PositionResult pr, JObject jobject, PositionInfo pi)
        {
            pr.Success = true;
            pi.Province = jobject["result"]["addressComponent"]["province"]?.ToString();
            pi.City = jobject["result"]["addressComponent"]["city"]?.ToString();
            pi.District = jobject["result"]["addressComponent"]["district"]?.ToString();
            pi.Town = jobject["result"]["addressComponent"]["town"]?.ToString();
            pi.Village = jobject["result"]["addressComponent"]["street"]?.ToString();
            pi.Address = jobject["result"]["formatted_address"]?.ToString();
            pi.Description = jobject["result"]["sematic_description"]?.ToString();
        }
        /// <summary>
        /// Province, city and district come from result.ad_info, which GetPosition already read;
        /// address_reference and its town, street, street_number and landmark_l2 entries may be
        /// absent, so each step uses ?. and a missing part leaves the field null.
        /// </summary>
        private void SetPositionTencent(PositionResult pr, JObject jobject, PositionInfo pi)
        {
            pr.Success = true;
            pi.Province = jobject["result"]["ad_info"]["province"]?.ToString();
            pi.City = jobject["result"]["ad_info"]["city"]?.ToString();
            pi.District = jobject["result"]["ad_info"]["district"]?.ToString();
            pi.Town = jobject["result"]["address_reference"]?["town"]?["title"]?.ToString();
            pi.Village = jobject["result"]["address_reference"]?["street"]?["title"]?.ToString();
            pi.Address = jobject["result"]["address_reference"]?["street_number"]?["title"]?.ToString();
            pi.Description = jobject["result"]["address_reference"]?["landmark_l2"]?["title"]?.ToString();
        }
    }
}
