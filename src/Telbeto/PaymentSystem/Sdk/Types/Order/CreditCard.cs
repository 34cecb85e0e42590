/*
 * Card data for an order; month and year are plain integers with no range check.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.Order
{
    public class CreditCard
    {
        public string CardNumber { get; set; }

        public int ExpireMonth { get; set; }

        public int ExpireYear { get; set; }

        public string Cvv { get; set; }
    }
}
