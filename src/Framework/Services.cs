/*
 * Runtime services. ConfigurationBuilderProvider builds layered per-tenant configuration from JSON
 * files and loads middleware mappings. MemoryCacheService and DataResultCache wrap IMemoryCache,
 * DesService encrypts with keys from the tenant's app-auth configuration, and LogConsole prints
 * tagged lines. ConfigurationBuilderProvider holds no state: it builds a new IConfiguration and
 * reads the files again on each call from DesService and Base64Service.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Abstractions.Interfaces;
using System.Security.Cryptography;
using System.Text;

namespace CYTANIX.PF.Utilities.Services
{
    /// <summary>
    /// 租户配置：按 owner、system 与服务商分层的 JSON 文件
    /// </summary>
    public interface IConfigurationBuilderProvider
    {
        IConfiguration GetConfigurationDevProvider(string ownerId, string sysId, string basePath, IHttpContextAccessor accessor, string provider);

        IConfiguration GetConfigurationAppAuthSecurity(string ownerId, string sysId, string basePath, string provider);

        MiddlewareConfig<T> GetConfigurationMiddleware<T>(string ownerId, string sysId, string mkey, string resField);
    }

    public class ConfigurationBuilderProvider : IConfigurationBuilderProvider
    {
        /// <summary>
        /// {folder}/{name}.json、{folder}/{name}_{provider}.json，再依次为 {ownerId}/ 与 {ownerId}/{sysId}/ 下的同名文件；后者覆盖前者，缺失的跳过
        /// </summary>
        private static IConfiguration Build(string folder, string name, string ownerId, string sysId, string provider)
        {
            var builder = new ConfigurationBuilder();
            var folders = new List<string> { folder };
            // sysId counts only when ownerId is set, so a sysId on its own adds no layer.
            if (!string.IsNullOrEmpty(ownerId))
            {
                folders.Add(Path.Combine(folder, ownerId));
                if (!string.IsNullOrEmpty(sysId))
                {
                    folders.Add(Path.Combine(folder, ownerId, sysId));
                }
            }
            foreach (var dir in folders)
            {
                // With reloadOnChange false, the built configuration is a snapshot, and file edits
                // show up only in configuration built by a later call.
                builder.AddJsonFile(Path.Combine(dir, name + ".json"), true, false);
                if (!string.IsNullOrEmpty(provider))
                {
                    builder.AddJsonFile(Path.Combine(dir, name + "_" + provider + ".json"), true, false);
                }
            }
            return builder.Build();
        }

        public IConfiguration GetConfigurationDevProvider(string ownerId, string sysId, string basePath, IHttpContextAccessor accessor, string provider)
        {
            // Example: with basePath null and owner o1, the layers are dev.json under {content
            // root}/Config/Dev and under Config/Dev/o1, plus dev_{provider}.json in each when a
            // provider is given.
            return Build(Path.Combine(PhyPathUtil.ConvertVirToPhyPath(basePath ?? "~/Config"), "Dev"), "dev", ownerId, sysId, provider);
        }

        public IConfiguration GetConfigurationAppAuthSecurity(string ownerId, string sysId, string basePath, string provider)
        {
            return Build(Path.Combine(PhyPathUtil.ConvertVirToPhyPath(basePath ?? "~/Config"), "AppAuth"), "appauth", ownerId, sysId, provider);
        }

        public MiddlewareConfig<T> GetConfigurationMiddleware<T>(string ownerId, string sysId, string mkey, string resField)
        {
            var path = $"~/Config/Middleware/{ownerId}/middleware_{mkey}.json";
            var config = new MiddlewareConfig<T>();
            if (!FileUtil.ExistsFilesByVirPath(path))
            {
                // A missing file yields a config whose Request and Response are both null.
                return config;
            }
            var jo = JObject.Parse(FileUtil.ReadFileAndContentByVirUrl(path, "UTF8"));
            if (jo["Request"] is JObject request)
            {
                config.Request = new MiddlewareRequest
                {
                    Body = ToPlain(request["Body"]) as Dictionary<string, object> ?? new Dictionary<string, object>(),
                    Fixed = ToPlain(request["Fixed"]) as Dictionary<string, object>
                };
            }
            // Response holds one entry per resField, e.g. {"Response":{"list":{...}}} with
            // resField "list"; an unknown resField leaves Response null.
            config.Response = jo["Response"]?[resField]?.ToObject<MiddlewareResponse>();
            return config;
        }

        /// <summary>
        /// Turns JSON into plain .NET values that DictionaryUtil can walk: objects become
        /// Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, scalars their value (long,
        /// double, string, bool or null), and a missing token null.
        /// </summary>
        private static object ToPlain(JToken token)
        {
            return token switch
            {
                JObject o => o.Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value)),
                JArray a => a.Select(ToPlain).ToList(),
                JValue v => v.Value,
                _ => null
            };
        }
    }

    public class MemoryCacheService(IMemoryCache memoryCache) : ICache
    {
        public T Get<T>(string key)
        {
            // Returns default(T) both for a missing key and for a value stored as another type.
            return memoryCache.TryGetValue(key, out var value) && value is T t ? t : default;
        }

        public void Set<T>(string key, T value, DateTime expire, bool sliding = false)
        {
            if (sliding)
            {
                // The absolute expire becomes a window measured from now, so an expire 30 minutes
                // ahead keeps the entry while it is read at least every 30 minutes. An expire at
                // or before now gives a non-positive span, which MemoryCacheEntryOptions rejects
                // with an exception.
                memoryCache.Set(key, value, new MemoryCacheEntryOptions { SlidingExpiration = expire - DateTime.Now });
            }
            else
            {
                // DateTimeOffset reads expire by its Kind: Local and Unspecified times use the
                // machine's offset, and UTC times use zero.
                memoryCache.Set(key, value, new DateTimeOffset(expire));
            }
        }

        public void Remove(string key)
        {
            memoryCache.Remove(key);
        }
    }

    /// <summary>
    /// 以 JSON 保存，每次取出的都是新副本
    /// </summary>
    public class DataResultCache(IMemoryCache memoryCache) : IDataResultCache
    {
        public T Get<T>(string key)
        {
            // A missing key, or one holding a non-string, gives default(T). T may differ from the
            // stored type as long as the JSON fits it.
            return memoryCache.TryGetValue(key, out string json) ? JsonUtil.Deserialize<T>(json) : default;
        }

        public void Set<T>(string key, T value, DateTimeOffset expire)
        {
            // Serialized with JsonUtil defaults, which keep C# property names and include null
            // members.
            memoryCache.Set(key, JsonUtil.Serialize(value), expire);
        }
    }

    /// <summary>
    /// 传输加密（租户 app-auth 配置的 DES 密钥与向量）及校验码
    /// </summary>
    public class DesService(IConfigurationBuilderProvider configurationBuilderService)
    {
        public string EncryptDefault(string ownerId, string sysId, string text)
        {
            // Uses the owner and system app-auth layers, with no provider file.
            var config = configurationBuilderService.GetConfigurationAppAuthSecurity(ownerId, sysId, "~/Config", null);
            using var des = DES.Create();
            // DES needs exactly 8 key bytes, so the first 8 UTF-8 bytes of the configured string
            // are used; e.g. "abcdefghij" gives "abcdefgh". A shorter string leaves fewer bytes,
            // and the Key setter throws. The IV follows the same rule.
            des.Key = Encoding.UTF8.GetBytes(config.GetValue<string>("transmission:securityKey")).Take(8).ToArray();
            des.IV = Encoding.UTF8.GetBytes(config.GetValue<string>("transmission:securityVI")).Take(8).ToArray();
            var data = Encoding.UTF8.GetBytes(text);
            // DES.Create defaults to CBC with PKCS7 padding, so the ciphertext is padded to a
            // multiple of 8 bytes before Base64 encoding.
            return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
        }

        public Task<ResultDetail<string>> VerifyGuidAsync(string ownerId, string sysId, string guid, bool remove, bool required)
        {
            // Completes synchronously. Data echoes the input, and Success turns false with error
            // 56001 only when guid is empty or cannot be parsed as a GUID.
            var result = new ResultDetail<string> { Success = true, Data = guid };
            if (string.IsNullOrEmpty(guid) || !Guid.TryParse(guid, out _))
            {
                result.Success = false;
                result.Error = new Error { ErrorCode = 56001, ErrorText = $"校验码【{guid}】无效" };
            }
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// 运行日志输出
    /// </summary>
    public abstract class LogConsoleAbstract
    {
        public abstract void Write(PFGlobalParameter pgp, string message);
    }

    public class LogConsole : LogConsoleAbstract
    {
        public override void Write(PFGlobalParameter pgp, string message)
        {
            // Example output: 【RunLogic】【o1/s1/m1】started.
            Console.WriteLine($"【{pgp.FromOpRmt}】【{pgp.OwnerId}/{pgp.SysId}/{pgp.ModuleKey}】{message}");
        }
    }
}
