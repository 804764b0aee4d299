/*
 * Resolves which map provider and which ak an owner and system use, and exposes the configured
 * coordinate type for the position and search services to read. SetAk loads the dev configuration,
 * picks the provider and overwrites _coordType. It then looks up the ak and throws BizException
 * when the provider or ak cannot be found.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CYTANIX.PF.Abstractions.Consts;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Abstractions.Exceptions;
using CYTANIX.PF.Abstractions.Interfaces;
using CYTANIX.PF.Utilities.Services;

namespace CYTANIX.BS.Dev.Services
{
    /// <summary>
    ///  地图服务
    /// </summary>
    public class MapService(IConfigurationBuilderProvider configurationBuilderService, ILogger<MapService> logger, IHttpContextAccessor accessor, IConfiguration config, ICache cache, IHttpClientFactory httpClientFactory)
         : IService
    {
        private readonly ILogger<MapService> _logger = logger;
        private IConfiguration _configDev;
        private readonly ICache _cache = cache;
        private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
        public readonly IConfigurationBuilderProvider _configurationBuilderService = configurationBuilderService;
        private readonly IHttpContextAccessor _accessor = accessor;
        /// <summary>
        /// Public and overwritten by every SetAk call; MapSearchService may then replace it with
        /// the caller's coord, and its Set methods compare it against "gcj02", "wgs84" and "bd09".
        /// </summary>
        public string _coordType = "gcj02";//经过火星重加密的坐标（国测局坐标）、GPS坐标（WGS84坐标）、百度米坐标（bd09mc）、百度经纬度坐标（bd09ll），天地图坐标，高德地图坐标（gcj02），mapbar地图坐标，51地图坐标

        /// <summary>
        /// 通过ownerId与sysId获取地图服务商及ak
        /// </summary>
        /// <exception cref="BizException">服务商或ak未配置</exception>
        public void SetAk(ref string provider, out string ak, string ownerId, string sysId)
        {
            // The first load has no provider and is used to read providers:map:provider; once a
            // provider is found, the configuration is loaded again for it so the later keys come
            // from that provider.
            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, null);
            if (string.IsNullOrEmpty(provider))
            {
                provider = _configDev.GetValue<string>("providers:map:provider");
                _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, provider);
            }
            // Read after the reload, so the provider's own configuration supplies coord; an unset
            // key leaves it null.
            _coordType = _configDev.GetValue<string>("providers:map:coord");
            // The literal "undefined" is treated as no sysId, so only the provider-wide ak is
            // used.
            if (sysId == "undefined")
            {
                sysId = "";
            }
            // The provider must be resolved by now; if configuration still has none, the call
            // fails here before any ak lookup.
            if (string.IsNullOrEmpty(provider))
            {
                provider = _configDev.GetValue<string>("providers:map:provider");
                if (string.IsNullOrEmpty(provider))
                {
                    throw new BizException(ErrorCodeConst.DEV_BAI_DU_55007.ErrorCode, $"【{string.Format("providers:map:provider", provider)}】未配置");
                }
            }

            ak = "";
            // A system-specific key is tried first, then the provider-wide one; for example sysId
            // "12" with provider "baidu" reads dev:baidu:map:ak12, then dev:baidu:map:ak.
            if (!string.IsNullOrEmpty(sysId))
            {
                ak = _configDev.GetValue<string>($"dev:{provider}:map:ak{sysId}");
            }
            if (string.IsNullOrEmpty(ak))
            {
                ak = _configDev.GetValue<string>($"dev:{provider}:map:ak");
            }
            if (string.IsNullOrEmpty(ak))
            {
                throw new BizException(ErrorCodeConst.DEV_BAI_DU_55007.ErrorCode, $"【{string.Format("dev:{0}:map:ak", provider)}】未配置");
            }
        }
    }
}
