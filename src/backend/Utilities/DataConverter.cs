/*
 * Converts unsigned integers to and from byte sequences in a chosen byte order. It builds on
 * BitConverter, which uses the machine's order, and reverses the bytes when the two orders differ.
 */
using System;
using System.Collections.Generic;
using Utilities.Constants;

namespace Utilities
{
    public static class DataConverter
    {
        public static byte[] GetBytes(ushort value, Endian endian)
        {
            return InOrder(BitConverter.GetBytes(value), endian);
        }

        public static byte[] GetBytes(uint value, Endian endian)
        {
            return InOrder(BitConverter.GetBytes(value), endian);
        }

        public static byte[] GetBytes(int value, Endian endian)
        {
            // The cast keeps the bit pattern, so -1 becomes FF FF FF FF.
            return GetBytes((uint)value, endian);
        }

        public static ushort ToUInt16(this List<byte> bytes, int index, Endian endian)
        {
            // Copies two bytes starting at index, so the caller's list is never reordered; if
            // fewer than two bytes are left, GetRange throws. Example: 12 34 read as big endian
            // gives 0x1234.
            return BitConverter.ToUInt16(InOrder(bytes.GetRange(index, 2).ToArray(), endian), 0);
        }

        public static uint ToUInt32(this List<byte> bytes, int index, Endian endian)
        {
            return BitConverter.ToUInt32(InOrder(bytes.GetRange(index, 4).ToArray(), endian), 0);
        }

        public static byte ToByte(this List<byte> bytes, int index)
        {
            return bytes[index];
        }

        // Swaps between the machine's byte order and the one asked for; the same call serves both ways.
        private static byte[] InOrder(byte[] bytes, Endian endian)
        {
            if (BitConverter.IsLittleEndian != (endian == Endian.Little))
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }
    }
}
