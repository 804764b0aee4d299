// Stand-in: the Aliyun SMS API and the vcomcn XML gateway. Accounts, signs and templates come from Data/sms.json;
// each send that passes its checks is written to the console instead of reaching a phone.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Stubs.Server;

public static class Sms
{
    private static JsonObject Data => StandInServer.ReadData("sms.json");

    private static bool Refused(string phone) => string.IsNullOrEmpty(phone) || Data["refusedPrefixes"].AsArray().Any(p => phone.StartsWith((string)p));

    public static void Map(WebApplication app)
    {
        app.MapPost("/aliyun/", (HttpRequest r) =>
        {
            var q = r.Query;
            var aliyun = Data["aliyun"];
            string message = null, code = "OK";
            // The secret is compared as a plain query value and no Signature parameter is checked,
            // whereas Aliyun never takes the secret itself and rejects requests without a valid
            // signature made with it.
            if (!aliyun["accessKeys"].AsArray().Any(k => (string)k["id"] == q["AccessKeyId"] && (string)k["secret"] == q["AccessKeySecret"]))
            {
                (code, message) = ("InvalidAccessKeyId.NotFound", "Specified access key is not found.");
            }
            else if (q["Action"] != "SendSms")
            {
                (code, message) = ("InvalidAction", "Specified api is not found.");
            }
            else if (!aliyun["signs"].AsArray().Any(s => (string)s == q["SignName"]))
            {
                (code, message) = ("isv.SMS_SIGNATURE_ILLEGAL", "签名不合法(不存在或被拉黑)");
            }
            else if (!aliyun["templates"].AsArray().Any(t => (string)t == q["TemplateCode"]))
            {
                (code, message) = ("isv.SMS_TEMPLATE_ILLEGAL", "模板不合法(不存在或被拉黑)");
            }
            else if (Refused(q["PhoneNumbers"]))
            {
                (code, message) = ("isv.MOBILE_NUMBER_ILLEGAL", "非法手机号");
            }
            else
            {
                message = "OK";
                Console.WriteLine($"[aliyun sms] to {q["PhoneNumbers"]} 【{q["SignName"]}】 template {q["TemplateCode"]} {q["TemplateParam"]}");
            }
            return Results.Json(new JsonObject { ["Message"] = message, ["Code"] = code, ["RequestId"] = Guid.NewGuid().ToString().ToUpper() });
        });

        app.MapPost("/vcomcn/", async (HttpRequest r) =>
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var reader = new StreamReader(r.Body, Encoding.GetEncoding("gb2312"));
            var group = XElement.Parse(await reader.ReadToEndAsync());
            var name = (string)group.Attribute("Login_Name");
            var password = (string)group.Attribute("Login_Pwd");
            if (!Data["vcomcn"]["accounts"].AsArray().Any(a => (string)a["name"] == name && Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes((string)a["password"]))) == password))
            {
                return "01";
            }
            foreach (var task in group.Descendants("Task"))
            {
                var phone = (string)task.Element("Recive_Phone_Number");
                if (Refused(phone))
                {
                    return "13";
                }
                Console.WriteLine($"[vcomcn sms] to {phone} {(string)task.Element("Content")}");
            }
            return "00";
        });
    }
}
