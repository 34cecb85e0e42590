/*
 * Result of a void; it adds nothing to SystemResponse.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.ReversePayment
{
    public class VoidResponse : SystemResponse
    {
    }
}
