/*
 * Converts between hex text and bytes, with an optional 0x prefix and lower case, plus fixed-width
 * upper-case forms for 16-bit and 32-bit values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utilities
{
    public static class Hex
    {
        public static byte[] ToBytes(string hex, int startIndex)
        {
            return Convert.FromHexString(hex.Substring(startIndex));
        }

        public static byte ToByte(string hex)
        {
            // Single throws unless the text holds exactly one byte, that is two hex digits.
            return ToBytes(hex, 0).Single();
        }

        public static string ToHexString(byte value, bool prefix, bool upperCase)
        {
            return ToHexString(new[] { value }, prefix, upperCase);
        }

        public static string ToHexString(IEnumerable<byte> bytes, bool prefix, bool upperCase)
        {
            var hex = Convert.ToHexString(bytes.ToArray());
            return (prefix ? "0x" : "") + (upperCase ? hex : hex.ToLowerInvariant());
        }

        public static string ToHexString(this ushort value)
        {
            return value.ToString("X4");
        }

        public static string ToHexString(this uint value)
        {
            // Pads to eight digits, so 0x10030 prints as 00010030.
            return value.ToString("X8");
        }
    }
}
