/*
 * Holds everything a payment call needs about one order: charge type, id, payer, amount and
 * currency, card, instalments, products, addresses, return URL and free extra data. OverrideFields
 * starts as an empty dictionary, so callers can add to it without a null check, while the other
 * reference-typed fields default to null.
 */
using Telbeto.System.Types;

namespace Telbeto.PaymentSystem.Sdk.Types.Order
{
    public class OrderRequest
    {
        public OrderChargeType ChargeType { get; set; }

        public string OrderId { get; set; }

        public string Email { get; set; }

        public string IP { get; set; }

        public string Explanation { get; set; }

        public decimal TotalAmount { get; set; }

        public Currency Currency { get; set; }

        public CreditCard CreditCard { get; set; }

        public int? Installment { get; set; }

        public Product[] Products { get; set; }

        public Dictionary<string, string> AdditionalData { get; set; }

        public Address Invoice { get; set; }

        public Address Shipping { get; set; }

        public string ReturnURL { get; set; }

        public Dictionary<string, object> OverrideFields { get; set; } = new Dictionary<string, object>();
    }
}
