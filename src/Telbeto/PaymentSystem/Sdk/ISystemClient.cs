/*
 * Contract for posting a TRequest to a resource URI, with optional extra headers, and getting back
 * the status and body.
 */
namespace Telbeto.PaymentSystem.Sdk
{
    public interface ISystemClient<TRequest>
    {
        Task<ExecuteResponse> ExecuteAsync(string resourceUri, TRequest req);

        Task<ExecuteResponse> ExecuteAsync(string resourceUri, TRequest req, Dictionary<string, string>? additionalHeaders);
    }
}
