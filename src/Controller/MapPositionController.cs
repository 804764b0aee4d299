/*
 * Turns a longitude and latitude into a PositionResult through MapPositionService.GetPosition over
 * three GET routes. Each route passes lng, lat and coord from the query string. It then passes an
 * ownerId and a sysId that are both null, ownerId only, or both taken from the route. GetPosition
 * takes lng before lat, in the same order as the action parameters.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CYTANIX.BS.Dev.Entity;
using CYTANIX.BS.Dev.Services;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Services;
using CYTANIX.PF.Web.Controllers;
using System.Security.Claims;

namespace CYTANIX.BS.Dev.Controller
{
    /// <summary>
    /// 位置服务控制器类，负责处理与位置相关的HTTP请求。
    /// </summary>
    [Route("bs/api/v3/dev/map/position")]
    [ApiController]
    public class MapPositionController : BaseController
    {
        private readonly MapPositionService _locationService;
        public readonly IConfigurationBuilderProvider _configurationBuilderService;

        /// <summary>
        /// 通过构造函数注入获取位置服务的实例。
        /// </summary>
        /// <param name="locationService">位置服务的服务实例</param>
        public MapPositionController(MapPositionService locationService, IConfigurationBuilderProvider configurationBuilderService)
        {
            // Both dependencies are supplied by the ASP.NET Core container and assigned once.
            _locationService = locationService;
            _configurationBuilderService = configurationBuilderService;
        }

        /// <summary>
        /// 获取默认提供者的位置信息
        /// </summary>
        /// <param name="lng">经度</param>
        /// <param name="lat">纬度</param>
        /// <param name="coord">坐标类型 "wgs84ll"（GPS坐标）、"bd09ll"</param>
        /// <returns>返回包含位置信息的PositionResult对象</returns>
        [HttpGet("")]
        public PositionResult PositionProvider( double lng, double lat, string coord)
        {
            // lng and lat are doubles, so a non-numeric query value fails model binding and
            // [ApiController] answers 400 before this call runs.
            return _locationService.GetPosition( lng, lat, coord, null, null);
        }

        /// <summary>
        /// 获取指定提供者的位置信息
        /// </summary>
        /// <param name="provider">提供者名称</param>
        /// <param name="lng">经度</param>
        /// <param name="lat">纬度</param>
        /// <param name="coord">坐标类型 "wgs84ll"（GPS坐标）、"bd09ll"</param>
        /// <returns>返回包含位置信息的PositionResult对象</returns>
        [HttpGet("{ownerId}")]
        public PositionResult PositionProviderByOwnerId(string provider, string ownerId, double lng, double lat, string coord)
        {
            // Only the route ownerId is forwarded; sysId is passed as null.
            return _locationService.GetPosition(lng, lat, coord,  ownerId, null);
        }


        /// <summary>
        /// 获取指定提供者的位置信息
        /// </summary>
        /// <param name="lng">经度</param>
        /// <param name="lat">纬度</param>
        /// <param name="coord">坐标类型 "wgs84ll"（GPS坐标）、"bd09ll"</param>
        /// <returns>返回包含位置信息的PositionResult对象</returns>
        [HttpGet("{ownerId}/{sysId}")]
        public PositionResult PositionProviderBySysId(string ownerId, string sysId, double lng, double lat, string coord)
        {
            // For example, GET .../map/position/o1/s1?lng=116.4&lat=39.9&coord=bd09ll calls
            // GetPosition(116.4, 39.9, "bd09ll", "o1", "s1").
            return _locationService.GetPosition(lng, lat, coord, ownerId, sysId);
        }
    }
}
