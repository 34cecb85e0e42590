/*
 * Gives "1" for numbers starting with 4 and "2" for four-digit prefixes 5100–5599 or 2221–2720,
 * otherwise empty; a prefix that is shorter than four characters or not numeric throws instead.
 */
namespace Telbeto.Utility.Misc
{
    public static class CreditCardUtility
    {
        public static string GetCardBrand(string cardNumber)
        {
            if (cardNumber.StartsWith('4'))
                return "1";

            int prefix = int.Parse(cardNumber.Substring(0, 4));
            if ((prefix >= 5100 && prefix <= 5599) || (prefix >= 2221 && prefix <= 2720))
                return "2";

            return "";
        }
    }
}
