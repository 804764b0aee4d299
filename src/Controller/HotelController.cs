/*
 * Exposes GET endpoints under bs/api/v3/dev/hotel and hands all of their work to HotelService. The
 * two query actions build a filter dictionary and a PagIng object from the current request, then
 * call QueryDataByParamsElong. The ori variant also adds an _ori entry, drops rmt and returns only
 * the Data part of the result. The three download actions take no arguments and return the
 * service's ResultPager unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CYTANIX.BS.Dev.Services;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Services;
using CYTANIX.PF.Web.Controllers;

namespace CYTANIX.BS.Dev.Controller
{
    /// <summary>
    /// 酒店Controller
    /// </summary>
    [Route("bs/api/v3/dev/hotel")]
    [ApiController]
    public class HotelController : BaseController
    {

        /// <summary>
        /// All three dependencies are supplied by the ASP.NET Core container through the
        /// constructor and are never reassigned afterwards.
        /// </summary>
        public readonly IConfigurationBuilderProvider _configurationBuilderService;
        private readonly HotelService _service;
        private readonly IHttpContextAccessor _contextAccessor;

        public HotelController(HotelService service, IConfigurationBuilderProvider configurationBuilderService, IHttpContextAccessor contextAccessor)
        {
            _service = service;
            _configurationBuilderService = configurationBuilderService;
            _contextAccessor = contextAccessor;
        }

        /// <summary>
        /// 按酒店查询酒店房型数据
        /// </summary>
        /// <param name="ownerId">组织架构</param>
        /// <param name="sysId">应用</param>
        /// <param name="mkey">数据库的key</param>
        /// <param name="resField"></param>
        /// <param name="rmt"></param>
        /// <returns></returns>
        [HttpGet("{ownerId}/{sysId}/{mkey}/{resField}/{rmt}")]
        public ResultPager<dynamic> QueryDataByParamsElongBasis(string ownerId, string sysId, string mkey, string resField, string rmt)
        {
            // Built from the current HttpContext and handed to the service unchanged, so every
            // value gathered here reaches QueryDataByParamsElong.
            var queryDic = RequestPFUtil.ConvertHTByReqFormOrParamsD(HttpContext);
            // A missing pageIndex falls back to 1 and a missing pageSize to 5, so ?pageIndex=3
            // alone gives PageIndex 3 and PageSize 5. A non-numeric value makes Convert.ToInt32
            // throw FormatException.
            var pagIng = new PagIng { PageIndex = Convert.ToInt32(RequestPFUtil.GetUrlOrFormParamValueByName("pageIndex", HttpContext) ?? "1"), PageSize = Convert.ToInt32(RequestPFUtil.GetUrlOrFormParamValueByName("pageSize", HttpContext) ?? "5") };
            return _service.QueryDataByParamsElong(ownerId, sysId, mkey, resField, rmt, pagIng, queryDic);
        }

        /// <summary>
        /// 旧接口，返回原始数据
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="sysId"></param>
        /// <param name="mkey"></param>
        /// <param name="resField"></param>
        /// <param name="rmt"></param>
        /// <returns></returns>
        [HttpGet("{ownerId}/{sysId}/{mkey}/{resField}/{rmt}/ori")]
        public dynamic QueryDataByParamsElongOriBasis(string ownerId, string sysId, string mkey, string resField, string rmt)
        {
            var queryDic = RequestPFUtil.ConvertHTByReqFormOrParamsD(HttpContext);
            // Set after the request values are read, so it overrides any _ori the caller sent; the
            // flag reaches the service inside queryDic.
            queryDic["_ori"] = true;
            var pagIng = new PagIng { PageIndex = Convert.ToInt32(RequestPFUtil.GetUrlOrFormParamValueByName("pageIndex", HttpContext) ?? "1"), PageSize = Convert.ToInt32(RequestPFUtil.GetUrlOrFormParamValueByName("pageSize", HttpContext) ?? "5") };
            // string.Empty replaces the rmt route value, and only Data is returned, so the caller
            // gets the raw payload without the pager wrapper.
            return _service.QueryDataByParamsElong(ownerId, sysId, mkey, resField, string.Empty, pagIng, queryDic).Data;
        }

        /// <summary>
        /// 下载静态文档
        /// </summary>
        /// <returns></returns>
        [HttpGet("elong/static")]
        public ResultPager<DataKeyValue> DownElongStatic()
        {
            return _service.DownElongStatic();
        }

        /// <summary>
        /// 下载酒店详情，pageIndex 为起始位置
        /// </summary>
        /// <returns></returns>
        [HttpGet("elong/detail")]
        public ResultPager<DataKeyValue> DownElongHotelDetail()
        {
            return _service.DownElongHotelDetail();
        }

        /// <summary>
        /// 重新下载失败的酒店详情
        /// </summary>
        /// <returns></returns>
        [HttpGet("elong/detail/error")]
        public ResultPager<DataKeyValue> DownElongHotelErrorDetail()
        {
            return _service.DownElongHotelErrorDetail();
        }



    }
}
