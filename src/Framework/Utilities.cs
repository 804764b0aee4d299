/*
 * Static helpers used across the services: JSON in two libraries, virtual-to-physical path mapping
 * that every file helper and config lookup goes through, request parameters and client IP,
 * environment and command-line flags, distance and Chinese map coordinate conversion, placeholder
 * filling and URL building, JSON-path mapping of middleware responses, timestamps and MD5. The
 * settable PhyPathUtil.ContentRoot and EnvPFUtil.EnvironmentName are process-wide state. Set them
 * at startup, before the first path is converted or the environment is checked.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Abstractions.Enums;
using System.Text;

namespace CYTANIX.PF.Utilities
{
    /// <summary>
    /// Newtonsoft JSON
    /// </summary>
    public static class JsonUtil
    {
        /// <summary>
        /// The defaults keep C# property names, compact output, null members and non-ASCII text
        /// such as Chinese as it is. A property that would loop back to an object already being
        /// written is skipped instead of throwing.
        /// </summary>
        public static string Serialize(object value, bool camelCase = false, bool isFormat = false, bool ignoreNull = false, bool escapeNonAscii = false)
        {
            var settings = new JsonSerializerSettings
            {
                ContractResolver = camelCase ? new CamelCasePropertyNamesContractResolver() : new DefaultContractResolver(),
                Formatting = isFormat ? Formatting.Indented : Formatting.None,
                NullValueHandling = ignoreNull ? NullValueHandling.Ignore : NullValueHandling.Include,
                StringEscapeHandling = escapeNonAscii ? StringEscapeHandling.EscapeNonAscii : StringEscapeHandling.Default,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
            return JsonConvert.SerializeObject(value, settings);
        }

        public static T Deserialize<T>(string json)
        {
            // Newtonsoft matches JSON names to properties case-insensitively by default.
            return JsonConvert.DeserializeObject<T>(json);
        }
    }

    /// <summary>
    /// System.Text.Json
    /// </summary>
    public static class JsonUtilText
    {
        public static string Serialize(object value, bool camelCase = false, bool ignoreNull = false, bool isFormat = false)
        {
            // Serializes by the runtime type so a derived object's own properties are written.
            // Here ignoreNull comes before isFormat, the reverse of JsonUtil.Serialize. Relaxed
            // escaping leaves non-ASCII and HTML characters unescaped.
            return System.Text.Json.JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), new System.Text.Json.JsonSerializerOptions
            {
                PropertyNamingPolicy = camelCase ? System.Text.Json.JsonNamingPolicy.CamelCase : null,
                DefaultIgnoreCondition = ignoreNull ? System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull : System.Text.Json.Serialization.JsonIgnoreCondition.Never,
                WriteIndented = isFormat,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }

        public static T Deserialize<T>(string json)
        {
            // Case-insensitive names let PascalCase classes read camelCase JSON.
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
    }

    /// <summary>
    /// 虚拟路径（~/）按程序内容根目录转换为物理路径
    /// </summary>
    public static class PhyPathUtil
    {
        /// <summary>
        /// Taken from the working directory when the type is first used; set it before converting
        /// paths if the content root is elsewhere.
        /// </summary>
        public static string ContentRoot { get; set; } = Directory.GetCurrentDirectory();

        public static string ConvertVirToPhyPath(string virPath)
        {
            // Only the ~/ prefix is mapped, e.g. "~/Config/Dev" becomes {ContentRoot}/Config/Dev;
            // relative and absolute paths come back unchanged, and null throws.
            if (virPath.StartsWith("~/"))
            {
                return Path.Combine(ContentRoot, virPath.Substring(2));
            }
            return virPath;
        }
    }

    public static class FileUtil
    {
        private static Encoding GetEncoding(string encoding)
        {
            // null, empty, "UTF8" or "utf-8" give UTF-8 without a byte-order mark; other names go
            // to Encoding.GetEncoding.
            return string.IsNullOrEmpty(encoding) || encoding.Replace("-", "").ToUpper() == "UTF8" ? new UTF8Encoding(false) : Encoding.GetEncoding(encoding);
        }

        public static void CreateFileAndContent(string path, string content, bool overwrite = true, string encoding = "UTF8")
        {
            var phyPath = PhyPathUtil.ConvertVirToPhyPath(path);
            // The parent folder is created first, so a file can be written under folders that do
            // not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(phyPath));
            // With overwrite false, an existing file is left untouched; the async variant keeps
            // the same rule.
            if (overwrite || !File.Exists(phyPath))
            {
                File.WriteAllText(phyPath, content, GetEncoding(encoding));
            }
        }

        public static Task CreateFileAndContentAsync(string path, string content, bool overwrite = true, string encoding = "UTF8")
        {
            var phyPath = PhyPathUtil.ConvertVirToPhyPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(phyPath));
            if (!overwrite && File.Exists(phyPath))
            {
                return Task.CompletedTask;
            }
            return File.WriteAllTextAsync(phyPath, content, GetEncoding(encoding));
        }

        public static string ReadFileAndContentByVirUrl(string virPath, string encoding = "UTF8")
        {
            return File.ReadAllText(PhyPathUtil.ConvertVirToPhyPath(virPath), GetEncoding(encoding));
        }

        public static bool ExistsFilesByVirPath(string virPath)
        {
            return File.Exists(PhyPathUtil.ConvertVirToPhyPath(virPath));
        }

        public static void CreateDirectoryByVirDir(string virDir)
        {
            Directory.CreateDirectory(PhyPathUtil.ConvertVirToPhyPath(virDir));
        }

        public static void DeleteFilesByVirPath(string virPath)
        {
            // File.Delete does not throw when the file is already gone.
            File.Delete(PhyPathUtil.ConvertVirToPhyPath(virPath));
        }
    }

    /// <summary>
    /// 请求参数：查询串，以及有表单内容时的表单
    /// </summary>
    public static class RequestPFUtil
    {
        /// <summary>
        /// Query pairs come first and form pairs after, and the form is read only when the body has
        /// a form content type. A key with several values yields them comma-joined, e.g.
        /// a=1&amp;a=2 gives "1,2".
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Pairs(HttpContext context)
        {
            foreach (var q in context.Request.Query)
            {
                yield return new KeyValuePair<string, string>(q.Key, q.Value.ToString());
            }
            if (context.Request.HasFormContentType)
            {
                foreach (var f in context.Request.Form)
                {
                    yield return new KeyValuePair<string, string>(f.Key, f.Value.ToString());
                }
            }
        }

        public static Dictionary<string, string> ConvertHTByReqFormOrParamsS(HttpContext context)
        {
            var result = new Dictionary<string, string>();
            foreach (var p in Pairs(context))
            {
                // Later pairs overwrite earlier ones, so a form field wins over a query parameter
                // with the same key.
                result[p.Key] = p.Value;
            }
            return result;
        }

        public static Dictionary<string, object> ConvertHTByReqFormOrParamsD(HttpContext context)
        {
            var result = new Dictionary<string, object>();
            foreach (var p in Pairs(context))
            {
                // Values stay strings boxed as object, which fits the values argument of
                // DictionaryUtil.SetConvertDictionaryReplaceValue.
                result[p.Key] = p.Value;
            }
            return result;
        }

        public static string GetUrlOrFormParamValueByName(string name, HttpContext context)
        {
            // Builds the full dictionary for each lookup. The name must match case exactly, and an
            // absent name returns null.
            ConvertHTByReqFormOrParamsS(context).TryGetValue(name, out var value);
            return value;
        }
    }

    public static class HttpContextUtil
    {
        /// <summary>
        /// 客户端IP，forwarded 为 true 时先取 X-Forwarded-For
        /// </summary>
        public static string GetClientUserIp(HttpContext context, bool forwarded)
        {
            if (forwarded)
            {
                var header = context.Request.Headers["X-Forwarded-For"].ToString();
                if (!string.IsNullOrEmpty(header))
                {
                    // Takes the first entry of the comma-separated list, e.g. "client, proxy1"
                    // gives "client"; the header is used as sent.
                    return header.Split(',')[0].Trim();
                }
            }
            // Falls back to the connection's remote address, or an empty string when none is
            // known.
            return context.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
        }
    }

    public static class EnvPFUtil
    {
        public static string EnvironmentName { get; set; } = "Production";

        public static bool IsProduction()
        {
            // Exact, case-sensitive comparison; until EnvironmentName is set, the process counts
            // as production.
            return EnvironmentName == "Production";
        }
    }

    /// <summary>
    /// 命令行参数 --console MODE
    /// </summary>
    public static class AppArgsUtil
    {
        public static string GetConsoleMode()
        {
            var args = Environment.GetCommandLineArgs();
            var i = Array.IndexOf(args, "--console");
            // e.g. the arguments "--console worker" give "worker"; a missing flag, or a flag with
            // nothing after it, gives null.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }

    public static class ValidateUtil
    {
        public static bool ValidateExistsValue(object value)
        {
            // Whitespace and zero count as present; only null or an empty ToString() counts as
            // absent.
            return value != null && !string.IsNullOrEmpty(value.ToString());
        }
    }

    public static class GisUtil
    {
        /// <summary>
        /// 两点间的大圆距离（米）
        /// </summary>
        public static double DistanceByLonAndLat(double lng1, double lat1, double lng2, double lat2)
        {
            // Haversine formula on a sphere of radius 6378137 m, with inputs in degrees. e.g. one
            // degree of longitude along the equator gives 2R·asin(sin 0.5°) = R·π/180 ≈ 111319 m.
            const double R = 6378137.0;
            double rad(double d) => d * Math.PI / 180.0;
            var a = Math.Pow(Math.Sin(rad(lat2 - lat1) / 2), 2) + Math.Cos(rad(lat1)) * Math.Cos(rad(lat2)) * Math.Pow(Math.Sin(rad(lng2 - lng1) / 2), 2);
            return 2 * R * Math.Asin(Math.Sqrt(a));
        }
    }

    /// <summary>
    /// GCJ-02 / BD-09 / WGS-84 坐标转换
    /// </summary>
    public static class PositionMapUtil
    {
        private const double XPi = Math.PI * 3000.0 / 180.0;
        private const double A = 6378245.0;
        private const double Ee = 0.00669342162296594323;

        public static LngLat ConvertLngLat(CoordinateType type, double lng, double lat)
        {
            switch (type)
            {
                case CoordinateType.gcj02:
                case CoordinateType.GCJ02:
                case CoordinateType.BD09ToGCJ02:
                    return Bd09ToGcj02(lng, lat);
                case CoordinateType.bd09_wgs84:
                case CoordinateType.WGS84:
                case CoordinateType.BD09ToWGS84:
                    // Two steps: remove the BD-09 shift first, then invert the GCJ-02 shift.
                    var gcj = Bd09ToGcj02(lng, lat);
                    return Gcj02ToWgs84(gcj.Lng, gcj.Lat);
                case CoordinateType.bd09:
                case CoordinateType.GCJ02ToBD09:
                    return Gcj02ToBd09(lng, lat);
                default:
                    // Any value not listed above, including wgs84 and GCJ02ToWGS84, is treated as
                    // GCJ-02 to WGS-84.
                    return Gcj02ToWgs84(lng, lat);
            }
        }

        private static LngLat Bd09ToGcj02(double lng, double lat)
        {
            // Subtracts the fixed offset and then corrects radius and angle in polar form;
            // Gcj02ToBd09 applies the same steps in reverse order with opposite signs.
            double x = lng - 0.0065, y = lat - 0.006;
            double z = Math.Sqrt(x * x + y * y) - 0.00002 * Math.Sin(y * XPi);
            double theta = Math.Atan2(y, x) - 0.000003 * Math.Cos(x * XPi);
            return new LngLat { Lng = z * Math.Cos(theta), Lat = z * Math.Sin(theta) };
        }

        private static LngLat Gcj02ToBd09(double lng, double lat)
        {
            double z = Math.Sqrt(lng * lng + lat * lat) + 0.00002 * Math.Sin(lat * XPi);
            double theta = Math.Atan2(lat, lng) + 0.000003 * Math.Cos(lng * XPi);
            return new LngLat { Lng = z * Math.Cos(theta) + 0.0065, Lat = z * Math.Sin(theta) + 0.006 };
        }

        private static LngLat Wgs84ToGcj02(double lng, double lat)
        {
            // The offsets are computed on coordinates shifted by 105 and 35 degrees. The next
            // lines scale them into degree offsets with latitude-dependent factors built from A
            // and Ee, so the shift varies with position.
            double dLat = TransformLat(lng - 105.0, lat - 35.0);
            double dLng = TransformLng(lng - 105.0, lat - 35.0);
            double radLat = lat / 180.0 * Math.PI;
            double magic = 1 - Ee * Math.Sin(radLat) * Math.Sin(radLat);
            double sqrtMagic = Math.Sqrt(magic);
            dLat = dLat * 180.0 / (A * (1 - Ee) / (magic * sqrtMagic) * Math.PI);
            dLng = dLng * 180.0 / (A / sqrtMagic * Math.Cos(radLat) * Math.PI);
            return new LngLat { Lng = lng + dLng, Lat = lat + dLat };
        }

        /// <summary>
        /// WGS-84 由 GCJ-02 迭代求逆
        /// </summary>
        private static LngLat Gcj02ToWgs84(double lng, double lat)
        {
            var wgs = new LngLat { Lng = lng, Lat = lat };
            // Fixed-point iteration: each pass runs the forward transform on the current guess and
            // subtracts its error from the target GCJ-02 point. There is no convergence test, so
            // all 10 passes always run.
            for (int i = 0; i < 10; i++)
            {
                var g = Wgs84ToGcj02(wgs.Lng, wgs.Lat);
                wgs.Lng -= g.Lng - lng;
                wgs.Lat -= g.Lat - lat;
            }
            return wgs;
        }

        private static double TransformLat(double x, double y)
        {
            double ret = -100.0 + 2.0 * x + 3.0 * y + 0.2 * y * y + 0.1 * x * y + 0.2 * Math.Sqrt(Math.Abs(x));
            ret += (20.0 * Math.Sin(6.0 * x * Math.PI) + 20.0 * Math.Sin(2.0 * x * Math.PI)) * 2.0 / 3.0;
            ret += (20.0 * Math.Sin(y * Math.PI) + 40.0 * Math.Sin(y / 3.0 * Math.PI)) * 2.0 / 3.0;
            ret += (160.0 * Math.Sin(y / 12.0 * Math.PI) + 320 * Math.Sin(y * Math.PI / 30.0)) * 2.0 / 3.0;
            return ret;
        }

        private static double TransformLng(double x, double y)
        {
            double ret = 300.0 + x + 2.0 * y + 0.1 * x * x + 0.1 * x * y + 0.1 * Math.Sqrt(Math.Abs(x));
            ret += (20.0 * Math.Sin(6.0 * x * Math.PI) + 20.0 * Math.Sin(2.0 * x * Math.PI)) * 2.0 / 3.0;
            ret += (20.0 * Math.Sin(x * Math.PI) + 40.0 * Math.Sin(x / 3.0 * Math.PI)) * 2.0 / 3.0;
            ret += (150.0 * Math.Sin(x / 12.0 * Math.PI) + 300.0 * Math.Sin(x / 30.0 * Math.PI)) * 2.0 / 3.0;
            return ret;
        }
    }

    public static class DictionaryUtil
    {
        /// <summary>
        /// 把值里的 {name} 占位符换成 values 的值；整值为占位符而 values 无此值时移除该项
        /// </summary>
        public static void SetConvertDictionaryReplaceValue(ref Dictionary<string, object> body, Dictionary<string, object> values)
        {
            // Loops over a copy of the keys so entries can be replaced or removed during the loop.
            foreach (var key in body.Keys.ToList())
            {
                // Nested dictionaries are filled in place; lists and non-string values are left as
                // they are.
                if (body[key] is Dictionary<string, object> nested)
                {
                    SetConvertDictionaryReplaceValue(ref nested, values);
                    continue;
                }
                if (body[key] is not string text || !text.Contains('{'))
                {
                    continue;
                }
                // A value that is exactly one placeholder takes the value itself, e.g. "{n}" with
                // n=5 gives the int 5 rather than "5". "{a}{b}" fails the single-brace test and
                // goes to the text path below.
                if (text.StartsWith('{') && text.EndsWith('}') && text.IndexOf('{', 1) < 0)
                {
                    var name = text.Substring(1, text.Length - 2);
                    if (values.TryGetValue(name, out var whole) && ValidateUtil.ValidateExistsValue(whole))
                    {
                        body[key] = whole;
                    }
                    else
                    {
                        // A missing or empty value removes the key entirely rather than leaving an
                        // empty entry.
                        body.Remove(key);
                    }
                    continue;
                }
                foreach (var value in values)
                {
                    // Mixed text replaces each known placeholder, e.g. "q={city}&p={x}" with
                    // city=Beijing gives "q=Beijing&p={x}". Unknown placeholders stay, and a null
                    // value erases its placeholder.
                    text = text.Replace("{" + value.Key + "}", value.Value?.ToString());
                }
                body[key] = text;
            }
        }

        public static string ConvertDictionaryToUrlParams(Dictionary<string, object> dictionary, string url)
        {
            if (dictionary == null || dictionary.Count == 0)
            {
                return url;
            }
            // Values are percent-escaped but keys are not, and a null value gives "key=".
            var query = string.Join("&", dictionary.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value?.ToString() ?? "")));
            // e.g. "/api?v=1" with {q: "a b"} gives "/api?v=1&q=a%20b"; a null or empty dictionary
            // returns url unchanged.
            return url + (url.Contains('?') ? "&" : "?") + query;
        }
    }

    public static class JTokenUtil
    {
        /// <summary>
        /// 按中间件响应映射取列表、字段与总数
        /// </summary>
        public static IEnumerable<T> ConvertTokenToToken<T>(JToken data, MiddlewareResponse response, ref PagIng pagIng)
        {
            if (response == null)
            {
                // Without a mapping, the whole payload becomes the single item.
                return [data.ToObject<T>()];
            }
            if (!string.IsNullOrEmpty(response.TotalCount))
            {
                // pagIng must be non-null here; a path that matches nothing gives 0.
                pagIng.TotalCount = data.SelectToken(response.TotalCount)?.Value<int>() ?? 0;
            }
            var list = new List<T>();
            // An empty List path means data itself is the array; a path to anything other than an
            // array yields an empty list.
            var items = string.IsNullOrEmpty(response.List) ? data : data.SelectToken(response.List);
            foreach (var item in items as JArray ?? new JArray())
            {
                if (response.Fields == null)
                {
                    // T must be a type a JToken can be cast to, such as JToken, JObject or object;
                    // otherwise this cast throws.
                    list.Add((T)(object)item);
                    continue;
                }
                var mapped = new JObject();
                foreach (var field in response.Fields)
                {
                    // Example: Fields {"name":"n","lat":"loc.lat"} on item
                    // {"n":"A","loc":{"lat":1}} gives {"name":"A","lat":1}. List and TotalCount
                    // paths such as "result.rows" and "result.total" resolve the same way.
                    mapped[field.Key] = item.SelectToken(field.Value)?.DeepClone();
                }
                list.Add((T)(object)mapped);
            }
            return list;
        }
    }
}

namespace CYTANIX.Abstractions.Utilities
{
    public static class DateTimePFUtil
    {
        public static DateTime Now()
        {
            return DateTime.Now;
        }

        public static long ToTimestampSecond(DateTime time)
        {
            // Local and Unspecified times use the machine's offset and UTC times use zero, giving
            // whole seconds since the Unix epoch.
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }

        public static long DateTimeToUnixTime(DateTime time)
        {
            // Gives the same result as ToTimestampSecond.
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }
    }
}

namespace CYTANIX.PF.Utilities.Helpers.Utilities
{
    public static class DateTimeUtil
    {
        public static DateTimeOffset GetDateTimeOffset(int seconds)
        {
            // e.g. 7200 gives an offset two hours ahead, which suits the expire argument of
            // DataResultCache.Set.
            return DateTimeOffset.Now.AddSeconds(seconds);
        }
    }
}

namespace CYTANIX.PF.Abstractions.Securitys
{
    public static class MD5
    {
        public static string MD5Encrypt(string text, bool upper = true)
        {
            // Gives 32 hex characters, uppercase unless upper is false; null is hashed as an empty
            // string.
            var hex = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text ?? "")));
            return upper ? hex : hex.ToLower();
        }
    }
}

namespace CYTANIX.PF.Abstractions.Extentions
{
    public static class StringExtentions
    {
        public static string MD5Encrypt(this string text)
        {
            // Always returns uppercase hex.
            return CYTANIX.PF.Abstractions.Securitys.MD5.MD5Encrypt(text);
        }
    }
}
