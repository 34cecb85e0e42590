/*
 * Identifies the order to refund and the amount and currency to return.
 */
using Telbeto.System.Types;

namespace Telbeto.PaymentSystem.Sdk.Types.ReversePayment
{
    public class RefundRequest
    {
        public string OrderId { get; set; }

        public Currency Currency { get; set; }

        public decimal Amount { get; set; }
    }
}
