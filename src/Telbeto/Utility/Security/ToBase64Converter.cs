/*
 * Encodes bytes as Base64; global:: stops the Telbeto.System namespace from hiding System.
 */
namespace Telbeto.Utility.Security
{
    public class ToBase64Converter
    {
        public string Convert(byte[] bytes)
        {
            return global::System.Convert.ToBase64String(bytes);
        }
    }
}
