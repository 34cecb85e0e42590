/*
 * Order id and amount of an earlier provision to commit.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.Provision
{
    public class ProvisionCommitModel
    {
        public string OrderId { get; set; }

        public decimal Amount { get; set; }
    }
}
