// Stand-in: Tencent's SMS gateway client (qcloudsms_csharp, not served by NuGet).
// It refuses what it can check with a non-zero result, otherwise writes the message it would send to the console and answers 0.
using System.Text.RegularExpressions;

namespace qcloudsms_csharp
{
    public class SmsSingleSenderResult
    {
        public int result { get; set; }
        public string errMsg { get; set; }
    }

    public class SmsSingleSender(int appid, string appkey)
    {
        public SmsSingleSenderResult sendWithParam(string nationCode, string phoneNumber, int templateId, string[] parameters, string sign, string extend, string ext)
        {
            if (appid <= 0 || string.IsNullOrEmpty(appkey))
            {
                return new SmsSingleSenderResult { result = 1024, errMsg = "appid or appkey invalid" };
            }
            if (string.IsNullOrEmpty(phoneNumber) || !Regex.IsMatch(phoneNumber, @"^\d{5,15}$"))
            {
                return new SmsSingleSenderResult { result = 1016, errMsg = "phone number invalid" };
            }
            if (templateId <= 0)
            {
                return new SmsSingleSenderResult { result = 1014, errMsg = "template id invalid" };
            }
            Console.WriteLine($"[qcloudsms] to +{nationCode} {phoneNumber} sign={sign} template={templateId} params={string.Join(",", parameters ?? [])}");
            return new SmsSingleSenderResult { result = 0, errMsg = "OK" };
        }
    }
}
