/*
 * Geocodes a text address into a longitude/latitude pair in the coordinate system the caller asks
 * for. GetAddress gets the provider and ak from MapService.SetAk, then overrides the shared
 * MapService._coordType with the caller's coord. It builds the provider URL and calls it through a
 * named HttpClient. After the status check, SetAddressBaidu or SetAddressTencent read
 * result.location and convert it according to _coordType, so the value written after SetAk is what
 * decides the conversion.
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

namespace CYTANIX.BS.Dev.Services
{
    /// <summary>
    /// 坐标查询
    /// </summary>
    public class MapSearchService(IConfigurationBuilderProvider configurationBuilderService, MapService mapService,
        ILogger<MapSearchService> logger, IConfiguration config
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
        private readonly ILogger<MapSearchService> _logger = logger;
        /// <summary>
        /// Replaced on every GetAddress call with the configuration for the resolved provider.
        /// </summary>
        private IConfiguration _configDev;
        public readonly IHttpContextAccessor _accessor = accessor;
        private readonly ICache _cache = cache;
        private readonly MapService _mapService = mapService;
        private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
        public readonly IConfigurationBuilderProvider _configurationBuilderService = configurationBuilderService;

        /// <summary>
        /// 获取地址，coord多值考析BAIDU、GCJ02、GPS，由服务商提供
        /// </summary>
        public LngLatResult GetAddress(string address, string coord, string ownerId, string sysId)
        {
            LngLatResult p = new();
            string ak, provider = null;
            // SetAk also resets the shared _coordType from providers:map:coord, so the caller's
            // coord must be applied after this call or it would be overwritten.
            _mapService.SetAk(ref provider, out ak, ownerId, sysId);
            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, provider);
            // An empty coord keeps the coord type SetAk read from configuration. Example: "GPS"
            // lower-cases to "gps" and becomes "wgs84", while "GCJ02" passes through as "gcj02".
            if (!string.IsNullOrEmpty(coord))
            {
                // Lower-cased because the comparisons in the Set methods match only "gcj02",
                // "wgs84" and "bd09"; BAIDU and GPS are the provider's names for bd09 and wgs84.
                _mapService._coordType = coord.ToLower() switch { "baidu" => "bd09", "gps" => "wgs84", var type => type };
            }
            var rootDev = _configDev.GetValue<string>($"dev:{provider}:map:root");
            var urlDev = _configDev.GetValue<string>($"dev:{provider}:map:address:url");
            // The URL check comes before the address check, so a missing template is reported even
            // when address is also empty.
            if (string.IsNullOrEmpty(urlDev))
            {
                throw new BizException(ErrorCodeConst.DEV_BAI_DU_55007.ErrorCode, $"【{string.Format("dev:{0}:map:address:url", provider)}】未配置");
            }
            if (string.IsNullOrEmpty(address))
            {
                throw new BizException(ErrorCodeConst.DEV_BAI_DU_55007.ErrorCode, $"参数【address】值无效");
            }
            // {root} and {ak} are filled first, and the address is substituted last and
            // percent-escaped; for example "A&B 1" becomes "A%26B%201", so its characters cannot
            // break the query string.
            urlDev = urlDev.Replace("{root}", rootDev).Replace("{ak}", ak);
            var urlParm = new System.Text.StringBuilder();
            urlParm.Append(urlDev);
            urlParm.Replace("{address}", Uri.EscapeDataString(address));
            urlDev = urlParm.ToString();
            HttpClient http = null;
            if (provider == "baidu")
            {
                http = _httpClientFactory.CreateClient(HttpClientEnum.MapBaiDu.ToString());
            }
            else if (provider == "tencent")
            {
                http = _httpClientFactory.CreateClient(HttpClientEnum.MapTencent.ToString());
            }
            // Waits synchronously for the body and parses it as UTF-8 JSON; a missing status
            // converts to 0 and counts as success, and any other non-zero status throws with the
            // provider's message.
            var result = http.GetByteArrayAsync(urlDev).Result;
            var jo = JsonUtil.Deserialize<JObject>(System.Text.Encoding.UTF8.GetString(result));
            LngLat areaResult = new LngLat();
            int status = Convert.ToInt32(jo.GetValue("status")?.ToString());
            if (status != 0)
            {
                throw new BizException(status, jo["message"].ToString());
            }
            if (provider == "baidu")
            {
                SetAddressBaidu(p, jo, ref areaResult);
            }
            else if (provider == "tencent")
            {
                SetAddressTencent(p, jo, ref areaResult);
            }
            p.Data = areaResult;
            return p;
        }

        /// <summary>
        /// Reads result.location, which the conversions below treat as bd09. Requests for gcj02 and
        /// wgs84 are converted. bd09 or any other value leaves the coordinates unchanged, including
        /// null when providers:map:coord is unset and no coord was given. pi is passed by ref
        /// because ConvertLngLat returns a new LngLat that must replace areaResult in GetAddress.
        /// </summary>
        private void SetAddressBaidu(LngLatResult pr, JObject jobject, ref LngLat pi)
        {
            pr.Success = true;
            pi.Lng = Convert.ToDouble(jobject["result"]["location"]["lng"]);
            pi.Lat = Convert.ToDouble(jobject["result"]["location"]["lat"]);
            if (_mapService._coordType == "gcj02")
            {//转成高德坐标
                pi = PositionMapUtil.ConvertLngLat(CoordinateType.BD09ToGCJ02, pi.Lng, pi.Lat);
            }
            else if (_mapService._coordType == "wgs84")
            {
                pi = PositionMapUtil.ConvertLngLat(CoordinateType.BD09ToWGS84, pi.Lng, pi.Lat);
            }


        }

        /// <summary>
        /// Same flow for the Tencent reply, whose location the conversions treat as gcj02: bd09 and
        /// wgs84 are converted, while gcj02 or any other value leaves the coordinates as returned.
        /// </summary>
        private void SetAddressTencent(LngLatResult pr, JObject jobject, ref LngLat pi)
        {
            pr.Success = true;
            pi.Lng = Convert.ToDouble(jobject["result"]["location"]["lng"]);
            pi.Lat = Convert.ToDouble(jobject["result"]["location"]["lat"]);
            if (_mapService._coordType == "bd09")
            {//转成百度坐标
                pi = PositionMapUtil.ConvertLngLat(CoordinateType.GCJ02ToBD09, pi.Lng, pi.Lat);
            }
            else if (_mapService._coordType == "wgs84")
            {
                pi = PositionMapUtil.ConvertLngLat(CoordinateType.GCJ02ToWGS84, pi.Lng, pi.Lat);
            }
        }
    }
}
