using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Telbeto.PaymentSystem.Sdk;
using Telbeto.PaymentSystem.Sdk.Module;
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
        const string Approved = "<CC5Response><OrderId>o1</OrderId><Response>Approved</Response><ProcReturnCode>00</ProcReturnCode><ErrMsg></ErrMsg><Extra><ORDERSTATUS>CHARGED</ORDERSTATUS></Extra></CC5Response>";

        readonly Gateway _gateway = new Gateway();
        readonly AssecoSystemParameters _parameters = new AssecoSystemParameters { Name = "api", Password = "pw", ClientId = "100", StoreKey = "KEY", Host = "http://gateway.test/api", SecurePaymentURL = "http://gateway.test/3d" };
        readonly IServiceProvider _services;
        readonly SystemBase _system;

        public AssecoSystemTests()
        {
            var services = new ServiceCollection().AddLogging().AddAssecoSystem();
            services.AddHttpClient<AssecoSystemClient>().ConfigurePrimaryHttpMessageHandler(() => _gateway);
            _services = services.BuildServiceProvider().CreateScope().ServiceProvider;
            _system = _services.GetRequiredKeyedService<SystemBase>(SystemBase.GetDefinition<AssecoSystem>()!.Key);
            _system.SetSystemParameters(_parameters);
        }

        static OrderRequest Order(OrderChargeType chargeType = OrderChargeType.DirectCharge) => new OrderRequest
        {
            ChargeType = chargeType,
            OrderId = "o1",
            TotalAmount = 12.5m,
            Currency = new Currency { Number = 949 },
            CreditCard = new CreditCard { CardNumber = "4111111111111111", ExpireMonth = 3, ExpireYear = 2027, Cvv = "123" },
            ReturnURL = "http://shop.test/return",
            Installment = 3,
            Products = new[] { new Product { Code = "p1", Quantity = 2, Price = 6.25m } },
            AdditionalData = new Dictionary<string, string> { { "NOTE", "x" } },
            Invoice = new Address { Name = "Ada", Surname = "Lovelace" },
            Shipping = new Address { City = "Izmir" }
        };

        [Fact]
        public void AddAssecoSystem_RegistersTheSystemUnderItsKey()
        {
            Assert.Equal("asseco", SystemBase.GetDefinition<AssecoSystem>()!.Key);
            Assert.IsType<AssecoSystem>(_system);
        }

        [Fact]
        public void Attributes_NameTheParametersType_AndOtherParametersAreRefused()
        {
            Assert.Equal(typeof(AssecoSystemParameters), _system.Attributes.ParametersTypeDefinition);
            Assert.True(typeof(AssecoSystemParameters).GetProperty("StoreKey")!.GetCustomAttribute<SystemParameterAttribute>()!.Sensetive);
            Assert.Throws<ArgumentException>(() => _system.SetSystemParameters(new OtherParameters()));
        }

        [Theory]
        [InlineData(OrderChargeType.DirectCharge, "Auth")]
        [InlineData(OrderChargeType.PreAuthorization, "PreAuth")]
        public async Task PayAsync_SendsTheOrder(OrderChargeType chargeType, string type)
        {
            var response = await ((ICardPaymentModule)_system).PayAsync(Order(chargeType));

            var sent = _gateway.Sent;
            Assert.Equal(type, sent.Element("Type")!.Value);
            Assert.Equal("03/27", sent.Element("Expires")!.Value);
            Assert.Equal("12.5", sent.Element("Total")!.Value);
            Assert.Equal("12.50", sent.Element("OrderItemList")!.Element("OrderItem")!.Element("Total")!.Value);
            Assert.Equal("x", sent.Element("Extra")!.Element("NOTE")!.Value);
            Assert.Equal("3", sent.Element("Taksit")!.Value);
            Assert.Equal("Ada Lovelace", sent.Element("BillTo")!.Element("Name")!.Value);
            Assert.Equal("Izmir", sent.Element("ShipTo")!.Element("City")!.Value);
            Assert.True(response.Success);
            Assert.Equal(Approved, response.Content);
            Assert.Equal("CHARGED", response.ResponseAsDictionary["ORDERSTATUS"]);
        }

        [Fact]
        public async Task PayAsync_Declined_GivesTheGatewaysError()
        {
            _gateway.Reply = "<CC5Response><Response>Declined</Response><ProcReturnCode>05</ProcReturnCode><ErrMsg>Not sufficient funds</ErrMsg></CC5Response>";

            var response = await ((ICardPaymentModule)_system).PayAsync(Order());

            Assert.False(response.Success);
            Assert.Equal("Not sufficient funds", response.Error);
        }

        [Fact]
        public async Task Create3dPaymentAsync_PostsTheCardWithAVer3Hash()
        {
            var form = await ((I3dSecureCardModule)_system).Create3dPaymentAsync(Order());

            Assert.Contains("action=\"http://gateway.test/3d\" method=\"POST\"", form.Content);
            var fields = Regex.Matches(form.Content, "name=\"([^\"]*)\" value=\"([^\"]*)\"")
                .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            Assert.Equal("4111111111111111", fields["pan"]);
            Assert.Equal("1", fields["cardType"]);
            Assert.Equal("3d", fields["storetype"]);
            var plain = string.Join("|", fields.Where(f => f.Key != "hash").OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase).Select(f => f.Value)) + "|KEY";
            Assert.Equal(Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(plain))), fields["hash"]);
        }

        [Fact]
        public async Task Create3dPaymentAsync_OverrideFieldsReplaceOrAdd()
        {
            var order = Order();
            order.OverrideFields = new Dictionary<string, object> { { "lang", "en" }, { "refreshtime", 5 } };

            var form = await ((I3dSecureCardModule)_system).Create3dPaymentAsync(order);

            Assert.Contains("name=\"lang\" value=\"en\"", form.Content);
            Assert.DoesNotContain("value=\"tr\"", form.Content);
            Assert.Contains("name=\"refreshtime\" value=\"5\"", form.Content);
        }

        [Theory]
        [InlineData(OrderChargeType.DirectCharge, "AUTH")]
        [InlineData(OrderChargeType.PreAuthorization, "PROV")]
        public async Task Complete3dPaymentAsync_SendsWhatTheGatePostedBack(OrderChargeType chargeType, string type)
        {
            var form = new Dictionary<string, string> { { "md", "MD1" }, { "eci", "05" }, { "xid", "X1" }, { "cavv", "C1" }, { "Ecom_Payment_Card_ExpDate_Month", "03" }, { "Ecom_Payment_Card_ExpDate_Year", "27" } };

            var response = await ((I3dSecureCardModule)_system).Complete3dPaymentAsync(Order(chargeType), form);

            var sent = _gateway.Sent;
            Assert.Equal(type, sent.Element("Type")!.Value);
            Assert.Equal("MD1", sent.Element("Number")!.Value);
            Assert.Equal("05", sent.Element("PayerSecurityLevel")!.Value);
            Assert.Equal("X1", sent.Element("PayerTxnId")!.Value);
            Assert.Equal("C1", sent.Element("PayerAuthenticationCode")!.Value);
            Assert.Equal("03/27", sent.Element("Expires")!.Value);
            Assert.True(response.Success);
        }

        [Fact]
        public async Task VoidAsync_VoidsTheOrder()
        {
            var response = await ((IReversePaymentModule)_system).VoidAsync(new VoidRequest { OrderId = "o1" });

            Assert.Equal("Void", _gateway.Sent.Element("Type")!.Value);
            Assert.Equal("o1", _gateway.Sent.Element("OrderId")!.Value);
            Assert.True(response.Success);
        }

        [Fact]
        public async Task RefundAsync_RefundsTheAmount()
        {
            var response = await ((IReversePaymentModule)_system).RefundAsync(new RefundRequest { OrderId = "o1", Amount = 5.555m, Currency = new Currency { Number = 949 } });

            Assert.Equal("Credit", _gateway.Sent.Element("Type")!.Value);
            Assert.Equal("5.56", _gateway.Sent.Element("Total")!.Value);
            Assert.Equal("949", _gateway.Sent.Element("Currency")!.Value);
            Assert.True(response.Success);
        }

        [Theory]
        [InlineData(0, null)]
        [InlineData(7.25, "7.25")]
        public async Task ProvisionCommitAsync_CapturesWithOrWithoutAmount(decimal amount, string? total)
        {
            var response = await ((ICardProvisioningModule)_system).ProvisionCommitAsync(new ProvisionCommitModel { OrderId = "o1", Amount = amount });

            Assert.Equal("PostAuth", _gateway.Sent.Element("Type")!.Value);
            Assert.Equal(total, _gateway.Sent.Element("Total")?.Value);
            Assert.True(response.Success);
        }

        [Fact]
        public async Task InquiryOrderAsync_AsksTheOrderStatus()
        {
            var result = await ((ITransactionInquiryModule)_system).InquiryOrderAsync(new OrderStatusQuery { OrderId = "o1" });

            Assert.Null(_gateway.Sent.Element("Type"));
            Assert.Equal("SOR", _gateway.Sent.Element("Extra")!.Element("ORDERSTATUS")!.Value);
            Assert.Equal(ResultType.Succeed, result.ResultType);
            Assert.True(result.Success);
            Assert.Equal("CHARGED", result.ResponseAsDictionary["ORDERSTATUS"]);
        }

        [Fact]
        public async Task ExecuteAsync_PostsDataInIso88599WithTheExtraHeaders()
        {
            var client = _services.GetRequiredService<AssecoSystemClient>();

            var response = await client.ExecuteAsync("http://gateway.test/api", new XDocument(new XElement("R", "ş")), new Dictionary<string, string> { { "X-Trace", "t1" } });

            Assert.Equal(Encoding.ASCII.GetBytes("DATA=<R>").Concat(new byte[] { 0xFE }).Concat(Encoding.ASCII.GetBytes("</R>")), _gateway.Body);
            Assert.Equal("application/x-www-form-urlencoded", _gateway.Request!.Content!.Headers.ContentType!.MediaType);
            Assert.Equal("t1", _gateway.Request.Headers.GetValues("X-Trace").Single());
            Assert.Equal(200, response.StatusCode);
            Assert.Equal(Approved, response.ResponseContent);
        }

        class OtherParameters : SystemParametersBase
        {
        }

        class Gateway : HttpMessageHandler
        {
            public string Reply = Approved;
            public HttpRequestMessage? Request;
            public byte[] Body = Array.Empty<byte>();

            public XElement Sent => XElement.Parse(Encoding.GetEncoding(28599).GetString(Body).Substring("DATA=".Length));

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Request = request;
                Body = await request.Content!.ReadAsByteArrayAsync(cancellationToken);
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Reply) };
            }
        }
    }
}
