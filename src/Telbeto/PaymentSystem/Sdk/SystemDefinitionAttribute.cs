/*
 * Tags a plug-in class with an id, key and name; the example program resolves plug-ins by Key.
 */
namespace Telbeto.PaymentSystem.Sdk
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SystemDefinitionAttribute : Attribute
    {
        public string Id { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }
    }
}
