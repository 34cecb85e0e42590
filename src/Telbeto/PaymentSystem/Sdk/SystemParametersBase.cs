/*
 * Empty base for the parameter objects passed to SetSystemParameters.
 */
namespace Telbeto.PaymentSystem.Sdk
{
    public abstract class SystemParametersBase
    {
    }
}
