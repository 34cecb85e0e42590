/*
 * Base for payment-system plug-ins that expose their capabilities and take parameters;
 * GetDefinition reads a type's SystemDefinitionAttribute by reflection, or gives null when the
 * attribute is absent.
 */
using System.Reflection;

namespace Telbeto.PaymentSystem.Sdk
{
    public abstract class SystemBase
    {
        public abstract SystemAttributes Attributes { get; }

        public abstract void SetSystemParameters(SystemParametersBase parameters);

        public static SystemDefinitionAttribute? GetDefinition<T>()
        {
            return typeof(T).GetCustomAttribute<SystemDefinitionAttribute>();
        }
    }
}
