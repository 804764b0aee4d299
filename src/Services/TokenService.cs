/*
 * Gets a Baidu AI access token for an owner and system. A cached token is returned when one is
 * present. Otherwise the per-owner "baidu" configuration is loaded, the client credentials are
 * posted as a form to the configured token endpoint, and the reply's token is cached until shortly
 * before the lifetime Baidu reports.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using CYTANIX.PF.Abstractions.Consts;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Abstractions.Exceptions;
using CYTANIX.PF.Abstractions.Interfaces;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Text.Json;
using static Microsoft.Extensions.Configuration.ConfigurationBinder;
using DateTimePFUtil = CYTANIX.Abstractions.Utilities.DateTimePFUtil;

namespace CYTANIX.BS.Dev.Services
{
    /// <summary>
    /// 权限认证服务
    /// </summary>
    public class TokenService : IService
    {
        private readonly ILogger<TokenService> _logger;

        /// <summary>
        /// Replaced on every cache miss, so it holds the configuration of the most recent owner and
        /// system that needed a fresh token.
        /// </summary>
        private IConfiguration _configDev;

        public readonly IHttpContextAccessor _accessor;
        private readonly ICache _cache;

        public readonly IConfigurationBuilderProvider _configurationBuilderService;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="configurationBuilderService"></param>
        /// <param name="logger"></param>
        /// <param name="config"></param>
        /// <param name="accessor"></param>
        /// <param name="cache"></param>
        public TokenService(
            IConfigurationBuilderProvider configurationBuilderService,
            ILogger<TokenService> logger,
            IConfiguration config,
            IHttpContextAccessor accessor,
            ICache cache)
        {
            _logger = logger;
            _accessor = accessor;
            _cache = cache;

            _configurationBuilderService = configurationBuilderService;

        }

        /// <summary>
        /// 获取百度ai token
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        public TokenResponsePF BaiduToken(string ownerId, string sysId)
        {

            // Each owner and system has its own key, as each may have its own credentials.
            string cacheKey = $"baidu.ai.token.cache:{ownerId}:{sysId}";

            // A hit returns at once, so configuration is not loaded and no HTTP request is made.
            var token = _cache.Get<TokenResponsePF>(cacheKey);
            if(token != null)
            {
                return token;
            }

            // Configuration is resolved only after a miss, for the requested owner and system,
            // under the "baidu" section.
            _configDev = _configurationBuilderService.GetConfigurationDevProvider(ownerId, sysId, null, _accessor, "baidu");

            // The root value fills the "{root}" placeholder in the token URL template read on the
            // next line.
            string root = _configDev.GetValue<string>("dev:baidu:ai:root");
            // 百度 访问 token
            string accessToken = _configDev.GetValue<string>("dev:baidu:ai:accessToken").Replace("{root}", root);
            // 百度 apiKey
            string apiKey = _configDev.GetValue<string>("dev:baidu:ai:apiKey");
            // 百度 secretKey
            string secretKey = _configDev.GetValue<string>("dev:baidu:ai:secretKey");
            // 百度 grantType
            string grantType = _configDev.GetValue<string>("dev:baidu:ai:grantType");

            using HttpClient client = new HttpClient();

            //参数设置
            List<KeyValuePair<string, string>> paramsList = new List<KeyValuePair<string, string>>();
            // Credentials are sent as a form-encoded body using the field names grant_type,
            // client_id and client_secret.
            paramsList.Add(new KeyValuePair<string, string>("grant_type", grantType));
            paramsList.Add(new KeyValuePair<string, string>("client_id", apiKey));
            paramsList.Add(new KeyValuePair<string, string>("client_secret", secretKey));

            // The call blocks on Result for both the POST and the body read. The reply must carry
            // access_token and expires_in, or the indexing below throws KeyNotFoundException.
            var resultToken = JsonUtil.Deserialize<Dictionary<string, object>>(client.PostAsync(accessToken, new FormUrlEncodedContent(paramsList)).Result.Content.ReadAsStringAsync().Result);

            // Before returning, the token is cached until 50 seconds before the reported expiry.
            // For example, expires_in 2592000 keeps it for 2591950 seconds, so a token near its
            // end is not served from cache.
            token = new TokenResponsePF
            {
                AccessToken = resultToken["access_token"].ToString(),
                ExpiresIn = Convert.ToInt32(resultToken["expires_in"]),
            };

            //百度token按有效期缓存
            _cache.Set<TokenResponsePF>(cacheKey, token, DateTimePFUtil.Now().AddSeconds(Convert.ToInt32(token.ExpiresIn) - 50), false);

            // A freshly fetched token and a cached one have the same shape, so callers cannot tell
            // which path supplied it.
            return token;
        }
    }
}
