/*
 * Hashes the text's bytes in the given encoding with SHA-512 and returns the digest through the
 * converter, which yields Base64.
 */
using System.Security.Cryptography;
using System.Text;

namespace Telbeto.Utility.Security
{
    public static class CryptoUtility
    {
        public static string ComputeSha512AndConvert(ToBase64Converter converter, string text, Encoding encoding)
        {
            return converter.Convert(SHA512.HashData(encoding.GetBytes(text)));
        }
    }
}
