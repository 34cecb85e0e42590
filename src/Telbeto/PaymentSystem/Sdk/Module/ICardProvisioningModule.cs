/*
 * Contract for committing an earlier card provision, given an order id and an amount.
 */
using Telbeto.PaymentSystem.Sdk.Types.Provision;

namespace Telbeto.PaymentSystem.Sdk.Module
{
    public interface ICardProvisioningModule
    {
        Task<ProvisionCommitResponse> ProvisionCommitAsync(ProvisionCommitModel model);
    }
}
