/*
 * Shared data shapes: the Error and ResultObject envelope that services return, paging, the
 * per-request PFGlobalParameter, and user, SMS, map and place records. It also holds the
 * MiddlewareConfig that ConfigurationBuilderProvider fills from JSON for JTokenUtil and
 * DictionaryUtil to use. These types only carry data; all their behaviour lives in the services
 * that fill and read them.
 */
using CYTANIX.PF.Abstractions.Enums;
using CYTANIX.PF.Abstractions.Interfaces;

namespace CYTANIX.PF.Abstractions.Entity
{
    public class Error
    {
        public int ErrorCode { get; set; }
        public string ErrorText { get; set; }
    }

    /// <summary>
    /// The convention, as in DesService.VerifyGuidAsync, is Success true with Data set, or Success
    /// false with Error filled; Message is free text.
    /// </summary>
    public class ResultObject<T>
    {
        public bool Success { get; set; }
        public T Data { get; set; }
        public Error Error { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Adds no members to ResultObject&lt;T&gt;.
    /// </summary>
    public class ResultDetail<T> : ResultObject<T>
    {
    }

    /// <summary>
    /// Data is the page of items, and Paging carries index, size and total.
    /// </summary>
    public class ResultPager<T> : ResultObject<IEnumerable<T>>
    {
        public PagIng Paging { get; set; }
    }

    /// <summary>
    /// JTokenUtil.ConvertTokenToToken writes TotalCount from a middleware response; PageIndex and
    /// PageSize are left to callers.
    /// </summary>
    public class PagIng
    {
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
    }

    public class DataKeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Path { get; set; }
    }

    public class TokenResponsePF
    {
        public string AccessToken { get; set; }
        public int ExpiresIn { get; set; }
    }

    /// <summary>
    /// 请求的全局参数
    /// </summary>
    public class PFGlobalParameter
    {
        /// <summary>
        /// LogConsole prints FromOpRmt and then OwnerId/SysId/ModuleKey as the prefix of each line;
        /// the whole object also passes through IMapperProvider.GetMapper.
        /// </summary>
        public string OwnerId { get; set; }
        public string SysId { get; set; }
        public string ModuleKey { get; set; }
        public string ClientUserIp { get; set; }
        public RequestModuleType FromOpRmt { get; set; }
    }

    public class UserBo : IEntity
    {
        public string OpenId { get; set; }
        public string WxOpenId { get; set; }
        public string WxAppOpenId { get; set; }
        public string WxUnionId { get; set; }
        public string NikeName { get; set; }
        public string Gender { get; set; }
        public string HeadIcon { get; set; }
        public string Province { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
    }

    public class SmsResult : ResultObject<SmsInfo>
    {
    }

    public class SmsInfo
    {
        public string Url { get; set; }
        public string AppId { get; set; }
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string SignId { get; set; }
        public string SmsSign { get; set; }
        public int Second { get; set; }
        public int SecondHt { get; set; }
        public string TemplateId { get; set; }
        public bool Multi { get; set; }
        public string NationCode { get; set; }
        public string Content { get; set; }
        public string Version { get; set; }
        public string Action { get; set; }
        public string SmsCode { get; set; }
        public string CacheKeyHt { get; set; }
        public string VerifyGuid { get; set; }
        public DateTime CacheStartDateHt { get; set; }
    }

    public class LngLat
    {
        /// <summary>
        /// Longitude and latitude in degrees, as returned by PositionMapUtil.ConvertLngLat.
        /// </summary>
        public double Lng { get; set; }
        public double Lat { get; set; }
    }

    public class LngLatResult : ResultObject<LngLat>
    {
    }

    public class PositionInfo
    {
        public string AreaCode { get; set; }
        public string Province { get; set; }
        public string City { get; set; }
        public string District { get; set; }
        public string Town { get; set; }
        public string Village { get; set; }
        public string Address { get; set; }
        public string Description { get; set; }
    }

    public class PositionResult : ResultObject<PositionInfo>
    {
    }

    public class PlaceInfo
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Uid { get; set; }
        public string Telephone { get; set; }
        public string StreetId { get; set; }
        public double Lng { get; set; }
        public double Lat { get; set; }
        public string OverallRating { get; set; }
        public int? DistanceTemp { get; set; }
        public int Distance { get; set; }
        public int? CurrentDistance { get; set; }
        public double? CurrentLng { get; set; }
        public double? CurrentLat { get; set; }
        public double? Price { get; set; }
        public string PriceSn { get; set; }
        public string ShopHours { get; set; }
        public string CommentNum { get; set; }
        public string DetailUrl { get; set; }
    }

    public class PlaceResult : ResultObject<List<PlaceInfo>>
    {
        /// <summary>
        /// PlaceResult derives from ResultObject rather than ResultPager, so it declares its own
        /// Paging beside a List&lt;PlaceInfo&gt; Data.
        /// </summary>
        public PagIng Paging { get; set; }
    }

    /// <summary>
    /// 中间件配置：请求模板与按 resField 选取的响应映射
    /// </summary>
    public class MiddlewareConfig<T>
    {
        /// <summary>
        /// Both properties stay null when the tenant's middleware file is absent;
        /// ConfigurationBuilderProvider.GetConfigurationMiddleware fills them otherwise.
        /// </summary>
        public MiddlewareRequest Request { get; set; }
        public MiddlewareResponse Response { get; set; }
    }

    public class MiddlewareRequest
    {
        /// <summary>
        /// A nested tree of Dictionary&lt;string, object&gt;, List&lt;object&gt; and plain values.
        /// Its string values may hold {name} placeholders that
        /// DictionaryUtil.SetConvertDictionaryReplaceValue fills.
        /// </summary>
        public Dictionary<string, object> Body { get; set; }
        public Dictionary<string, object> Fixed { get; set; }
    }

    public class MiddlewareResponse
    {
        /// <summary>
        /// List, TotalCount and each value in Fields are JSON paths for JToken.SelectToken. Fields
        /// maps output names to paths, e.g. "name": "n".
        /// </summary>
        public string List { get; set; }
        public Dictionary<string, string> Fields { get; set; }
        public string TotalCount { get; set; }
    }
}
