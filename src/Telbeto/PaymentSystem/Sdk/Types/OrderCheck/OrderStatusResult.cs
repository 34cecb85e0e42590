/*
 * Outcome of a status query: the SystemResponse fields plus a result type.
 */
using Telbeto.System.Types;

namespace Telbeto.PaymentSystem.Sdk.Types.OrderCheck
{
    public class OrderStatusResult : SystemResponse
    {
        public ResultType ResultType { get; set; }
    }
}
