/*
 * Shared constants: a catalogue of Error values, a BizException that carries a numeric code with
 * its text, and enums naming HTTP clients, map providers, coordinate systems and request modules.
 */
using CYTANIX.PF.Abstractions.Entity;

namespace CYTANIX.PF.Abstractions.Consts
{
    /// <summary>
    /// 错误码，每次读取都得到新的 Error
    /// </summary>
    public static class ErrorCodeConst
    {
        public static Error DEV_BAI_DU_55007 => new Error { ErrorCode = 55007, ErrorText = "开发服务配置或参数错误" };
        public static Error SMS_56000 => new Error { ErrorCode = 56000, ErrorText = "短信发送失败" };
        public static Error TOKEN_22007 => new Error { ErrorCode = 22007, ErrorText = "认证信息获取失败" };
        public static Error VALIDATE_NULL => new Error { ErrorCode = 40001, ErrorText = "值不能为空" };
    }
}

namespace CYTANIX.PF.Abstractions.Exceptions
{
    /// <summary>
    /// 业务异常，以 JSON 结果返回给调用方
    /// </summary>
    public class BizException(int errorCode, string errorText) : Exception(errorText)
    {
        /// <summary>
        /// Fixed at construction; the error text becomes the exception's Message.
        /// </summary>
        public int ErrorCode { get; } = errorCode;
    }
}

namespace CYTANIX.PF.Abstractions.Enums
{
    public enum HttpClientEnum
    {
        AliBaBaApi, Baidu, DevService, MapBaiDu, MapTencent, Tencent, TencentWeChat, TencentWeChatUserInfo,
        baidu_https_headers, default_http_headers, default_https_headers, tencent_https_headers
    }

    public enum MapTypeEnum { baidu, tencent }

    public enum CoordinateTypeEnum { bd09, gcj02, wgs84 }

    /// <summary>
    /// 坐标转换，名称对应调用方的源坐标系
    /// </summary>
    public enum CoordinateType
    {
        /// <summary>
        /// In PositionMapUtil.ConvertLngLat these three convert BD-09 to GCJ-02. bd09_wgs84, WGS84
        /// and BD09ToWGS84 convert BD-09 to WGS-84. bd09 and GCJ02ToBD09 convert GCJ-02 to BD-09.
        /// wgs84, GCJ02ToWGS84 and any other value convert GCJ-02 to WGS-84.
        /// </summary>
        gcj02, GCJ02, BD09ToGCJ02,
        bd09_wgs84, WGS84, BD09ToWGS84,
        bd09, GCJ02ToBD09,
        wgs84, GCJ02ToWGS84
    }

    public enum RequestModuleType { RunLogic, devs }
}
