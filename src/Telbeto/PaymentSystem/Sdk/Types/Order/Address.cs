/*
 * Postal and contact details that OrderRequest uses for both the invoice and the shipping address;
 * every field is a plain string with no validation, so any of them may be null.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.Order
{
    public class Address
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string Street1 { get; set; }

        public string Street2 { get; set; }

        public string Number { get; set; }

        public string City { get; set; }

        public string District { get; set; }

        public string CountryCode { get; set; }

        public string PostalCode { get; set; }

        public string Company { get; set; }

        public string Phone { get; set; }

        public string Fax { get; set; }
    }
}
