/*
 * Searches for places near a coordinate through a configured map provider, either "baidu" or
 * "tencent", and returns a page of PlaceInfo items with a total count. GetPlace resolves the
 * provider and key, fills the configured URL template, and calls the provider. It then hands the
 * JSON to SetPlaceBaidu or SetPlaceTencent, which convert each result's coordinates into the
 * coordinate type held in the shared MapService. Afterwards each place gets its distance to the
 * query point and, if "_userLng" and "_userLat" are in the request query string, its distance to
 * the user.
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
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;

namespace CYTANIX.BS.Dev.Services
{
    public class PlaceService : IService
    {
        private readonly ILogger<PlaceService> _logger;
        /// <summary>
        /// Set on each GetPlace call from the provider that MapService.SetAk resolved.
        /// </summary>
        private IConfiguration _configDev;
        /// <summary>
        /// 用来获取请求属性
        /// </summary>    
        public readonly IHttpContextAccessor _accessor;
        private readonly ICache _cache;
        /// <summary>
        /// Its _coordType is written by GetPlace and read while parsing, so it must be set before
        /// SetPlaceBaidu or SetPlaceTencent runs.
        /// </summary>
        private readonly MapService _mapService;
        private readonly IHttpClientFactory _httpClientFactory;
        public readonly IConfigurationBuilderProvider _configurationBuilderService;
        /// <summary>
        /// Reads the "results" array. If a field fails to parse, the error is logged with the place
        /// name and the partly filled item is still added.
        /// </summary>
        private void SetPlaceBaidu(PlaceResult pr, JObject jobject, ref List<PlaceInfo> pi)
        {
            pr.Success = true;
            foreach (JObject jo in (jobject.SelectToken("results") as JArray))
            {
                var p = new PlaceInfo();
                try
                {
                    p.Name = jo.GetValue("name")?.ToString();
                    p.Address = jo.GetValue("address")?.ToString();
                    p.Uid = jo.GetValue("uid")?.ToString();
                    p.Telephone = jo.GetValue("telephone")?.ToString();
                    p.StreetId = jo.GetValue("street_id")?.ToString();

                    p.Lng = Convert.ToDouble(jo["detail_info"]?["navi_location"]?["lng"] ?? jo["location"]?["lng"]);
                    p.Lat = Convert.ToDouble(jo["detail_info"]?["navi_location"]?["lat"] ?? jo["location"]?["lat"]);
                    // Converts to GCJ02 or WGS84 on request; for any other target type the
                    // coordinates stay as received.
                    if (_mapService._coordType == "gcj02")
                    {
                        var lnglat = PositionMapUtil.ConvertLngLat(CoordinateType.GCJ02, p.Lng, p.Lat);
                        p.Lng = lnglat.Lng;
                        p.Lat = lnglat.Lat;
                    }
                    else if (_mapService._coordType == "wgs84")
                    {
                        var lnglat = PositionMapUtil.ConvertLngLat(CoordinateType.WGS84, p.Lng, p.Lat);
                        p.Lng = lnglat.Lng;
                        p.Lat = lnglat.Lat;
                    }
                    p.OverallRating = jo["detail_info"]?.Value<string>("overall_rating");
                    p.DistanceTemp = Convert.ToInt32(jo["detail_info"]?.Value<int>("distance"));
                    var priceValue = jo["detail_info"]?.Value<string>("price");
                    double v = 0;
                    // Price "35.5" gives Price 35.5, "0" gives Price NaN, and a value that is not
                    // numeric, or missing, goes into PriceSn instead.
                    if (double.TryParse(priceValue, out v))
                    {
                        p.Price = v == 0 ? double.NaN : v;
                    }
                    else
                    {
                        p.PriceSn = priceValue;
                    }
                    p.ShopHours = jo["detail_info"]?.Value<string>("shop_hours");
                    p.CommentNum = jo["detail_info"]?.Value<string>("comment_num");
                    p.DetailUrl = jo["detail_info"]?.Value<string>("detail_url");
                    pi.Add(p);
                }
                catch (Exception ex)
                {
                    // Adding the item here as well keeps one entry per result, even when parsing
                    // fails partway.
                    this._logger.LogError(@"【" + p.Name + @"】" + ex.Message, ex);
                    pi.Add(p);
                }
            }
        }
        /// <summary>
        /// Reads the "data" array. There is no per-item try/catch, so a bad item throws out of
        /// GetPlace.
        /// </summary>
        private void SetPlaceTencent(PlaceResult pr, JObject jobject, ref List<PlaceInfo> pi)
        {
            pr.Success = true;
            foreach (JObject jo in (jobject.SelectToken("data") as JArray))
            {
                var p = new PlaceInfo();
                p.Name = jo.GetValue("title")?.ToString();
                p.Address = jo.GetValue("address")?.ToString();
                p.Telephone = jo.GetValue("tel")?.ToString();
                p.Uid = jo.GetValue("id")?.ToString();
                p.Lng = Convert.ToDouble(jo["location"]?["lng"]);
                p.Lat = Convert.ToDouble(jo["location"]?["lat"]);
                // Uses GCJ02-to-BD09 or GCJ02-to-WGS84 conversions; for a "gcj02" or other target
                // the coordinates are left unchanged.
                if (_mapService._coordType == "bd09")
                {
                    var lnglat = PositionMapUtil.ConvertLngLat(CoordinateType.GCJ02ToBD09, p.Lng, p.Lat);
                    p.Lng = lnglat.Lng;
                    p.Lat = lnglat.Lat;
                }
                else if (_mapService._coordType == "wgs84")
                {
                    var lnglat = PositionMapUtil.ConvertLngLat(CoordinateType.GCJ02ToWGS84, p.Lng, p.Lat);
                    p.Lng = lnglat.Lng;
                    p.Lat = lnglat.Lat;
                }
                // Kept only in DistanceTemp; GetPlace later overwrites Distance and clears this
                // value.
                p.DistanceTemp = Convert.ToInt32(jo.GetValue("_distance"));
                pi.Add(p);
            }
        }
        public PlaceService(IConfigurationBuilderProvider configurationBuilderService, MapService mapService, ILogger<PlaceService> logger, IConfiguration config, IHttpContextAccessor accessor, ICache cache, IHttpClientFactory httpClientFactory)
        {
            _logger = logger;
            _accessor = accessor;
            _cache = cache;
            _mapService = mapService;
            _httpClientFactory = httpClientFactory;
            _configurationBuilderService = configurationBuilderService;
        }
        /// <summary>
        /// Throws BizException when the URL template is not configured, when query is empty, or
        /// when lng or lat is exactly 0, and when the provider returns a non-zero status. pageIndex
        /// is 1-based for callers.
        /// </summary>
        public PlaceResult GetPlace(string query, double lng, double lat, string coord, string ownerId, string sysId,int radius = 5000, int pageIndex = 1, int pageSize = 400)
        {
            var result = new PlaceResult();
            string ak;
            string provider = null;
            // Fills provider and ak for this owner and system; provider must come out as "baidu"
            // or "tencent" for a client to be created.
            _mapService.SetAk(ref provider, out ak, ownerId, sysId);
            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, provider);
            if (!string.IsNullOrEmpty(coord))
            {
                // "baidu" maps to "bd09" and "gps" to "wgs84"; any other value is lower-cased and
                // kept. An empty coord leaves MapService's current type in place.
                _mapService._coordType = coord.ToLower() switch { "baidu" => "bd09", "gps" => "wgs84", var type => type };
            }
            var root = _configDev.GetValue<string>("dev:"+provider+":map:root");
            var url = _configDev.GetValue<string>("dev:" + provider + ":map:place:url");
            if (string.IsNullOrEmpty(url))
            {
                throw new BizException(ErrorCodeConst.DEV_BAI_DU_55007.ErrorCode, "【" + "dev:" + provider + ":map:place:url" + "】未配置");
            }
            if (string.IsNullOrEmpty(query))
            {
                throw new BizException(ErrorCodeConst.DEV_BAI_DU_55007.ErrorCode, "参数【query】值无效");
            }
            // Validation runs after configuration lookup, so a missing URL is reported before bad
            // arguments.
            if (lng == 0)
            {
                throw new BizException(ErrorCodeConst.DEV_BAI_DU_55007.ErrorCode, "参数【lng】值无效");
            }
            if (lat == 0)
            {
                throw new BizException(ErrorCodeConst.DEV_BAI_DU_55007.ErrorCode, "参数【lat】值无效");
            }
            url = url.Replace("{root}", root).Replace("{ak}", ak);
            var uri = new StringBuilder();
            uri.Append(url);
            // Only the query text is escaped. Coordinates use the invariant culture so the decimal
            // separator is always '.', for example 116.4 rather than 116,4.
            uri.Replace("{query}", Uri.EscapeDataString(query));
            uri.Replace("{lat}", lat.ToString(CultureInfo.InvariantCulture));
            uri.Replace("{lng}", lng.ToString(CultureInfo.InvariantCulture));
            uri.Replace("{radius}",radius.ToString());
            uri.Replace("{pageSize}", pageSize.ToString());
            // Providers count pages from zero, so pageIndex 1 is sent as "0".
            uri.Replace("{pageIndex}", (pageIndex - 1).ToString());
            url = uri.ToString();
            HttpClient client = null;
            if (provider == "baidu")
            {
                client = _httpClientFactory.CreateClient(HttpClientEnum.Baidu.ToString());
            }
            else  if (provider == "tencent")
            {
                client = _httpClientFactory.CreateClient(HttpClientEnum.Tencent.ToString());
            }
            // Blocks on the call and decodes the body as UTF-8 before parsing it.
            var json = JsonUtil.Deserialize<JObject>(Encoding.UTF8.GetString(client.GetByteArrayAsync(url).Result));
            var placeInfos = new List<PlaceInfo>();
            var status = Convert.ToInt32(json.GetValue("status")?.ToString());
            // Both providers report success as status 0; any other status becomes the BizException
            // code, with the provider's message.
            if (status != 0)
            {
                throw new BizException(status, json["message"].ToString());
            }
            int total = 0;
            // The total comes from "total" for baidu and from "count" for tencent.
            if (provider == "baidu")
            {
                SetPlaceBaidu(result, json, ref placeInfos);
                total = Convert.ToInt32(json.GetValue("total")?.ToString());
            }
            else if (provider == "tencent")
            {
                SetPlaceTencent(result, json, ref placeInfos);
                total = Convert.ToInt32(json.GetValue("count")?.ToString());
            }
            var locationLng = lng;
            var locationLat = lat;
            // lng and lat were already rejected when 0, so this flag is true here and Distance is
            // measured from the query point.
            var gotLoc = (lng != 0 && lat != 0);

            foreach (var l in placeInfos)
            {
                if (gotLoc && locationLng != 0 && locationLat != 0)
                {
                    //地图是否已得到坐标，获取结果的距离静态地图坐标距离
                    l.Distance = Convert.ToInt32(GisUtil.DistanceByLonAndLat(l.Lng, l.Lat, locationLng, locationLat));
                }
                else if (l.DistanceTemp != null)
                {
                    l.Distance = Convert.ToInt32(l.DistanceTemp);
                }
                // Cleared for every item, whether or not it was used.
                l.DistanceTemp = null;
            }
            double locationLng2 = 0;
            double locationLat2 = 0;
            var gotLoc2 = false;
            var gotSelfLoc2 = false;
            // The user's position comes from the request query string; both values must parse and
            // be non-zero before CurrentDistance, CurrentLat and CurrentLng are set.
            if (_accessor.HttpContext.Request.Query.ContainsKey("_userLng") && _accessor.HttpContext.Request.Query.ContainsKey("_userLat"))
            {
                 gotSelfLoc2 = double.TryParse(_accessor.HttpContext.Request.Query["_userLng"], out locationLng2);
                 gotLoc2 = double.TryParse(_accessor.HttpContext.Request.Query["_userLat"], out locationLat2);
            }
            foreach (var l in placeInfos)
            {
                if (gotSelfLoc2 && gotLoc2 && locationLat2 != 0 && locationLng2 != 0)
                {
                    //获取结果的距离用户坐标距离
                    l.CurrentDistance = Convert.ToInt32(GisUtil.DistanceByLonAndLat(l.Lng, l.Lat, locationLng2, locationLat2));
                    l.CurrentLat = locationLat2;
                    l.CurrentLng = locationLng2;
                }
            }
           
            result.Data = placeInfos;
            // The paging echoes the caller's 1-based pageIndex and pageSize rather than the
            // zero-based value sent to the provider.
            result.Paging = new PagIng()
            {
                TotalCount = total,
                PageIndex = pageIndex,
                PageSize = pageSize,
            };

            return result;
        }
    }
}
