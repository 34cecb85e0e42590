/*
 * Describes a payment system's capabilities as flags and names the parameters type that its
 * settings must deserialise into.
 */
namespace Telbeto.PaymentSystem.Sdk
{
    public class SystemAttributes
    {
        public bool DirectPayment { get; set; }

        public bool RewardQuery { get; set; }

        public bool SecurePayment { get; set; }

        public bool TransactionStatusQuery { get; set; }

        public Type ParametersTypeDefinition { get; set; }
    }
}
