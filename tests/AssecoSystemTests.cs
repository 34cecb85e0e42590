/*
 * Tests AssecoSystem against an in-process HttpMessageHandler instead of a network. The
 * constructor wires dependency injection so that AssecoSystemClient's HttpClient sends through the
 * fake Gateway, resolves the plug-in by the key "asseco" and configures it. xUnit builds a new
 * class instance for each test, so gateway state never carries over from one test to the next.
 * Gateway records the last request and its body and answers with a canned reply, approved by
 * default. Sent turns that body back into XML so that fields can be checked by XPath, while Fields
 * and Ver3Hash recheck the HTML forms the plug-in generates.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Extensions.DependencyInjection;
using Telbeto.PaymentSystem.Sdk;
using Telbeto.PaymentSystem.Sdk.Types.Order;
using Telbeto.PaymentSystem.Sdk.Types.OrderCheck;
using Telbeto.PaymentSystem.Sdk.Types.Provision;
using Telbeto.PaymentSystem.Sdk.Types.ReversePayment;
using Telbeto.System.Types;
using Xunit;

namespace Telbeto.PaymentSystem.Asseco.Tests
{
    public class AssecoSystemTests
    {
        /// <summary>
        /// Default canned reply: the PayAsync tests expect it back verbatim as Content, and its
        /// Extra/ORDERSTATUS of CHARGED gives the inquiry test a status to read.
        /// </summary>
        const string Approved = "<CC5Response><Response>Approved</Response><ProcReturnCode>00</ProcReturnCode><ErrMsg></ErrMsg><Extra><ORDERSTATUS>CHARGED</ORDERSTATUS></Extra></CC5Response>";

        readonly Gateway _gateway = new Gateway();
        readonly IServiceProvider _services;
        readonly AssecoSystem _system;

        public AssecoSystemTests()
        {
            var services = new ServiceCollection().AddLogging().AddAssecoSystem();
            // Swaps the typed client's primary handler for the fake gateway, so requests the
            // client sends land in _gateway instead of on the network.
            services.AddHttpClient<AssecoSystemClient>().ConfigurePrimaryHttpMessageHandler(() => _gateway);
            _services = services.BuildServiceProvider().CreateScope().ServiceProvider;
            _system = Assert.IsType<AssecoSystem>(_services.GetRequiredKeyedService<SystemBase>("asseco"));
            // SecurePaymentURL must become the 3D form's action, and StoreKey "KEY" is the secret
            // that Ver3Hash appends when recomputing hashes.
            _system.SetSystemParameters(new AssecoSystemParameters { ClientId = "100", StoreKey = "KEY", Host = "http://gw/api", SecurePaymentURL = "http://gw/3d" });
        }

        /// <summary>
        /// Reads one field of the last XML request by a path relative to its root element; it gives
        /// null when that field was not sent, which some tests rely on.
        /// </summary>
        string? Sent(string path) => _gateway.Sent.XPathSelectElement(path)?.Value;

        /// <summary>
        /// Pulls name and value pairs out of generated HTML, decoding entities in the values; it
        /// needs name to come just before value in each input, and a repeated name makes
        /// ToDictionary throw.
        /// </summary>
        static Dictionary<string, string> Fields(string form) => Regex.Matches(form, "name=\"([^\"]*)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));

        /// <summary>
        /// Reference hash: the values of every field except "hash", ordered by key
        /// case-insensitively, joined with "|", followed by "|KEY", then SHA-512 and Base64. For
        /// example {b: "2", A: "1"} hashes the text "1|2|KEY".
        /// </summary>
        static string Ver3Hash(Dictionary<string, string> fields) =>
            Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(string.Join("|", fields.Where(f => f.Key != "hash").OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase).Select(f => f.Value)) + "|KEY")));

        /// <summary>
        /// A gate post-back as the gateway would send it; HASH is computed last over the other
        /// seven fields, so changing any of them afterwards leaves the hash stale.
        /// </summary>
        static Dictionary<string, string> GateForm(string mdStatus = "1")
        {
            var form = new Dictionary<string, string> { { "mdStatus", mdStatus }, { "md", "MD1" }, { "eci", "05" }, { "xid", "X1" }, { "cavv", "C1" }, { "Ecom_Payment_Card_ExpDate_Month", "03" }, { "Ecom_Payment_Card_ExpDate_Year", "27" } };
            form["HASH"] = Ver3Hash(form);
            return form;
        }

        /// <summary>
        /// A fully populated order whose values PayAsync must carry into the XML: 12.5 as Total and
        /// 12.50 per item, expiry 3/2027 as 03/27, 3 instalments as Taksit, and Ada plus Lovelace
        /// joined into BillTo/Name.
        /// </summary>
        static OrderRequest Order(OrderChargeType chargeType = OrderChargeType.DirectCharge) => new OrderRequest
        {
            ChargeType = chargeType,
            OrderId = "o1",
            TotalAmount = 12.5m,
            Currency = new Currency { Number = 949 },
            CreditCard = new CreditCard { CardNumber = "4111111111111111", ExpireMonth = 3, ExpireYear = 2027, Cvv = "123" },
            ReturnURL = "http://shop/return",
            Installment = 3,
            Products = new[] { new Product { Code = "p1", Quantity = 2, Price = 6.25m } },
            AdditionalData = new Dictionary<string, string> { { "NOTE", "x" } },
            Invoice = new Address { Name = "Ada", Surname = "Lovelace" },
            Shipping = new Address { City = "Izmir" }
        };

        [Fact]
        public void Register_DescribeAndConfigure()
        {
            Assert.Equal("asseco", SystemBase.GetDefinition<AssecoSystem>()!.Key);
            Assert.Equal(typeof(AssecoSystemParameters), _system.Attributes.ParametersTypeDefinition);
            Assert.True(typeof(AssecoSystemParameters).GetProperty("StoreKey")!.GetCustomAttribute<SystemParameterAttribute>()!.Sensetive);
            // SetSystemParameters must reject a parameters object of any other type with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => _system.SetSystemParameters(new OtherParameters()));
        }

        [Theory]
        [InlineData(OrderChargeType.DirectCharge, "Auth")]
        [InlineData(OrderChargeType.PreAuthorization, "PreAuth")]
        public async Task PayAsync_SendsTheOrder(OrderChargeType chargeType, string type)
        {
            var response = await _system.PayAsync(Order(chargeType));

            // Each path is read through Sent and compared by position with the expected values;
            // Type depends on the charge type under test.
            Assert.Equal(new[] { type, "03/27", "12.5", "12.50", "x", "3", "Ada Lovelace", "Izmir" },
                new[] { "Type", "Expires", "Total", "OrderItemList/OrderItem/Total", "Extra/NOTE", "Taksit", "BillTo/Name", "ShipTo/City" }.Select(Sent));
            Assert.True(response.Success);
            Assert.Equal(Approved, response.Content);
        }

        [Fact]
        public async Task PayAsync_Declined_GivesTheGatewaysError()
        {
            _gateway.Reply = "<CC5Response><Response>Declined</Response><ProcReturnCode>05</ProcReturnCode><ErrMsg>No funds</ErrMsg></CC5Response>";

            var response = await _system.PayAsync(Order());

            Assert.False(response.Success);
            Assert.Equal("No funds", response.Error);
        }

        [Fact]
        public async Task Create3dPaymentAsync_PostsTheCardWithAVer3Hash()
        {
            var form = (await _system.Create3dPaymentAsync(Order())).Content;

            Assert.Contains("action=\"http://gw/3d\" method=\"POST\"", form);
            var fields = Fields(form);
            // Card type "1" matches what CreditCardUtility.GetCardBrand gives for a number
            // starting with 4.
            Assert.Equal(("4111111111111111", "1", "3d"), (fields["pan"], fields["cardType"], fields["storetype"]));
            // Recomputing the hash from the decoded form fields checks that the plug-in hashed
            // exactly the values it put in the form.
            Assert.Equal(Ver3Hash(fields), fields["hash"]);
        }

        [Fact]
        public async Task Create3dPaymentAsync_OverrideFieldsReplaceOrAddAndAreHashed()
        {
            var order = Order();
            // lang should replace the form's "tr" value, refresh is a new field given as an int
            // and written through ToString, and amount is overridden; the hash check then shows
            // that overrides are applied before hashing.
            order.OverrideFields = new Dictionary<string, object> { { "lang", "en" }, { "refresh", 5 }, { "amount", "9.00" } };

            var form = (await _system.Create3dPaymentAsync(order)).Content;

            Assert.Contains("name=\"lang\" value=\"en\"", form);
            Assert.DoesNotContain("value=\"tr\"", form);
            Assert.Contains("name=\"refresh\" value=\"5\"", form);
            var fields = Fields(form);
            Assert.Equal(Ver3Hash(fields), fields["hash"]);
        }

        [Theory]
        [InlineData(OrderChargeType.DirectCharge, "AUTH")]
        [InlineData(OrderChargeType.PreAuthorization, "PreAuth")]
        public async Task Complete3dPaymentAsync_SendsWhatTheGatePostedBack(OrderChargeType chargeType, string type)
        {
            // The gate's md, eci, xid, cavv and expiry must be sent as Number, PayerSecurityLevel,
            // PayerTxnId, PayerAuthenticationCode and Expires; a direct charge is expected as
            // "AUTH" here but as "Auth" from PayAsync.
            var response = await _system.Complete3dPaymentAsync(Order(chargeType), GateForm());

            Assert.Equal(new[] { type, "MD1", "05", "X1", "C1", "03/27" },
                new[] { "Type", "Number", "PayerSecurityLevel", "PayerTxnId", "PayerAuthenticationCode", "Expires" }.Select(Sent));
            Assert.True(response.Success);
        }

        [Theory]
        [InlineData("0", null)]
        [InlineData("1", "06")]
        public async Task Complete3dPaymentAsync_RefusesAFailedOrAlteredAuthentication(string mdStatus, string? alteredEci)
        {
            // mdStatus 0 marks a failed authentication, and eci 06 set after hashing leaves the
            // hash stale; either way the plug-in must answer without calling the gateway, so
            // Request stays null.
            var form = GateForm(mdStatus);
            if (alteredEci is not null)
                form["eci"] = alteredEci;

            var response = await _system.Complete3dPaymentAsync(Order(), form);

            Assert.False(response.Success);
            Assert.Null(_gateway.Request);
        }

        [Fact]
        public async Task VoidAsync_VoidsTheOrder()
        {
            var response = await _system.VoidAsync(new VoidRequest { OrderId = "o1" });

            Assert.Equal(("Void", "o1"), (Sent("Type"), Sent("OrderId")));
            Assert.True(response.Success);
        }

        [Fact]
        public async Task RefundAsync_RefundsTheAmount()
        {
            // 5.555 is expected to go out as 5.56, so the refund amount is rounded to two
            // decimals, and the currency goes out as its number.
            var response = await _system.RefundAsync(new RefundRequest { OrderId = "o1", Amount = 5.555m, Currency = new Currency { Number = 949 } });

            Assert.Equal(("Credit", "5.56", "949"), (Sent("Type"), Sent("Total"), Sent("Currency")));
            Assert.True(response.Success);
        }

        [Theory]
        [InlineData(0, null)]
        [InlineData(7.25, "7.25")]
        public async Task ProvisionCommitAsync_CapturesWithOrWithoutAmount(decimal amount, string? total)
        {
            var response = await _system.ProvisionCommitAsync(new ProvisionCommitModel { OrderId = "o1", Amount = amount });

            // An amount of zero must leave out Total entirely, so Sent gives null, while 7.25 is
            // sent as 7.25.
            Assert.Equal(("PostAuth", total), (Sent("Type"), Sent("Total")));
            Assert.True(response.Success);
        }

        [Fact]
        public async Task InquiryOrderAsync_AsksTheOrderStatus()
        {
            var result = await _system.InquiryOrderAsync(new OrderStatusQuery { OrderId = "o1" });

            // A status query sends no Type element and asks with Extra/ORDERSTATUS SOR; the
            // reply's leaf elements, such as ORDERSTATUS, come back through ResponseAsDictionary.
            Assert.Equal((null, "SOR"), (Sent("Type"), Sent("Extra/ORDERSTATUS")));
            Assert.True(result.Success);
            Assert.Equal("CHARGED", result.ResponseAsDictionary["ORDERSTATUS"]);
        }

        [Fact]
        public async Task ExecuteAsync_PostsDataInIso88599WithTheExtraHeaders()
        {
            // Resolves the typed client directly so that its transport can be checked without the
            // plug-in.
            var client = _services.GetRequiredService<AssecoSystemClient>();

            var response = await client.ExecuteAsync("http://gw/api", new XDocument(new XElement("R", "ş")), new Dictionary<string, string> { { "X-Trace", "t1" } });

            // The expected body is the XML without a declaration, URL-encoded with lowercase hex
            // after DATA=, one byte per character.
            Assert.Equal(Encoding.Latin1.GetBytes("DATA=%3cR%3e%fe%3c%2fR%3e"), _gateway.Body); // ş is 0xFE in ISO-8859-9
            Assert.Equal("t1", _gateway.Request!.Headers.GetValues("X-Trace").Single());
            Assert.Equal((200, Approved), (response.StatusCode, response.ResponseContent));

            // A second call without headers must not carry X-Trace, so extra headers belong to
            // each request rather than to the shared HttpClient.
            await client.ExecuteAsync("http://gw/api", new XDocument(new XElement("R")));
            Assert.False(_gateway.Request.Headers.Contains("X-Trace"));
        }

        /// <summary>
        /// Parameters of a foreign type, used for the rejection check.
        /// </summary>
        class OtherParameters : SystemParametersBase
        {
        }

        /// <summary>
        /// Fake transport that keeps only the last request, so assertions always see the most
        /// recent call.
        /// </summary>
        class Gateway : HttpMessageHandler
        {
            public string Reply = Approved;
            public HttpRequestMessage? Request;
            public byte[] Body = Array.Empty<byte>();

            /// <summary>
            /// Drops the five-character "DATA=" prefix, URL-decodes the rest as ISO-8859-9 and
            /// parses it, so DATA must be the only form field.
            /// </summary>
            public XElement Sent => XElement.Parse(HttpUtility.UrlDecode(Encoding.ASCII.GetString(Body).Substring(5), Encoding.GetEncoding(28599)));

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Request = request;
                // The body is kept as raw bytes so that the encoding test can compare exact bytes.
                Body = await request.Content!.ReadAsByteArrayAsync(cancellationToken);
                // Every call gets status 200 with the current Reply text, whatever was sent.
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Reply) };
            }
        }
    }
}
