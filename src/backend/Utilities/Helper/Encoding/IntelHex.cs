/*
 * Reads an Intel HEX text file into records and lets callers pull a byte range out of it. Parse
 * tracks a base address that the latest extended address record sets and adds to each following
 * record's ExtendedAddress; Data then lays the data records onto a 0xFF-filled buffer by those
 * absolute addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utilities;

namespace Encoding
{
    public class IntelHex
    {
        private readonly List<Record> _records = new List<Record>();
        
        public static IntelHex Parse(string fileName)
        {
            var intelHex = new IntelHex();
            using (var streamReader = new StreamReader(fileName))
            {
                uint extendedAddress = 0;
                while (!streamReader.EndOfStream)
                {
                    var line = streamReader.ReadLine();
                    if (line == null)
                    {
                        continue;
                    }

                    line = line.Trim();
                    if (line.Equals(""))
                    {
                        continue;
                    }

                    // The record is parsed with the base in force before it, so an address record
                    // only affects the records that follow it.
                    var record = Record.ParseRecord(line, extendedAddress);

                    if (record.Type == Record.Types.ExtendedLinearAddress)
                    {
                        // On a little-endian host the two data bytes become the upper 16 bits;
                        // e.g. 0x08 0x00 gives 0x08000000.
                        extendedAddress = BitConverter.ToUInt32(new byte[] {0, 0, record.Data[1], record.Data[0]}, 0);
                    }
                    else if (record.Type == Record.Types.ExtendedSegmentAddress)
                    {
                        // The 16-bit segment value is shifted left by 4; e.g. 0x12 0x34 gives
                        // 0x12340.
                        extendedAddress = (uint)BitConverter.ToUInt16(new byte[] {record.Data[1], record.Data[0]}, 0) << 4;
                    }

                    intelHex._records.Add(record);
                }
            }

            return intelHex;
        }

        /// <summary>
        /// Bytes no record covers stay 0xFF; where records overlap, the later one in the file wins.
        /// </summary>
        public List<byte> Data(uint address, uint size)
        {
            var data = new List<byte>();
            for (uint i = 0; i < size; ++i)
            {
                data.Add(0xFF);
            }

            var recordData = _records.Where(record => record.Type == Record.Types.Data);
            foreach (var record in recordData)
            {
                var recordDataCount = record.Data.Count();
                // Overlap of the request with the record; e.g. a request at 0x100 for 0x10 bytes
                // and a 16-byte record at 0x108 overlap on 0x108-0x10F, so record bytes 0-7 go to
                // result bytes 8-15.
                var overlapStart = Math.Max(address, record.ExtendedAddress);
                var overlapEnd = Math.Min(address + size, record.ExtendedAddress + recordDataCount);

                if (overlapStart >= overlapEnd)
                {
                    continue;
                }

                for (var i = 0; i < (overlapEnd - overlapStart); ++i)
                {
                    data[(int)(i + (overlapStart - address))] =
                        record.Data[(int)(i + (overlapStart - record.ExtendedAddress))];
                }
            }

            return data;
        }

        public class Record
        {
            public readonly ushort Address;
            public readonly byte Checksum;
            public readonly List<byte> Data;
            public readonly uint ExtendedAddress;
            public readonly Types Type;

            internal Record(Types type, ushort address, uint extendedAddress, byte checksum, List<byte> data)
            {
                Type = type;
                Address = address;
                ExtendedAddress = extendedAddress;
                Checksum = checksum;
                Data = data;
            }

            /// <summary>
            /// Expects ':' followed by hex: byte 0 length, bytes 1-2 big-endian address, byte 3
            /// type, then data and a final checksum byte; the length byte is not used, data is
            /// everything between type and checksum, and the checksum is stored, not checked.
            /// </summary>
            public static Record ParseRecord(string line, uint baseAddress)
            {
                line = line.Trim();

                if (line.ElementAt(0) != ':')
                {
                    throw new Exception("Invalid input.");
                }

                var lineBytes = Hex.ToBytes(line.Substring(1), 0).ToList();

                // The address bytes are reversed for BitConverter on a little-endian host.
                var address = BitConverter.ToUInt16(lineBytes.GetRange(1, 2).AsEnumerable().Reverse().ToArray(), 0);
                var type = (Types) lineBytes[3];
                var checksum = lineBytes[lineBytes.Count() - 1];

                var data = new List<byte>();
                for (var i = 4; i < lineBytes.Count() - 1; ++i)
                {
                    data.Add(lineBytes[i]);
                }

                return new Record(type, address, baseAddress + address, checksum, data);
            }

            /// <summary>
            /// Sums length, type, both address bytes and data modulo 256, then takes the two's
            /// complement; a sum ignores byte order, so the host order of the address bytes does
            /// not matter. E.g. a sum of 0xE2 gives 0x1E.
            /// </summary>
            public byte CalculateChecksum()
            {
                byte checksum = (byte)Data.Count();
                
                checksum += (byte) Type;
                checksum = BitConverter.GetBytes(Address).Aggregate(checksum, (current, b) => (byte) (current + b));
                checksum = Data.Aggregate(checksum, (current, b) => (byte) (current + b));

                return (byte)(~checksum + 1);
            }

            public bool ChecksumIsValid()
            {
                return (CalculateChecksum() == Checksum);
            }

            /// <summary>
            /// Declared in Intel HEX order, so type bytes 0 to 5 cast straight to these values.
            /// </summary>
            public enum Types
            {
                Data,
                EndOfFile,
                ExtendedSegmentAddress,
                StartSegmentAddress,
                ExtendedLinearAddress,
                StartLinearAddress
            }
        }
    }
}
