/*
 * Computes the CRC-32 checksum of a byte array as an unsigned 32-bit value with System.IO.Hashing.
 */
using System.IO.Hashing;

namespace Mivolix.PrintAdmin.Common.Encrypt
{
    /// <summary>
    /// CRC-32
    /// </summary>
    public static class CRC32
    {
        public static uint Calc(byte[] data)
        {
            return Crc32.HashToUInt32(data);
        }
    }
}
