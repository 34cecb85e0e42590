/*
 * Flags a parameters property as sensitive or editable; Editable defaults to true.
 */
namespace Telbeto.PaymentSystem.Sdk
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SystemParameterAttribute : Attribute
    {
        public bool Sensetive { get; set; }

        public bool Editable { get; set; } = true;
    }
}
