/*
 * Result of a payment call; it adds nothing to SystemResponse.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.Order
{
    public class OrderResponse : SystemResponse
    {
    }
}
