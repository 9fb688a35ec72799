/*
 * Computes a CRC-16 over bytes, most significant bit first, with polynomial 0x1021 and no final
 * XOR. The caller supplies the seed, so one result can seed the next call and continue over more
 * bytes.
 */
using System.Collections.Generic;

namespace Utilities.CRC
{
    public static class Crc16Ccitt
    {
        private const ushort Polynomial = 0x1021;

        public static ushort ProcessBytes(IEnumerable<byte> bytes, ushort seed)
        {
            var crc = seed;
            foreach (var b in bytes)
            {
                crc ^= (ushort)(b << 8);
                for (var bit = 0; bit < 8; ++bit)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ Polynomial) : (ushort)(crc << 1);
                }
            }

            return crc;
        }
    }
}
