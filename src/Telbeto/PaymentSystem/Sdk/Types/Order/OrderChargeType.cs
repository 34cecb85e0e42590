/*
 * Says whether an order is charged at once or only pre-authorised.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.Order
{
    public enum OrderChargeType
    {
        DirectCharge,
        PreAuthorization
    }
}
