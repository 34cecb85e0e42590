/*
 * Posts a CC5 XML request to the gateway as a single URL-encoded DATA form field, and returns the
 * HTTP status code together with the raw body text.
 */
using System.Net.Http;
using System.Text;
using System.Web;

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
            // Code page 28599 is used both for URL encoding and as the body charset; .NET makes it
            // available only after CodePagesEncodingProvider is registered, which AddAssecoSystem
            // does.
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, resourceUri)
            {
                Content = new StringContent("DATA=" + HttpUtility.UrlEncode(req.ToString(), Encoding.GetEncoding(28599)), Encoding.GetEncoding(28599), "application/x-www-form-urlencoded")
            };

            if (additionalHeaders is not null)
            {
                foreach (var header in additionalHeaders)
                    httpRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            var httpResponse = await _httpClient.SendAsync(httpRequest);

            var content = await httpResponse.Content.ReadAsStringAsync();

            // A non-success status does not throw; the caller receives StatusCode and the body as
            // they are.
            return new ExecuteResponse()
            {
                StatusCode = (int)httpResponse.StatusCode,
                ResponseContent = content
            };
        }
    }
}
