// Stand-in: the called members of the Aliyun.Acs.Core client (not served by NuGet).
// The client sends the request to http://{Domain}/ with its query parameters and access key and returns the body.
using System.Net.Http;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;

namespace Aliyun.Acs.Core.Profile
{
    public interface IClientProfile
    {
        string RegionId { get; }
        string AccessKeyId { get; }
        string AccessKeySecret { get; }
    }

    public class DefaultProfile : IClientProfile
    {
        public string RegionId { get; private set; }
        public string AccessKeyId { get; private set; }
        public string AccessKeySecret { get; private set; }

        public static DefaultProfile GetProfile(string regionId, string accessKeyId, string secret)
        {
            return new DefaultProfile { RegionId = regionId, AccessKeyId = accessKeyId, AccessKeySecret = secret };
        }
    }
}

namespace Aliyun.Acs.Core.Http
{
    public enum MethodType { GET, POST }

    public class HttpResponse
    {
        public int Status { get; set; }
        public byte[] Content { get; set; }
    }
}

namespace Aliyun.Acs.Core.Exceptions
{
    public class ClientException(string errorCode, string errorMessage) : Exception(errorMessage)
    {
        public string ErrorCode { get; } = errorCode;
    }

    public class ServerException(string errorCode, string errorMessage) : ClientException(errorCode, errorMessage)
    {
    }
}

namespace Aliyun.Acs.Core
{
    public class CommonRequest
    {
        public MethodType Method { get; set; }
        public string Domain { get; set; }
        public string Version { get; set; }
        public string Action { get; set; }
        public Dictionary<string, string> QueryParameters { get; } = new();

        public void AddQueryParameters(string name, string value)
        {
            QueryParameters[name] = value;
        }
    }

    public class CommonResponse
    {
        public HttpResponse HttpResponse { get; set; }
    }

    public class DefaultAcsClient(IClientProfile profile)
    {
        private static readonly HttpClient Http = new();

        public CommonResponse GetCommonResponse(CommonRequest request)
        {
            var query = new Dictionary<string, string>(request.QueryParameters)
            {
                ["Action"] = request.Action,
                ["Version"] = request.Version,
                ["RegionId"] = profile.RegionId,
                ["AccessKeyId"] = profile.AccessKeyId,
                ["AccessKeySecret"] = profile.AccessKeySecret
            };
            // Unlike the Aliyun SDK, which signs the request with the secret and sends only a
            // signature, this stub puts the AccessKeySecret itself in the query string.
            var url = "http://" + request.Domain + "/?" + string.Join("&", query.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value ?? "")));
            HttpResponseMessage response;
            try
            {
                response = Http.Send(new HttpRequestMessage(request.Method == MethodType.POST ? HttpMethod.Post : HttpMethod.Get, url));
            }
            catch (Exception ex)
            {
                throw new ClientException("SDK.HttpError", ex.Message);
            }
            var content = response.Content.ReadAsByteArrayAsync().Result;
            // Error codes here are the HTTP status number and the message is the raw body, whereas
            // the Aliyun SDK reads the error code and message from the response body.
            if ((int)response.StatusCode >= 500)
            {
                throw new ServerException(((int)response.StatusCode).ToString(), System.Text.Encoding.UTF8.GetString(content));
            }
            if ((int)response.StatusCode >= 400)
            {
                throw new ClientException(((int)response.StatusCode).ToString(), System.Text.Encoding.UTF8.GetString(content));
            }
            return new CommonResponse { HttpResponse = new HttpResponse { Status = (int)response.StatusCode, Content = content } };
        }
    }
}
