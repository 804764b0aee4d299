/*
 * Mirrors a ticket reply with Errcode, Errmsg, Ticket and ExpiresIn as an int, and adds
 * AccessToken and a DateTime StartDate next to them.
 */
using CYTANIX.PF.Abstractions.Interfaces;

namespace CYTANIX.BS.Dev.Entity
{
    /// <summary>
    /// 微信公众号 JS-API Ticket
    /// </summary>
    public class WeChatTicket : IEntity
    {
        public int Errcode { get; set; }
        public string? Errmsg { get; set; }
        public string? Ticket { get; set; }
        public int ExpiresIn { get; set; }
        public string? AccessToken { get; set; }
        public DateTime StartDate { get; set; }
    }
}
