/*
 * One order line, with its code, quantity, description and price.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.Order
{
    public class Product
    {
        public string Code { get; set; }

        public int Quantity { get; set; }

        public string Description { get; set; }

        public decimal Price { get; set; }
    }
}
