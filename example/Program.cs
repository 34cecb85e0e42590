// Does the payment platform's part: loads the plug-in, configures it and runs one job,
// reading its request as JSON from standard input.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Telbeto.PaymentSystem.Asseco;
using Telbeto.PaymentSystem.Sdk;
using Telbeto.PaymentSystem.Sdk.Module;
using Telbeto.PaymentSystem.Sdk.Types.Order;
using Telbeto.PaymentSystem.Sdk.Types.OrderCheck;
using Telbeto.PaymentSystem.Sdk.Types.Provision;
using Telbeto.PaymentSystem.Sdk.Types.ReversePayment;

// Case-insensitive names accept camelCase request JSON, enums such as ChargeType are written by
// name, and relaxed escaping leaves non-ASCII text readable in the output.
var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Converters = { new JsonStringEnumConverter() } };

using var scope = new ServiceCollection().AddLogging().AddAssecoSystem().BuildServiceProvider().CreateScope();
// The plug-in is looked up by the Key of its SystemDefinitionAttribute; if that attribute is
// absent, GetDefinition gives null and reading .Key throws NullReferenceException.
var system = scope.ServiceProvider.GetRequiredKeyedService<SystemBase>(SystemBase.GetDefinition<AssecoSystem>()!.Key);
var settings = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
// appsettings.json next to the executable is read as whatever parameters type the plug-in names,
// so its keys must match that type's properties.
system.SetSystemParameters((SystemParametersBase)JsonSerializer.Deserialize(settings, system.Attributes.ParametersTypeDefinition, json)!);

var input = Console.In.ReadToEnd();
// Input is read once, and each command parses that same text as its own request type.
T Read<T>() => JsonSerializer.Deserialize<T>(input, json)!;
Task<OrderResponse> Complete3d(Complete3dRequest request) => ((I3dSecureCardModule)system).Complete3dPaymentAsync(request.Order, request.Form);

// The first argument picks the module interface; the cast throws if the plug-in does not implement
// it, and a missing or unknown argument throws the usage text.
object result = args.FirstOrDefault() switch
{
    "pay" => await ((ICardPaymentModule)system).PayAsync(Read<OrderRequest>()),
    "3d-form" => (await ((I3dSecureCardModule)system).Create3dPaymentAsync(Read<OrderRequest>())).Content,
    "3d-complete" => await Complete3d(Read<Complete3dRequest>()),
    "void" => await ((IReversePaymentModule)system).VoidAsync(Read<VoidRequest>()),
    "refund" => await ((IReversePaymentModule)system).RefundAsync(Read<RefundRequest>()),
    "postauth" => await ((ICardProvisioningModule)system).ProvisionCommitAsync(Read<ProvisionCommitModel>()),
    "inquiry" => await ((ITransactionInquiryModule)system).InquiryOrderAsync(Read<OrderStatusQuery>()),
    _ => throw new ArgumentException("usage: dotnet run --project example -- pay|3d-form|3d-complete|void|refund|postauth|inquiry < request.json")
};

// Only 3d-form yields a string, the HTML page, which is printed raw; the other results are printed
// as indented JSON.
Console.WriteLine(result as string ?? JsonSerializer.Serialize(result, json));

record Complete3dRequest(OrderRequest Order, Dictionary<string, string> Form);
