/*
 * Result of a refund; it adds nothing to SystemResponse.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.ReversePayment
{
    public class RefundResponse : SystemResponse
    {
    }
}
