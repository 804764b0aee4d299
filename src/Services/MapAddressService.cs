/*
 * Geocodes an address string to a longitude/latitude pair through the map provider that MapService
 * selects for the owner and system. GetAddress gets the provider key and access key from
 * MapService, loads that provider's configuration, fills the address URL template, calls the
 * provider and checks its status. It then passes the JSON to a provider-specific setter. Each
 * setter reads result.location and converts the point to the coordinate system requested through
 * coord, which is kept on the shared MapService._coordType field.
 */
using System;
using System.Net.Http;
using System.Text;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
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
    public class MapAddressService : IService
    {
        private readonly ILogger<MapAddressService> _logger;
        /// <summary>
        /// Reassigned on every GetAddress call, because the configuration depends on the provider
        /// key chosen for that call.
        /// </summary>
        private IConfiguration _configDev;
        public readonly IHttpContextAccessor _accessor;
        private readonly ICache _cache;        
        private readonly MapService _mapService;
        private readonly IHttpClientFactory _httpClientFactory;
        public readonly IConfigurationBuilderProvider _configurationBuilderService;
        public MapAddressService(
            IConfigurationBuilderProvider configurationBuilderService,
            MapService mapService,
            ILogger<MapAddressService> logger,           
            IHttpContextAccessor accessor,
            ICache cache,
            IHttpClientFactory httpClientFactory)
        {
            this._logger = logger;
            this._accessor = accessor;
            this._cache = cache;
            this._mapService = mapService;
            this._httpClientFactory = httpClientFactory;
            this._configurationBuilderService = configurationBuilderService;
        }
        public LngLatResult GetAddress(string address, string coord, string ownerId, string sysId)
        {            
            string mapKeyEnum = null;
            LngLatResult ret = new LngLatResult();
            string v_ak;
            // SetAk fills mapKeyEnum and v_ak. mapKeyEnum picks the config keys, the HTTP client
            // and the setter below, and v_ak replaces {ak} in the URL.
            this._mapService.SetAk(ref mapKeyEnum, out v_ak, ownerId, sysId);
            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, mapKeyEnum);
            //百度坐标，gcj02=火星坐标系,wgs84=WGS-84坐标系, 百度坐标系=bd09, bd09ll=百度经纬度坐标
            if (!string.IsNullOrEmpty(coord))
            {
                // The coordinate type is stored on the shared MapService field and read by the Set
                // methods below; the provider's names BAIDU and GPS stand for bd09 and wgs84.
                this._mapService._coordType = coord.ToLower() switch { "baidu" => "bd09", "gps" => "wgs84", var type => type };
            }
            // Config keys are namespaced by the provider key; for example, a tencent key reads
            // dev:tencent:map:address:url.
            string mapRoot = this._configDev.GetValue<string>("dev:" + mapKeyEnum + ":map:root");
            string url = this._configDev.GetValue<string>("dev:" + mapKeyEnum + ":map:address:url");
            if (string.IsNullOrEmpty(url))
            {
                throw new BizException(ErrorCodeConst.DEV_BAI_DU_55007.ErrorCode, "【dev:" + mapKeyEnum + ":map:address:url】未配置");
            }
            // The address is checked only after the URL, so a missing URL setting is reported
            // first.
            if (string.IsNullOrEmpty(address)) { throw new BizException(ErrorCodeConst.DEV_BAI_DU_55007.ErrorCode, "参数【address】值无效"); }
            url = url.Replace("{root}", mapRoot).Replace("{ak}", v_ak);
            StringBuilder psb = new StringBuilder();
            psb.Append(url);
            // Only the address is escaped; root and ak are inserted exactly as configured.
            psb.Replace("{address}", Uri.EscapeDataString(address));
            url = psb.ToString();
            HttpClient httpClient = null;
            // A named client is chosen per provider, so each request carries that provider's
            // configured headers.
            if (mapKeyEnum == MapTypeEnum.baidu.ToString())
            {
                httpClient = this._httpClientFactory.CreateClient(HttpClientEnum.baidu_https_headers.ToString());
            }
            else if (mapKeyEnum == MapTypeEnum.tencent.ToString())
            {
                httpClient = this._httpClientFactory.CreateClient(HttpClientEnum.tencent_https_headers.ToString());
            }
            JObject jobject = JsonUtil.Deserialize<JObject>(Encoding.UTF8.GetString(httpClient.GetByteArrayAsync(url).Result));
            LngLat pi = new LngLat();
            // A missing status becomes 0 through Convert.ToInt32 on null, so only a present
            // non-zero status throws. The provider's status becomes the error code and its message
            // the error text.
            int status = Convert.ToInt32(jobject.GetValue("status")?.ToString());
            if (status != 0)
            {
                throw new BizException(status, jobject["message"].ToString());
            }
            if (mapKeyEnum == MapTypeEnum.baidu.ToString())
            {
                this.SetAddressBaidu(ret, jobject, ref pi);
            }
            else if (mapKeyEnum == MapTypeEnum.tencent.ToString())
            {
                this.SetAddressTencent(ret, jobject, ref pi);
            }
            ret.Data = pi;
            return ret;
        }
        /// <summary>
        /// The raw result values are kept unless _coordType is gcj02 or wgs84; in those cases
        /// PositionMapUtil returns a converted point that replaces pi, which is why pi is passed by
        /// ref.
        /// </summary>
        private void SetAddressBaidu(LngLatResult pr, JObject jobject, ref LngLat pi)
        {
            pr.Success = true;
            pi.Lng = Convert.ToDouble(jobject["result"]["location"]["lng"]);
            pi.Lat = Convert.ToDouble(jobject["result"]["location"]["lat"]);
            if (this._mapService._coordType == CoordinateTypeEnum.gcj02.ToString())
            {
                pi = PositionMapUtil.ConvertLngLat(CoordinateType.gcj02, pi.Lng, pi.Lat);
            }
            else if (this._mapService._coordType == CoordinateTypeEnum.wgs84.ToString())
            {
                pi = PositionMapUtil.ConvertLngLat(CoordinateType.bd09_wgs84, pi.Lng, pi.Lat);
            }
        }

        /// <summary>
        /// Reads the same result.location fields as SetAddressBaidu, but converts only when bd09 or
        /// wgs84 is requested; any other type keeps the raw values.
        /// </summary>
        private void SetAddressTencent(LngLatResult pr, JObject jobject, ref LngLat pi)
        {
            pr.Success = true;
            pi.Lng = Convert.ToDouble(jobject["result"]["location"]["lng"]);
            pi.Lat = Convert.ToDouble(jobject["result"]["location"]["lat"]);
            if (this._mapService._coordType == CoordinateTypeEnum.bd09.ToString())
            {
                pi = PositionMapUtil.ConvertLngLat(CoordinateType.bd09, pi.Lng, pi.Lat);
            }
            else if (this._mapService._coordType == CoordinateTypeEnum.wgs84.ToString())
            {
                pi = PositionMapUtil.ConvertLngLat(CoordinateType.wgs84, pi.Lng, pi.Lat);
            }
        }
    }
}
