/*
 * Contract for a single-call card payment of an order.
 */
using Telbeto.PaymentSystem.Sdk.Types.Order;

namespace Telbeto.PaymentSystem.Sdk.Module
{
    public interface ICardPaymentModule
    {
        Task<OrderResponse> PayAsync(OrderRequest order);
    }
}
