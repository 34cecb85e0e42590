/*
 * Contract for querying a transaction's status by its order id.
 */
using Telbeto.PaymentSystem.Sdk.Types.OrderCheck;

namespace Telbeto.PaymentSystem.Sdk.Module
{
    public interface ITransactionInquiryModule
    {
        Task<OrderStatusResult> InquiryOrderAsync(OrderStatusQuery query);
    }
}
