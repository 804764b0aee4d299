using CYTANIX.PF.Abstractions.Interfaces;

namespace CYTANIX.BS.Dev.Entity
{
    /// <summary>
    /// 小程序用户OpenID和UnionId信息
    /// </summary>
    public class AppletsOpenInfo: IEntity
    {
        /// <summary>
        /// 会话密钥
        /// </summary>
        public string? SessionKey { get; set; }
        /// <summary>
        /// 用户唯一标识
        /// </summary>
        public string? WxOpenId { get; set; }
        /// <summary>
        /// 用户在开放平台的唯一标识符，在满足 UnionID 下发条件的情况下会返回
        /// </summary>
        public string? WxUnionId { get; set; }
    }
}
