/*
 * Holds four nullable strings and has no behaviour; unlike the other WeChat entities, it does not
 * implement IEntity.
 */
namespace CYTANIX.BS.Dev.Entity
{
    /// <summary>
    /// 微信服务器地址验证参数
    /// </summary>
    public class WeChatRequest
    {
        public string? Signature { get; set; }
        public string? Timestamp { get; set; }
        public string? Nonce { get; set; }
        public string? Echostr { get; set; }
    }
}
