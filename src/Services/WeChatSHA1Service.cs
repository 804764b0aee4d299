/*
 * Checks a request signature by sorting the token, timestamp and nonce, joining them, and
 * comparing their SHA-1 hex digest with the signature that was sent. GetSHA1 yields lowercase hex,
 * which is what CheckSignature compares. GetWxSHA1 yields uppercase hex of the same hash.
 */
using CYTANIX.BS.Dev.Entity;
using CYTANIX.PF.Abstractions.Interfaces;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CYTANIX.BS.Dev.Services
{
    /// <summary>
    /// 微信接口使用的SHA1服务
    /// </summary>
    public class WeChatSHA1Service : IService
    {
        public WeChatSHA1Service()
        {
        }

        /// <summary>
        /// 微信接口验证签名
        /// </summary>
        /// <param name="model"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public bool CheckSignature(WeChatRequest model, string token)
        {
            string signature = model.Signature;
            string timestamp = model.Timestamp;
            string nonce = model.Nonce;
            string[] ArrTmp = { token, timestamp, nonce };
            // Array.Sort uses the default, culture-sensitive string comparer. A null entry sorts
            // first, and string.Join then treats it as empty.
            Array.Sort(ArrTmp);     //字典排序
            string tmpStr = string.Join("", ArrTmp);
            //SHA1加密
            tmpStr = GetSHA1(tmpStr);
            Console.WriteLine($"【CheckSignature】tempStr:【{tmpStr}】:signature【{signature}】");
            // string.Equals is ordinal and case-sensitive, so an uppercase signature never matches
            // the lowercase digest, and a null signature returns false.
            if (tmpStr.Equals(signature))
            {
                //请求为微信服务器，返回
                return true;
            }
            //请求不是微信服务器，抛弃
            return false;
        }

        /// <summary>
        /// SHA1加密方式。
        /// 结果为小写十六进制字符串
        /// </summary>
        /// <param name="strSource"></param>
        /// <returns></returns>
        public string GetSHA1(string strSource)
        {
            string result = "";
            using SHA1 sHA1 = SHA1.Create();
            byte[] data = sHA1.ComputeHash(Encoding.UTF8.GetBytes(strSource));
            for (int i = 0; i < data.Length; i++)
            {
                // Each byte becomes two zero-padded uppercase digits, so 0x0F gives "0F". The
                // 20-byte hash gives 40 characters, which are lowercased at return.
                result += data[i].ToString("X2");
            }
            return result.ToLower();
        }

        /// <summary>
        /// SHA1加密方式
        /// </summary>
        /// <param name="strSource"></param>
        /// <returns></returns>
        public string GetWxSHA1(string strSource) {
            byte[] buffer = SHA1.HashData(Encoding.UTF8.GetBytes(strSource));
            // BitConverter writes pairs such as "AB-0F", and removing the dashes gives "AB0F",
            // which stays uppercase unlike GetSHA1.
            return BitConverter.ToString(buffer).Replace("-", string.Empty);
        }
    }
}
