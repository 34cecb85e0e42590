/*
 * Identifies by id the order to void.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.ReversePayment
{
    public class VoidRequest
    {
        public string OrderId { get; set; }
    }
}
