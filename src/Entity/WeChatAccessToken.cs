using CYTANIX.PF.Abstractions.Interfaces;

namespace CYTANIX.BS.Dev.Entity
{
    /// <summary>
    /// 微信公众号AccessToken
    /// </summary>
    public class WeChatAccessToken: IEntity
    {
        /// <summary>
        /// 请求成功判断字段, 属于错误信息会返回
        /// </summary>
        public int Errcode { get; set; }
        /// <summary>
        /// 错误信息，属于错误信息会返回
        /// </summary>
        public string? Errmsg { get; set; }
        /// <summary>
        /// 属于正常的信息
        /// </summary>
        public string? AccessToken { get; set; }
        /// <summary>
        /// 属于正常的信息
        /// </summary>
        public int ExpiresIn { get; set; }
        /// <summary>
        /// 内部用于判断获取微信返回的超时时间，方便提前获取token刷新
        /// </summary>
        public DateTime StartDate { get; set; }
    }
}
