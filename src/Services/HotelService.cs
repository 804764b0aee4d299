/*
 * Proxies hotel search requests to an external hotel API and mirrors that API's static data into
 * local files. QueryDataByParamsElong fills default dates and a radius into the caller's
 * parameters and merges them into two request templates. It signs the payload with MD5 using
 * per-owner credentials from configuration, calls the API, and maps the JSON reply through the
 * middleware response rules. DownElongStatic and DownElongHotelDetail read a list (a JSON file or
 * hotellist.xml) and download each missing item to disk, recording failed downloads as error_
 * files. DownElongHotelErrorDetail retries hotels that have an error_ file in the ~/DataElong root
 * and writes the outcome into ~/DataElongError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

using CYTANIX.Abstractions.Utilities;
using CYTANIX.PF.Abstractions.Consts;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Abstractions.Enums;
using CYTANIX.PF.Abstractions.Exceptions;
using CYTANIX.PF.Abstractions.Interfaces;
using CYTANIX.PF.Abstractions.Securitys;
using CYTANIX.PF.Utilities;
using CYTANIX.PF.Utilities.Services;

namespace CYTANIX.BS.Dev.Services
{
    public class HotelService : IService
    {
        private readonly ILogger<HotelService> _logger;
        private readonly IConfiguration _config;        
        public readonly IHttpContextAccessor _accessor;
        private readonly ICache _cache;
        public readonly IConfigurationBuilderProvider _configurationBuilderService;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly DesService _desRepository;
        public HotelService(
            IConfigurationBuilderProvider configurationBuilderService,
            DesService desRepository,
            ILogger<HotelService> logger,
            IHttpClientFactory httpClientFactory,
            IConfiguration config,
            IHttpContextAccessor accessor,
            ICache cache
        )
        {
            this._logger = logger;
            this._accessor = accessor;
            this._cache = cache;
            this._configurationBuilderService = configurationBuilderService;
            this._httpClientFactory = httpClientFactory;
            // _config is resolved once per instance with no owner or system arguments, so every
            // hotel:... key read in QueryDataByParamsElong comes from this one configuration.
            this._config = this._configurationBuilderService.GetConfigurationDevProvider(null, null, null, _accessor, null);
            this._desRepository = desRepository;            
        }
        public ResultPager<object> QueryDataByParamsElong(string ownerId, string sysId, string mkey, string resField, string rmt, PagIng pagIng, Dictionary<string, object> dictionaryUrl)
        {
            // A true _init value returns a successful, empty page 1 with TotalCount 0 and makes no
            // remote call at all.
            if (dictionaryUrl.ContainsKey("_init") && Convert.ToBoolean(dictionaryUrl["_init"]))
            {
                return new ResultPager<object>()
                {
                    Success = true,
                    Data = new List<object>(),
                    Paging = new PagIng() { PageIndex = 1, TotalCount = 0 }
                };
            }
            // Success stays false until the request and the mapping both finish; any exception
            // below propagates instead of returning this object.
            ResultPager<object> ret = new ResultPager<object>()
            {
                Success = false,
                Data = null,
            };
            // Missing or empty dates default to a one-night range: startDate is today and endDate
            // is the next day, both as yyyy-MM-dd. The defaults are written back into the caller's
            // dictionary, so they also reach the body merge below.
            if (!dictionaryUrl.ContainsKey("startDate") || string.IsNullOrEmpty(dictionaryUrl["startDate"].ToString()))
                dictionaryUrl["startDate"] = DateTimePFUtil.Now().ToString("yyyy-MM-dd");
            if (!dictionaryUrl.ContainsKey("endDate") || string.IsNullOrEmpty(dictionaryUrl["endDate"].ToString()))
                dictionaryUrl["endDate"] = DateTimePFUtil.Now().AddDays(1).ToString("yyyy-MM-dd");
            // A radius of 5000 is added only when a lng value is present and the caller sent no
            // radius key; an existing radius key is kept even if its value is empty.
            if(!dictionaryUrl.ContainsKey("radius") && dictionaryUrl.ContainsKey("lng") && ValidateUtil.ValidateExistsValue(dictionaryUrl["lng"]))
            {
                dictionaryUrl["radius"] = 5000;
            }
            //数据
            MiddlewareConfig<object> json = this._configurationBuilderService.GetConfigurationMiddleware<object>(ownerId, sysId, mkey, resField);
            // The middleware config must define a Request section, because its Body is the
            // template that the URL parameters are merged into.
            if (json.Request == null)
                throw new BizException(ErrorCodeConst.VALIDATE_NULL.ErrorCode, $"【Middleware/{ownerId}/middleware_{mkey}.json】里Request未设置");
            Dictionary<string, object> body = json.Request.Body;
            // body is passed by ref so the utility can fill it with values from dictionaryUrl; the
            // merged result is what the loop below copies.
            DictionaryUtil.SetConvertDictionaryReplaceValue(ref body, dictionaryUrl);
            // A second, fixed template for the owner supplies the payload that is actually sent.
            // Its $.data node is signed and URL-encoded, and its Request object receives the body
            // keys.
            string jsonConfig = FileUtil.ReadFileAndContentByVirUrl("~/Config/Middleware/" + ownerId + "/middleware_e-long-request.json", "UTF8");
            JToken jObject = JsonUtil.Deserialize<JToken>(jsonConfig).SelectToken("$.data");
            JObject jObjectBody = jObject.SelectToken("Request") as JObject;
            // Keys that already exist in the template's Request keep the template's value; only
            // new keys are added. A nested dictionary becomes a one-level JSON object, and every
            // value is stored as its ToString text.
            foreach (var key in body.Keys)
            {
                if (!jObjectBody.ContainsKey(key))
                {
                    if (body[key] is Dictionary<string, object>)
                    {
                        JObject jObjectD = new JObject();
                        Dictionary<string, object> dicD = body[key] as Dictionary<string, object>;
                        foreach (var keyD in dicD.Keys)
                        {
                            JValue jValueD = new JValue(dicD[keyD].ToString());
                            jObjectD.Add(keyD, jValueD);
                        }
                        jObjectBody.Add(key, jObjectD);
                    }
                    else
                    {
                        JValue jValue = new JValue(body[key].ToString());
                        jObjectBody.Add(key, jValue);
                    }
                }
            }
            // The timestamp is both signed and sent, so the same string must be used in both
            // places.
            string v_timestamp = DateTimePFUtil.DateTimeToUnixTime(DateTimePFUtil.Now()).ToString();
            // Each credential is looked up first under hotel:{ownerId}{sysId}: and, if that is
            // empty, under hotel:{ownerId}:. The ids are joined with no separator, so ownerId a
            // with sysId b reads hotel:ab:userId.
            string v_userId = this._config.GetValue<string>("hotel:" + ownerId + sysId + ":userId");
            if (string.IsNullOrEmpty(v_userId))
            {
                v_userId = this._config.GetValue<string>("hotel:" + ownerId + ":userId");
            }
            string v_appKey = this._config.GetValue<string>("hotel:" + ownerId + sysId + ":appKey");
            if (string.IsNullOrEmpty(v_appKey))
            {
                v_appKey = this._config.GetValue<string>("hotel:" + ownerId + ":appKey");
            }
            string v_secretKey = this._config.GetValue<string>("hotel:" + ownerId + sysId + ":secretKey");
            if (string.IsNullOrEmpty(v_secretKey))
            {
                v_secretKey = this._config.GetValue<string>("hotel:" + ownerId + ":secretKey");
            }
            string v_root = this._config.GetValue<string>("hotel:url:root");
            string v_url = this._config.GetValue<string>("hotel:url:basis");
            // jObjectBody is a child of jObject, so the keys added above are part of this
            // serialized data.
            string v_data = JsonUtil.Serialize(jObject, false, isFormat: true);
            // The signature is MD5(timestamp + MD5(data + appKey) + secretKey). The inner hash
            // covers exactly the string that is URL-encoded into {data}.
            string v_signature = MD5.MD5Encrypt(v_timestamp + MD5.MD5Encrypt(v_data + v_appKey, false) + v_secretKey, false);
            StringBuilder psb = new StringBuilder();
            // The Fixed parameters are appended to the basis URL first, so placeholders inside
            // them are also replaced by the substitutions on the next lines.
            v_url = DictionaryUtil.ConvertDictionaryToUrlParams(json.Request.Fixed, v_url);
            psb.Append(v_url);
            psb.Replace("{root}", v_root).Replace("{timestamp}", v_timestamp).Replace("{signature}", v_signature).Replace("{user_id}", v_userId).Replace("{data}", HttpUtility.UrlEncode(v_data));
            var httpClient = _httpClientFactory.CreateClient(HttpClientEnum.default_http_headers.ToString());
            // Blocks until the GET completes and parses the UTF-8 body as JSON.
            JToken dataJToken = JsonUtil.Deserialize<JToken>(Encoding.UTF8.GetString(httpClient.GetByteArrayAsync(psb.ToString()).Result));
            // An _ori key (with any value) returns the raw reply. Otherwise the middleware
            // Response mapping shapes the data and may update pagIng, which is passed by ref.
            if (dictionaryUrl.ContainsKey("_ori"))
            {
                ret.Data = dataJToken;
            }
            else
            {
                ret.Data = JTokenUtil.ConvertTokenToToken<object>(dataJToken, json.Response, ref pagIng);
            }
            // Paging is attached only when rmt or resField contains "page"; otherwise the caller
            // gets data with no paging information.
            if (rmt != null && rmt.Contains("page"))
            {
                ret.Paging = pagIng;
            }
            else if (resField.Contains("page"))
            {
                ret.Paging = pagIng;
            }
            ret.Success = true;
            return ret;
        }
        /// <summary>
        /// 查询静态文档
        /// </summary>
        public ResultPager<DataKeyValue> DownElongStatic()
        {
            // Each item's Path is the source URL and its Value is the virtual path to save to.
            ResultPager<DataKeyValue> ret = JsonUtilText.Deserialize<ResultPager<DataKeyValue>>(FileUtil.ReadFileAndContentByVirUrl("~/Config/Elong/static.json", "UTF8"));
            foreach (var item in ret.Data)
            {
                // Items with an empty Value, or whose file already exists, are skipped, so
                // repeated calls fetch only what is still missing.
                if (!string.IsNullOrEmpty(item.Value) && !FileUtil.ExistsFilesByVirPath(item.Value))
                {
                    // Each download runs as a background task, and the method returns the list
                    // without waiting, so files may still be written after the response is sent.
                    Task.Run(() =>
                    {
                        Console.WriteLine(item.Value + "===运行开始");
                        using (var httpClient = _httpClientFactory.CreateClient(HttpClientEnum.default_https_headers.ToString()))
                        {
                            string dataJToken = Encoding.UTF8.GetString(httpClient.GetByteArrayAsync(item.Path).Result);
                            FileUtil.CreateFileAndContent(item.Value, dataJToken, true, "UTF8");
                        }
                        Console.WriteLine(item.Value + "===运行结束");
                    });
                }
            }
            return ret;
        }
        public ResultPager<DataKeyValue> DownElongHotelDetail()
        {            
            // Loads the full hotel index; its Hotel nodes are walked in document order.
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(PhyPathUtil.ConvertVirToPhyPath("~/DataElong/hotellist.xml"));
            XmlNodeList xmlNodeList = xmldoc.SelectNodes("/HotelIndex/Hotels/Hotel");          
            // pageIndex comes from the query string or the form of the current request.
            string pageIndex = RequestPFUtil.GetUrlOrFormParamValueByName("pageIndex", _accessor.HttpContext);
            // The folder name is the pageIndex padded with zeros; for a positive index it becomes
            // index*1000. For example, pageIndex 3 gives folder "3000", and index 0 or no index
            // gives "000000000".
            string pageNameIndex = (pageIndex ?? string.Empty).PadRight(9, '0');
            int pageIndexConverted = 0;
            if (!string.IsNullOrEmpty(pageIndex))
            {
                pageIndexConverted = Convert.ToInt32(pageIndex);
            }
            if (pageIndexConverted > 0)
            {
                pageNameIndex = (pageIndexConverted * 1000).ToString();
            }
            // The loop starts at node index pageIndexConverted itself, not pageIndex*1000, and
            // stops at the first i where i % 50000 == 49999. For example, starting from 0 it
            // handles nodes 0 to 49998, and starting from 3 it handles nodes 3 to 49998.
            for (int i = pageIndexConverted; i < xmlNodeList.Count; i++)
            {
                if (i % 50000 == 49999)
                    break;
                string hotelId = xmlNodeList[i].Attributes["HotelId"].Value;
                // Hotels with an error_ file in the ~/DataElong root or in ~/DataElongError are
                // skipped by this pass.
                if (!FileUtil.ExistsFilesByVirPath("~/DataElong/error_" + hotelId + ".xml") && !FileUtil.ExistsFilesByVirPath("~/DataElongError/error_" + hotelId + ".xml")) // 拉取失败的单独拉
                {
                    // 文件存在，但位置需重新定位 _detail
                    if (FileUtil.ExistsFilesByVirPath("~/DataElong/detail_" + hotelId + ".xml")) 
                    {
                        // The root detail file is moved into the current folder rather than being
                        // downloaded again.
                        FileUtil.CreateDirectoryByVirDir("~/DataElong/" + pageNameIndex);
                        System.IO.File.Move(PhyPathUtil.ConvertVirToPhyPath("~/DataElong/detail_" + hotelId + ".xml"), PhyPathUtil.ConvertVirToPhyPath("~/DataElong/" + pageNameIndex + "/detail_" + hotelId + ".xml"));
                        continue;
                    }
                    else // （1）文件不存在; （2）当前文件夹存在，但是失败.
                    {
                        // A download happens only when the current folder has neither a detail_
                        // nor an error_ file for the hotel, so a rerun with the same pageIndex
                        // resumes where it stopped.
                        if (!FileUtil.ExistsFilesByVirPath("~/DataElong/" + pageNameIndex + "/detail_" + hotelId + ".xml") && !FileUtil.ExistsFilesByVirPath("~/DataElong/" + pageNameIndex + "/error_" + hotelId + ".xml"))
                        {
                            // The URL path uses the last two characters of the hotel id as a
                            // subfolder; for example, hotel id 12345 is fetched from
                            // .../45/12345.xml. This needs ids of at least two characters.
                            string url = "http://api.elongstatic.com/xml/v2.0/hotel/{lang}/{hotelid后两位}/{hotelid}.xml".Replace("{lang}", "cn").Replace("{hotelid后两位}", hotelId.Substring(hotelId.Length - 2)).Replace("{hotelid}", hotelId);
                            Console.WriteLine(hotelId + "===运行开始");
                            using (var httpClient = _httpClientFactory.CreateClient(HttpClientEnum.default_https_headers.ToString()))
                            {
                                // Downloads here run synchronously, one hotel at a time. A failed
                                // request writes its URL into an error_ file in the folder and the
                                // loop continues.
                                try
                                {
                                    string dataJToken = Encoding.UTF8.GetString(httpClient.GetByteArrayAsync(url).Result);
                                    FileUtil.CreateFileAndContent("~/DataElong/" + pageNameIndex + "/detail_" + hotelId + ".xml", dataJToken, true, "UTF8");
                                }
                                catch (Exception ex)
                                {
                                    FileUtil.CreateFileAndContent("~/DataElong/" + pageNameIndex + "/error_" + hotelId + ".xml", url, true, "UTF8");
                                }
                            }
                            Console.WriteLine(hotelId + "===运行结束");
                        }
                    }
                }
                
            }
            ResultPager<DataKeyValue> ret = new ResultPager<DataKeyValue>();
            ret.Success = true;
            return ret;
        }
        public ResultPager<DataKeyValue> DownElongHotelErrorDetail()
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(PhyPathUtil.ConvertVirToPhyPath("~/DataElong/hotellist.xml"));
            XmlNodeList xmlNodeList = xmldoc.SelectNodes("/HotelIndex/Hotels/Hotel");
            foreach (XmlNode item in xmlNodeList)
            {
                var hotelId = item.Attributes["HotelId"].Value;
                // Only error_ files in the ~/DataElong root are retried; the error_ files that
                // DownElongHotelDetail writes into page folders are not checked here.
                if (FileUtil.ExistsFilesByVirPath("~/DataElong/error_" + hotelId + ".xml"))
                {
                    // Retries run as background tasks, and the method returns success without
                    // waiting for them.
                    Task.Run(() =>
                    {
                        string url = "http://api.elongstatic.com/xml/v2.0/hotel/{lang}/{hotelid后两位}/{hotelid}.xml".Replace("{lang}", "cn").Replace("{hotelid后两位}", hotelId.Substring(hotelId.Length - 2)).Replace("{hotelid}", hotelId);
                        Console.WriteLine(hotelId + "===运行开始");
                        using (var httpClient = _httpClientFactory.CreateClient(HttpClientEnum.default_https_headers.ToString()))
                        {
                            try
                            {
                                string dataJToken = Encoding.UTF8.GetString(httpClient.GetByteArrayAsync(url).Result);
                                // On success, the detail is saved to ~/DataElongError and the root
                                // error_ file is deleted. On failure, a new error_ file recording
                                // the URL is written there and the root file is still deleted, so
                                // each root error_ file leads to one retry.
                                FileUtil.CreateFileAndContent("~/DataElongError/detail_" + hotelId + ".xml", dataJToken, true, "UTF8");
                                FileUtil.DeleteFilesByVirPath("~/DataElong/error_" + hotelId + ".xml");
                            }
                            catch (Exception ex)
                            {
                                FileUtil.CreateFileAndContent("~/DataElongError/error_" + hotelId + ".xml", url, true, "UTF8");
                                FileUtil.DeleteFilesByVirPath("~/DataElong/error_" + hotelId + ".xml");
                            }
                        }
                        Console.WriteLine(hotelId + "===运行结束");

                    });
                }
            }
            ResultPager<DataKeyValue> ret = new ResultPager<DataKeyValue>();
            ret.Success = true;
            return ret;
        }
    }
}
