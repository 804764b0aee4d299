/*
 * Resolves an address string to coordinates through MapAddressService.GetAddress over three GET
 * routes. The routes differ only in scope: no owner, an ownerId, or an ownerId plus a sysId taken
 * from the route. Any part that is missing is passed as null. address and coord are not route
 * segments, so [ApiController] binds them from the query string.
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
    /// 地址服务控制器
    /// </summary>
    [Route("bs/api/v3/dev/map/address")]
    [ApiController]
    public class MapAddressController : BaseController
    {
        private readonly MapAddressService _addressService;
        public readonly IConfigurationBuilderProvider _configurationBuilderService;

        /// <summary>
        /// 初始化服务控制器实例，并建立必要的依赖关系。
        /// </summary>
        /// <param name="addressService">地址服务，用于提供相关的地址查询和操作功能</param>
        public MapAddressController(MapAddressService addressService, IConfigurationBuilderProvider configurationBuilderService) 
        {
            // Both dependencies are supplied by the ASP.NET Core container and assigned once.
            _addressService = addressService;
            _configurationBuilderService = configurationBuilderService;
        }

        /// <summary>
        /// 根据提供的地址获取地理坐标信息
        /// </summary>
        /// <param name="address">需要查询的地址</param>
        /// <param name="coord">默认填wgs84ll</param>
        /// <returns>包含查询结果的LngLatResult对象</returns>
        [HttpGet]
        public LngLatResult AddressByProvider(string address, string coord)
        {
            // coord is forwarded exactly as received, and this controller applies no default such
            // as wgs84ll. Both scope arguments are null here.
            return _addressService.GetAddress(address, coord, null, null);
        }

        /// <summary>
        /// 根据提供的地址获取地理坐标信息
        /// </summary>
        /// <param name="address">需要查询的地址</param>
        /// <param name="coord">默认填wgs84ll</param>
        /// <returns>包含查询结果的LngLatResult对象</returns>
        [HttpGet("{ownerId}")]
        public LngLatResult AddressByProviderByOwnerId(string ownerId, string address, string coord)
        {
            // ownerId comes from the route, while sysId stays null.
            return _addressService.GetAddress(address, coord, ownerId, null);
        }


        /// <summary>
        /// 根据提供的地址获取地理坐标信息
        /// </summary>
        /// <param name="address">需要查询的地址</param>
        /// <param name="coord">默认填wgs84ll</param>
        /// <returns>包含查询结果的LngLatResult对象</returns>
        [HttpGet("{ownerId}/{sysId}")]
        public LngLatResult AddressByProviderBySysId(string ownerId, string sysId, string address, string coord)
        {
            // For example, GET .../map/address/o1/s1?address=X&coord=wgs84ll calls GetAddress("X",
            // "wgs84ll", "o1", "s1").
            return _addressService.GetAddress(address, coord, ownerId, sysId);
        }
    }
}
