/*
 * Holds the HTML content for the 3D redirect, or an error message.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.Order
{
    public class RedirectionPaymentForm
    {
        public string Content { get; set; }

        public string? Error { get; set; }
    }
}
