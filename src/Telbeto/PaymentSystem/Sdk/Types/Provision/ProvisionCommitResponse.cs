/*
 * Result of a provision commit; it adds nothing to SystemResponse.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.Provision
{
    public class ProvisionCommitResponse : SystemResponse
    {
    }
}
