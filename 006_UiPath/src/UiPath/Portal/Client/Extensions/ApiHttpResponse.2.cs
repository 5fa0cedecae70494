using System.Net.Http;

namespace UiPath.Portal.Client.Extensions
{
    public class ApiHttpResponse<T> : ApiHttpResponse, IApiHttpResponse<T>
    {
        public T Data { get; set; }
    }
}
