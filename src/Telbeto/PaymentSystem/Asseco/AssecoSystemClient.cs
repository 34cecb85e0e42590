using System.Net.Http;
using System.Text;

using System.Xml.Linq;
using Telbeto.PaymentSystem.Sdk;

namespace Telbeto.PaymentSystem.Asseco
{
    public class AssecoSystemClient : ISystemClient<XDocument>
    {
        readonly HttpClient _httpClient;
        public AssecoSystemClient(HttpClient httpClient)
        {
            this._httpClient = httpClient;
        }
        public Task<ExecuteResponse> ExecuteAsync(string resourceUri, XDocument req)
        {
            return ExecuteAsync(resourceUri, req, null);
        }

        public async Task<ExecuteResponse> ExecuteAsync(string resourceUri, XDocument req, Dictionary<string, string>? additionalHeaders)
        {
            if (additionalHeaders is not null)
            {
                foreach (var header in additionalHeaders)
                    _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            }

            var httpResponse = await _httpClient.PostAsync(resourceUri,
                new StringContent("DATA=" + req.ToString(), Encoding.GetEncoding(28599), "application/x-www-form-urlencoded"));

            var content = await httpResponse.Content.ReadAsStringAsync();

            return new ExecuteResponse()
            {
                StatusCode = (int)httpResponse.StatusCode,
                ResponseContent = content
            };
        }
    }
}
