/*
 * Converts between bytes and RFC 4648 Base32 text with the SimpleBase library, leaving off the '='
 * padding.
 */
using SimpleBase;

namespace Mivolix.PrintAdmin.Common.Encrypt
{
    /// <summary>
    /// Base32（RFC 4648、パディングなし）
    /// </summary>
    public static class Base32Encoding
    {
        public static string ToString(byte[] data)
        {
            return Base32.Rfc4648.Encode(data, false);
        }

        public static byte[] ToBytes(string text)
        {
            return Base32.Rfc4648.Decode(text);
        }
    }
}
