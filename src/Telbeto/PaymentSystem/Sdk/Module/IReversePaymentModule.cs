/*
 * Contract for reversing payments, either by voiding an order or by refunding an amount.
 */
using Telbeto.PaymentSystem.Sdk.Types.ReversePayment;

namespace Telbeto.PaymentSystem.Sdk.Module
{
    public interface IReversePaymentModule
    {
        Task<VoidResponse> VoidAsync(VoidRequest model);

        Task<RefundResponse> RefundAsync(RefundRequest model);
    }
}
