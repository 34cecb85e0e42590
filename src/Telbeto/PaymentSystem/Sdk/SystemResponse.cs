/*
 * Shared outcome of a gateway call: raw content, a success flag, an optional error and the
 * response fields by name.
 */
namespace Telbeto.PaymentSystem.Sdk
{
    public abstract class SystemResponse
    {
        public string Content { get; set; }

        public bool Success { get; set; }

        public string? Error { get; set; }

        public Dictionary<string, string> ResponseAsDictionary { get; set; }
    }
}
