/*
 * Holds the values a page needs to configure the WeChat JS-SDK, plus Ticket, AccessToken and
 * SignatureStr; every member is a nullable string except Debug and the JsApiList list.
 */
using CYTANIX.PF.Abstractions.Interfaces;

namespace CYTANIX.BS.Dev.Entity
{
    /// <summary>
    /// 微信 JS-SDK 配置
    /// </summary>
    public class WeChatConfig : IEntity
    {
        public string? Url { get; set; }
        public bool Debug { get; set; }
        public string? AppId { get; set; }
        public string? Timestamp { get; set; }
        public string? NonceStr { get; set; }
        public string? Signature { get; set; }
        public string? Ticket { get; set; }
        public string? AccessToken { get; set; }
        public string? SignatureStr { get; set; }
        public List<string>? JsApiList { get; set; }
    }
}
