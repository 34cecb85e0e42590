/*
 * Registers the Asseco payment system with dependency injection: a typed HttpClient for
 * AssecoSystemClient, and AssecoSystem as a scoped SystemBase keyed by its definition's key.
 */
using System.Text;
using Telbeto.PaymentSystem.Asseco;
using Telbeto.PaymentSystem.Sdk;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AssecoVpsExtension
    {
        public static IServiceCollection AddAssecoSystem(this IServiceCollection services)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            SystemDefinitionAttribute? definition = SystemBase.GetDefinition<AssecoSystem>();
            services.AddHttpClient<AssecoSystemClient>();
            services.AddKeyedScoped<SystemBase, AssecoSystem>(definition.Key);

            return services;
        }
    }
}
