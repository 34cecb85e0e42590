// Stand-in for the bank's virtual POS gateway, written from what the plug-in sends and reads:
// the XML API (/servlet/cc5ApiServer) and the 3D gate (/servlet/est3Dgate). Orders live in memory.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var app = WebApplication.CreateBuilder(args).Build();
var merchant = app.Configuration.GetSection("Merchant");
var orders = new Dictionary<string, Order>();
var secureCards = new Dictionary<string, (string Pan, string Xid, string Cavv)>();

app.MapPost("/servlet/cc5ApiServer", async (HttpRequest http) =>
{
    var body = await new StreamReader(http.Body, Encoding.GetEncoding(28599)).ReadToEndAsync();
    var request = XElement.Parse(HttpUtility.ParseQueryString(body, Encoding.GetEncoding(28599))["DATA"]!);
    string Get(string name) => request.Element(name)?.Value ?? "";
    var orderId = Get("OrderId");
    decimal? total = request.Element("Total") is { } t ? decimal.Parse(t.Value, CultureInfo.InvariantCulture) : null;

    if (Get("Name") != merchant["Name"] || Get("Password") != merchant["Password"] || Get("ClientId") != merchant["ClientId"])
        return Reply(orderId, "Error", "99", "Invalid merchant credentials");

    lock (orders)
    {
        orders.TryGetValue(orderId, out var order);
        var type = Get("Type").ToLowerInvariant();
        string? declined;
        if (type is "auth" or "preauth")
        {
            var pan = Get("Number");
            if (request.Element("PayerTxnId") is not null)
                pan = secureCards.TryGetValue(pan, out var card) && card.Xid == Get("PayerTxnId") && card.Cavv == Get("PayerAuthenticationCode") ? card.Pan : "";
            // Approval here rests only on the Luhn check, the MM/yy expiry and an unused order id;
            // the bank's gateway also passes the authorisation to the card issuer, which can
            // decline it for other reasons such as insufficient funds.
            declined = pan == "" ? "3D authentication not recognised"
                : !Luhn(pan) ? "Invalid card number"
                : !DateTime.TryParseExact(Get("Expires"), "MM/yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expires) || expires.AddMonths(1) <= DateTime.Today ? "Card expired"
                : order is not null ? "Order already exists"
                : null;
            if (declined is null)
                orders[orderId] = new Order { State = type == "auth" ? "CHARGED" : "PREAUTHORISED", Total = total ?? 0 };
        }
        else if (type == "postauth")
        {
            declined = order?.State != "PREAUTHORISED" ? "No pre-authorisation to capture" : total > order.Total ? "Amount exceeds pre-authorisation" : null;
            if (declined is null)
                (order!.State, order.Total) = ("CHARGED", total ?? order.Total);
        }
        else if (type == "void")
        {
            declined = order is null ? "Order not found" : order.State == "VOIDED" ? "Order already voided" : null;
            if (declined is null)
                order!.State = "VOIDED";
        }
        else if (type == "credit")
        {
            declined = order?.State != "CHARGED" ? "No charged order to refund" : (total ?? 0) > order.Total - order.Refunded ? "Amount exceeds refundable" : null;
            if (declined is null)
                order!.Refunded += total ?? order.Total - order.Refunded;
        }
        else if (type == "" && request.Element("Extra")?.Element("ORDERSTATUS")?.Value == "SOR")
        {
            if (order is null)
                return Reply(orderId, "Declined", "05", "Order not found");
            return Reply(orderId, "Approved", "00", "", new XElement("Extra", new XElement("ORDERSTATUS", order.State),
                new XElement("TOTAL", order.Total), new XElement("REFUNDED", order.Refunded)));
        }
        else
            return Reply(orderId, "Error", "99", "Unsupported request type");

        return declined is null ? Reply(orderId, "Approved", "00", "") : Reply(orderId, "Declined", "05", declined);
    }
});

// The stub performs no cardholder authentication: mdStatus is 1 whenever the posted hash matches,
// and the page posts straight back to okUrl. The bank's 3D gate first runs the issuer's 3D Secure
// check and sets mdStatus from its outcome.
app.MapPost("/servlet/est3Dgate", async (HttpRequest http) =>
{
    var form = (await http.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString());
    var hashOk = Hash(form) == form.GetValueOrDefault("hash");
    var fields = new Dictionary<string, string> { ["oid"] = form.GetValueOrDefault("oid", ""), ["mdStatus"] = hashOk ? "1" : "0" };
    foreach (var name in new[] { "Ecom_Payment_Card_ExpDate_Month", "Ecom_Payment_Card_ExpDate_Year" })
        fields[name] = form.GetValueOrDefault(name, "");
    if (hashOk)
    {
        var card = (Pan: form.GetValueOrDefault("pan", ""), Xid: Token(), Cavv: Token());
        var md = Token();
        lock (orders)
            secureCards[md] = card;
        (fields["md"], fields["eci"], fields["xid"], fields["cavv"]) = (md, "05", card.Xid, card.Cavv);
    }
    else
        fields["ErrMsg"] = "Hash mismatch";
    fields["HASH"] = Hash(fields);
    var inputs = string.Concat(fields.Select(f => $"<input type=\"hidden\" name=\"{f.Key}\" value=\"{WebUtility.HtmlEncode(f.Value)}\" />"));
    var action = WebUtility.HtmlEncode(form.GetValueOrDefault(hashOk ? "okUrl" : "failUrl"));
    return Results.Content($"<html><body onload=\"document.forms[0].submit()\"><form action=\"{action}\" method=\"post\">{inputs}</form></body></html>", "text/html");
});

app.Run();

// ver3: every posted field but the hash itself and encoding, sorted by name, then the store key.
string Hash(Dictionary<string, string> fields) => Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes(string.Join("|",
    fields.Where(f => !f.Key.Equals("hash", StringComparison.OrdinalIgnoreCase) && f.Key != "encoding").OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase).Select(f => f.Value)) + "|" + merchant["StoreKey"])));

static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));

static bool Luhn(string pan) => pan.Length >= 12 && pan.All(char.IsDigit)
    && pan.Reverse().Select((c, i) => i % 2 == 0 ? c - '0' : (c - '0') * 2 % 10 + (c - '0') * 2 / 10).Sum() % 10 == 0;

static IResult Reply(string orderId, string response, string code, string error, XElement? extra = null) =>
    Results.Content(new XElement("CC5Response", new XElement("OrderId", orderId), new XElement("Response", response),
        new XElement("ProcReturnCode", code), new XElement("ErrMsg", error),
        new XElement("AuthCode", code == "00" ? RandomNumberGenerator.GetInt32(100000, 999999).ToString() : ""),
        new XElement("TransId", Guid.NewGuid().ToString("N")), extra).ToString(), "text/xml; charset=utf-8");

sealed class Order
{
    public string State { get; set; } = "";

    public decimal Total { get; set; }

    public decimal Refunded { get; set; }
}
