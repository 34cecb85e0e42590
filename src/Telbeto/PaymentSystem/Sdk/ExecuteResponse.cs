/*
 * Carries an HTTP status code and the raw response body text.
 */
namespace Telbeto.PaymentSystem.Sdk
{
    public class ExecuteResponse
    {
        public int StatusCode { get; set; }

        public string ResponseContent { get; set; }
    }
}
