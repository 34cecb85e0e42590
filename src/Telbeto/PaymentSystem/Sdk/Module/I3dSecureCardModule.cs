/*
 * 3D Secure payment in two calls: build a redirect form, then complete it with the fields posted
 * back.
 */
using Telbeto.PaymentSystem.Sdk.Types.Order;

namespace Telbeto.PaymentSystem.Sdk.Module
{
    public interface I3dSecureCardModule
    {
        Task<RedirectionPaymentForm> Create3dPaymentAsync(OrderRequest model);

        Task<OrderResponse> Complete3dPaymentAsync(OrderRequest model, Dictionary<string, string> form);
    }
}
