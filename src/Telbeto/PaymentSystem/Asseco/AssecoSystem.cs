/*
 * Implements card payment, 3D Secure, void, refund, pre-auth commit and order inquiry against a
 * CC5-style XML gateway. Each direct operation builds a CC5Request element that carries the
 * merchant Name, Password and ClientId from _parameters. It wraps that element in an XDocument,
 * posts it through AssecoSystemClient to Host and parses the XML reply into a response object. The
 * 3D flow takes two calls: Create3dPaymentAsync returns an HTML form that posts card data and a
 * hash to SecurePaymentURL, and Complete3dPaymentAsync checks the bank's callback form and hash
 * before it sends the authorisation. SetSystemParameters must be called before any of these,
 * because each one reads _parameters.
 */
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

using Telbeto.PaymentSystem.Sdk;
using Telbeto.PaymentSystem.Sdk.Module;
using Telbeto.PaymentSystem.Sdk.Types.Order;
using Telbeto.PaymentSystem.Sdk.Types.ReversePayment;
using Telbeto.PaymentSystem.Sdk.Types.OrderCheck;
using Telbeto.Utility.Misc;
using Telbeto.Utility.Xml;
using Telbeto.Utility.Security;
using Microsoft.Extensions.Logging;
using Telbeto.PaymentSystem.Sdk.Types.Provision;
using Telbeto.System.Types;

namespace Telbeto.PaymentSystem.Asseco
{
    /// <summary>
    /// The Key "asseco" is the dependency injection key that AddAssecoSystem reads through
    /// SystemBase.GetDefinition.
    /// </summary>
    [SystemDefinition(Id = "2306023d-deac-44a3-b536-d03973976336", Key = "asseco", Name = "Asseco")]
    public class AssecoSystem : SystemBase, ICardPaymentModule, I3dSecureCardModule, IReversePaymentModule, ITransactionInquiryModule, ICardProvisioningModule
    {
        private readonly AssecoSystemClient _sender;       
        private readonly ILogger _logger;

        /// <summary>
        /// Only SetSystemParameters sets this, and it is null until then, so a request method
        /// called earlier throws NullReferenceException.
        /// </summary>
        AssecoSystemParameters? _parameters;

        public AssecoSystem(AssecoSystemClient sender, ILoggerFactory loggerFactory)
        {
            _sender = sender;
            // If the factory is null, _logger stays null.
            _logger = loggerFactory?.CreateLogger<AssecoSystem>();
        }

        public override SystemAttributes Attributes
        {
            get
            {
                // A new instance is built on every read.
                return new SystemAttributes
                {
                    DirectPayment = true,
                    RewardQuery = true,
                    SecurePayment = true,
                    TransactionStatusQuery = true,
                    ParametersTypeDefinition = typeof(AssecoSystemParameters)
                };
            }
        }

        /// <summary>
        /// Sends a non-3D sale in one round trip. DirectCharge maps to Type Auth and any other
        /// charge type maps to PreAuth, which a later PostAuth, such as the one
        /// ProvisionCommitAsync sends, completes.
        /// </summary>
        public async Task<OrderResponse> PayAsync(OrderRequest order)
        {
            var rootElement = new XElement("CC5Request",
                new XElement("Name", _parameters.Name),
                new XElement("Password", _parameters.Password),
                new XElement("ClientId", _parameters.ClientId),
                new XElement("Type", order.ChargeType == OrderChargeType.DirectCharge ? "Auth" : "PreAuth"),
                new XElement("Mode", "P"),
                new XElement("Email", order.Email),
                new XElement("OrderId", order.OrderId),
                new XElement("Number", order.CreditCard.CardNumber),
                new XElement("Expires", FormatExpireMonth(order.CreditCard.ExpireMonth) + "/" + FormatExpireYear(order.CreditCard.ExpireYear)),
                new XElement("Cvv2Val", order.CreditCard.Cvv),
                new XElement("Total", Math.Round(order.TotalAmount, 2)),
                new XElement("Currency", order.Currency.Number.ToString()),
                new XElement("IPAddress", order.IP),
                new XElement("Comments", order.Explanation),
                new XElement("VersionInfo", "EPAYMENT-1.0.0.5"));

            // Each helper adds its element only when its input is present, so an order with no
            // products, extras, installment or addresses sends only the fixed fields above.
            AddProducts(order.Products, rootElement);
            AddExtra(order.AdditionalData, rootElement);
            AddInstallment(order.Installment, rootElement);
            AddDelivery(order.Invoice, rootElement, "BillTo");
            AddDelivery(order.Shipping, rootElement, "ShipTo");

            var request = new XDocument(new XDeclaration("1.0", "UTF-8", null), rootElement);

            var response = await _sender.ExecuteAsync(_parameters.Host, request);

            // XDocument.Parse throws if the body is not XML, for example an HTML error page.
            var orderResponse = XDocument.Parse(response.ResponseContent);

            return new OrderResponse
            {
                Content = response.ResponseContent,
                Success = orderResponse.Root.Element("ProcReturnCode").Value == "00" && orderResponse.Root.Element("Response").Value == "Approved",
                Error = orderResponse.Root.Element("ErrMsg").Value,
                ResponseAsDictionary = orderResponse.Convert()
            };
        }

        /// <summary>
        /// Builds the form for the bank's 3D gate without any network call; okUrl and failUrl both
        /// point at ReturnURL, so a single endpoint receives both outcomes.
        /// </summary>
        public Task<RedirectionPaymentForm> Create3dPaymentAsync(OrderRequest model)
        {
            // rnd is a GUID with its dashes removed, 32 hex characters, so each form puts a fresh
            // value into the hash.
            string rnd = Guid.NewGuid().ToString().Replace("-", "");
            // The comma replace keeps a dot as the decimal separator under cultures that print a
            // comma: 100.5 prints as 100,5 there and is sent as 100.5.
            string totalAmount = Math.Round(model.TotalAmount, 2).ToString().Replace(",", ".");

            var expireYear = FormatExpireYear(model.CreditCard.ExpireYear);
            var expireMonth = FormatExpireMonth(model.CreditCard.ExpireMonth);

            var cardType = CreditCardUtility.GetCardBrand(model.CreditCard.CardNumber);

            var formData = new Dictionary<string, object>()
            {
                {"pan", model.CreditCard.CardNumber },
                {"cv2", model.CreditCard.Cvv },
                {"Ecom_Payment_Card_ExpDate_Year", expireYear  },
                {"Ecom_Payment_Card_ExpDate_Month", expireMonth  },
                {"cardType", cardType },
                {"clientid", _parameters.ClientId },
                {"taksit", "" },
                {"amount", totalAmount  },
                {"oid", model.OrderId },
                {"okUrl", model.ReturnURL  },
                {"failUrl", model.ReturnURL  },
                {"rnd", rnd },
                {"currency", model.Currency.Number  },
                {"storetype", _parameters.Model  },
                {"lang", "tr"  },
                {"paymentmethod", ""  },
                {"channel", ""  },
                {"SUBMERCHANTID", ""  },
                {"hashAlgorithm", "ver3"  }
            };

            // Overrides are merged before hashing so the hash covers them; this dictionary
            // compares keys case-sensitively, so a key with different casing is added next to the
            // original instead of replacing it.
            foreach (var val in model.OverrideFields)
            {
                if (formData.ContainsKey(val.Key))
                {
                    formData[val.Key] = val.Value;
                }
                else
                {
                    formData.Add(val.Key, val.Value);
                }
            }

            // This is assigned last, so it replaces any hash value that came from OverrideFields;
            // ComputeHash skips the hash key in any case.
            formData["hash"] = ComputeHash(formData);

            var formHtml = new FormBuilder(_parameters.SecurePaymentURL, HttpMethod.Post.Method)
                .AddInputFromModel(formData)
                .Build();

            // Error is always null here; failures show up only as exceptions.
            return Task.FromResult(new RedirectionPaymentForm
            {
                Content = formHtml,
                Error = null
            });
        }


        /// <summary>
        /// Handles the callback posted to ReturnURL. Only an mdStatus of 1 to 4 is accepted, and
        /// the hash is recomputed over every posted field except HASH and encoding; if mdStatus is
        /// missing, has another value or the hashes differ, the method returns Success false with
        /// the bank's ErrMsg or a default message and sends no request.
        /// </summary>
        public async Task<OrderResponse> Complete3dPaymentAsync(OrderRequest model, Dictionary<string, string> form)
        {
            if (form.GetValueOrDefault("mdStatus") is not ("1" or "2" or "3" or "4") || form.GetValueOrDefault("HASH") != ComputeHash(form))
            {
                return new OrderResponse
                {
                    Success = false,
                    Error = form.GetValueOrDefault("ErrMsg") ?? "3D authentication failed"
                };
            }

            // The card Number is taken from the callback's md value, and eci, xid and cavv go into
            // the payer authentication fields; if any of these keys is missing from form,
            // KeyNotFoundException is thrown.
            var rootElement = new XElement("CC5Request",
                new XElement("Name", _parameters.Name),
                new XElement("Password", _parameters.Password),
                new XElement("ClientId", _parameters.ClientId),
                new XElement("Type", model.ChargeType == OrderChargeType.DirectCharge ? "AUTH" : "PreAuth"),
                new XElement("Mode", "P"),
                new XElement("Email", model.Email),
                new XElement("OrderId", model.OrderId),
                new XElement("Total", Math.Round(model.TotalAmount, 2)),
                new XElement("Currency", model.Currency.Number.ToString()),
                new XElement("IPAddress", model.IP),
                new XElement("Comments", model.Explanation),
                new XElement("Number", form["md"]),
                new XElement("CardholderPresentCode", "13"),
                new XElement("PayerSecurityLevel", form["eci"]),
                new XElement("PayerTxnId", form["xid"]),
                new XElement("PayerAuthenticationCode", form["cavv"]),
                new XElement("Expires", form["Ecom_Payment_Card_ExpDate_Month"] + "/" + form["Ecom_Payment_Card_ExpDate_Year"]),
                new XElement("VersionInfo", "EPAYMENT-1.0.0.5"));

            AddProducts(model.Products, rootElement);
            AddExtra(model.AdditionalData, rootElement);
            AddInstallment(model.Installment, rootElement);
            AddDelivery(model.Invoice, rootElement, "BillTo");
            AddDelivery(model.Shipping, rootElement, "ShipTo");

            var request = new XDocument(new XDeclaration("1.0", "UTF-8", null), rootElement);

            var response = await _sender.ExecuteAsync(_parameters.Host, request);

            var providerResponse = XDocument.Parse(response.ResponseContent);

            return new OrderResponse
            {
                Content = response.ResponseContent,
                Success = providerResponse.Element("CC5Response")?.Element("ProcReturnCode")?.Value == "00",
                Error = providerResponse.Element("CC5Response")?.Element("ErrMsg")?.Value,
                ResponseAsDictionary = providerResponse.Convert()
            };
        }

        /// <summary>
        /// Cancels by OrderId alone; no amount and no card data are sent.
        /// </summary>
        public async Task<VoidResponse> VoidAsync(VoidRequest model)
        {
            var rootElement = new XElement("CC5Request",
                new XElement("Name", _parameters.Name),
                new XElement("Password", _parameters.Password),
                new XElement("ClientId", _parameters.ClientId),
                new XElement("Type", "Void"),
                new XElement("OrderId", model.OrderId));

            var request = new XDocument(new XDeclaration("1.0", "UTF-8", null), rootElement);

            var response = await _sender.ExecuteAsync(_parameters.Host, request);

            var orderResponse = XDocument.Parse(response.ResponseContent);

            return new VoidResponse
            {
                Content = response.ResponseContent,
                Success = orderResponse.Root.Element("ProcReturnCode").Value == "00" && orderResponse.Root.Element("Response").Value == "Approved",
                Error = orderResponse.Root.Element("ErrMsg").Value,
                ResponseAsDictionary = orderResponse.Convert()
            };
        }

        /// <summary>
        /// Sends Type Credit for the OrderId, with the amount rounded to two places as in PayAsync.
        /// </summary>
        public async Task<RefundResponse> RefundAsync(RefundRequest model)
        {
            var rootElement = new XElement("CC5Request",
                new XElement("Name", _parameters.Name),
                new XElement("Password", _parameters.Password),
                new XElement("ClientId", _parameters.ClientId),
                new XElement("Type", "Credit"),
                new XElement("OrderId", model.OrderId),
                new XElement("Currency", model.Currency.Number.ToString()),
                new XElement("Total", Math.Round(model.Amount, 2)));

            var request = new XDocument(new XDeclaration("1.0", "UTF-8", null), rootElement);

            var response = await _sender.ExecuteAsync(_parameters.Host, request);

            var orderResponse = XDocument.Parse(response.ResponseContent);

            return new RefundResponse
            {
                Content = response.ResponseContent,
                Success = orderResponse.Root.Element("ProcReturnCode").Value == "00" && orderResponse.Root.Element("Response").Value == "Approved",
                Error = orderResponse.Root.Element("ErrMsg").Value,
                ResponseAsDictionary = orderResponse.Convert()
            };
        }

        /// <summary>
        /// Sends PostAuth for the OrderId. Total is added only for an amount above zero, so an
        /// amount of 0 sends no Total element and 25.5 sends Total 25.5.
        /// </summary>
        public async Task<ProvisionCommitResponse> ProvisionCommitAsync(ProvisionCommitModel model)
        {
            var rootElement = new XElement("CC5Request",
                new XElement("Name", _parameters.Name),
                new XElement("Password", _parameters.Password),
                new XElement("ClientId", _parameters.ClientId),
                new XElement("Type", "PostAuth"),
                new XElement("OrderId", model.OrderId));

            if (model.Amount > decimal.Zero)
                rootElement.Add(new XElement("Total", Math.Round(model.Amount, 2)));

            var request = new XDocument(new XDeclaration("1.0", "UTF-8", null), rootElement);

            var response = await _sender.ExecuteAsync(_parameters.Host, request);

            var orderResponse = XDocument.Parse(response.ResponseContent);

            return new ProvisionCommitResponse
            {
                Content = response.ResponseContent,
                Success = orderResponse.Root.Element("ProcReturnCode").Value == "00" && orderResponse.Root.Element("Response").Value == "Approved",
                Error = orderResponse.Root.Element("ErrMsg").Value,
                ResponseAsDictionary = orderResponse.Convert()
            };
        }
        /// <summary>
        /// The status query has no Type element; the Extra ORDERSTATUS child carries the request.
        /// ResultType is always Succeed even when Success is false, and neither Content nor Error
        /// is set.
        /// </summary>
        public async Task<OrderStatusResult> InquiryOrderAsync(OrderStatusQuery query)
        {
            var rootElement = new XElement("CC5Request",
                new XElement("Name", _parameters.Name),
                new XElement("Password", _parameters.Password),
                new XElement("ClientId", _parameters.ClientId),
                new XElement("OrderId", query.OrderId),
                new XElement("Extra",new XElement("ORDERSTATUS","SOR")));

            var request = new XDocument(new XDeclaration("1.0", "UTF-8", null), rootElement);

            var response = await _sender.ExecuteAsync(_parameters.Host, request);
            
            var inquiryResponse = XDocument.Parse(response.ResponseContent);

            return new OrderStatusResult
            {
                ResultType = ResultType.Succeed,
                Success = inquiryResponse.Root.Element("ProcReturnCode").Value == "00" && inquiryResponse.Root.Element("Response").Value == "Approved",
                ResponseAsDictionary = inquiryResponse.Convert()
            };
        }

        /// <summary>
        /// Any other parameter type raises ArgumentException; the instance is stored by reference,
        /// so later changes to it reach later requests.
        /// </summary>
        public override void SetSystemParameters(SystemParametersBase parameters)
        {
            if (parameters is not AssecoSystemParameters)
                throw new ArgumentException("parameters is not AsseccoSystemParameters");

            this._parameters = (AssecoSystemParameters)parameters;
        }

        /// <summary>
        /// Removes the hash and encoding keys ignoring case, sorts the remaining entries by key
        /// ignoring case, and joins only their values with a pipe, then appends a pipe and StoreKey
        /// before hashing through CryptoUtility with a Base64 converter. For example, fields amount
        /// 10 and oid A1 with store key K give the input 10|A1|K. A null value adds an empty
        /// segment.
        /// </summary>
        string ComputeHash<T>(Dictionary<string, T> fields)
        {
            var values = fields
                .Where(x => !x.Key.Equals("hash", StringComparison.OrdinalIgnoreCase) && !x.Key.Equals("encoding", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Value);

            return CryptoUtility.ComputeSha512AndConvert(new ToBase64Converter(), string.Join("|", values) + "|" + _parameters.StoreKey, Encoding.GetEncoding(0));
        }

        /// <summary>
        /// Pads to two digits: 3 becomes 03 and 12 stays 12.
        /// </summary>
        static string FormatExpireMonth(int expireMonth)
        {
            return expireMonth.ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// Takes characters 2 and 3 of the year text, so 2027 gives 27; a year with fewer than four
        /// digits throws ArgumentOutOfRangeException.
        /// </summary>
        static string FormatExpireYear(int expireYear)
        {
            return expireYear.ToString().Substring(2, 2);
        }

        /// <summary>
        /// Each entry becomes a child element of Extra named by its key; a key that is not a valid
        /// XML name makes XElement throw.
        /// </summary>
        static void AddExtra(Dictionary<string, string> extra, XElement parentElement)
        {
            if (extra != null && extra.Count > 0)
            {
                parentElement.Add(new XElement("Extra", extra.Select(x => new XElement(x.Key, x.Value)).ToArray()));
            }
        }

        /// <summary>
        /// A null installment compares as false, so both null and 0 leave Taksit out, while 6 adds
        /// a Taksit element with the value 6.
        /// </summary>
        static void AddInstallment(int? installment, XElement parentElement)
        {
            if (installment > 0)
            {
                parentElement.Add(new XElement("Taksit", installment.Value));
            }
        }

        /// <summary>
        /// Each product becomes an OrderItem whose ItemNumber and Id are both its zero-based
        /// position. Total is Price times Quantity, rounded after the multiplication: 12.345 times
        /// 2 gives Price 12.34 and Total 24.69.
        /// </summary>
        static void AddProducts(Product[] products, XElement parentElement)
        {
            if (products != null && products.Length > 0)
            {
                parentElement.Add(new XElement("OrderItemList",
                    products
                    .Select((product, index) => new XElement("OrderItem",
                        new XElement("ItemNumber", index),
                        new XElement("ProductCode", product.Code),
                        new XElement("Qty", product.Quantity),
                        new XElement("Desc", product.Description),
                        new XElement("Id", index),
                        new XElement("Price", Math.Round(product.Price, 2)),
                        new XElement("Total", Math.Round(product.Price * product.Quantity, 2))))
                    .ToArray()));
            }
        }

        /// <summary>
        /// Writes one address under the given element name, BillTo or ShipTo in the callers here,
        /// and a null address adds nothing. Name joins the first name and the surname with a space,
        /// Number goes into Street3 and District goes into StateProv.
        /// </summary>
        static void AddDelivery(Address delivery, XElement parentElement, string elementName)
        {
            if (delivery != null)
            {
                parentElement.Add(new XElement(elementName,
                        new XElement("Name", delivery.Name + " " + delivery.Surname),
                        new XElement("Street1", delivery.Street1),
                        new XElement("Street2", delivery.Street2),
                        new XElement("Street3", delivery.Number),
                        new XElement("City", delivery.City),
                        new XElement("StateProv", delivery.District),
                        new XElement("Country", delivery.CountryCode),
                        new XElement("PostalCode", delivery.PostalCode),
                        new XElement("Company", delivery.Company),
                        new XElement("TelVoice", delivery.Phone),
                        new XElement("TelFax", delivery.Fax)
                        ));
            }
        }
    }
}
