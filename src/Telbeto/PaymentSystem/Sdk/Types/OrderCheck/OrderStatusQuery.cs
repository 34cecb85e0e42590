/*
 * Identifies by order id the transaction whose status is queried.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.OrderCheck
{
    public class OrderStatusQuery
    {
        public string OrderId { get; set; }
    }
}
