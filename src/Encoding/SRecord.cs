/*
 * Builds, reads and writes Motorola S-record text: SRecord holds an ordered list of Record lines,
 * each with a type, address, data bytes and a derived length and checksum. The first constructor
 * splits a byte block into S3 data records at consecutive addresses, then appends an S5 count and
 * an S7 record carrying the base address, with an optional S0 header in front. Parse reads a file
 * line by line through Record.ParseRecord, which peels type, length, address, data and checksum
 * off the string in that order and rejects lines whose recomputed length or checksum differ.
 * ToString writes one record per line.
 */
namespace Encoding
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using Utilities;

	public class SRecord
    {
        public List<Record> Records { get; private set; }

        /// <summary>
        /// Holds the path for parsed files and placeholder text for records built in memory.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// A recordSizeLimit of 0 means only the record's own cap of 250 data bytes for S3 applies.
        /// With null or empty data no record is made at all, so the header is dropped too.
        /// </summary>
        public SRecord(uint baseAddress = 0, IEnumerable<byte> data = null, string headerString = null, int recordSizeLimit = 0)
        {
            this.FileName = "N/A";
            this.Records = new List<Record>();
            Record header = null;
            if (headerString != null)
            {
                header = new Record(Record.Types.S0, 0, new List<byte>(Encoding.ASCII.GetBytes(headerString)));
            }

            var currentAddress = baseAddress;
            if (data != null)
            {
                // Working copy consumed from the front; each pass removes exactly the bytes the
                // new record took. Example: 600 bytes with no limit give records of 250, 250 and
                // 100 bytes at base, base+250 and base+500.
                var dataToAssign = new List<byte>(data.ToList());
                while (dataToAssign.Any())
                {
                    var record = new Record(Record.Types.S3, currentAddress, dataToAssign, recordSizeLimit);
                    dataToAssign.RemoveRange(0, record.Data.Count());
                    currentAddress += (uint)record.Data.Count();
                    this.Records.Add(record);
                }
            }

            // only add count and terminator if we have data records
            if (this.Records.Count > 0)
            {
                // The count goes into the address field and is taken before the header is
                // inserted, so it counts only the data records.
                this.Records.Add(new Record(Record.Types.S5, (uint)this.Records.Count));

                // add header if we have one
                if (header != null)
                {
                    this.Records.Insert(0, header);
                }
                // The terminator carries the base address, not the end address.
                this.Records.Add(new Record(Record.Types.S7, baseAddress));
            }
        }

        /// <summary>
        /// Wraps the given list directly without adding count or terminator records, so later
        /// changes to Records are also seen through the caller's list.
        /// </summary>
        public SRecord(List<Record> records)
        {
            this.FileName = "None";
            this.Records = records;
        }

        [Serializable]
        public class ParsingException : Exception
        {
            public ParsingException(string message)
                : base(message)
            {
            }
        }

        public static SRecord Parse(string filename)
        {
            // Uses the parameterless form of the first constructor, which leaves Records empty for
            // the loop to fill.
            var retval = new SRecord { FileName = filename };
            var lineCount = 0;
            using (var reader = new StreamReader(filename))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Surrounding whitespace is trimmed and blank lines are skipped so they never
                    // reach the record parser.
                    line = line.Trim();
                    if (line == string.Empty)
                    {
                        continue;
                    }

                    var record = Record.ParseRecord(line);
                    switch (record.Type)
                    {
                        case Record.Types.S5:
                            // An S5 record must hold the number of S1, S2 and S3 records read
                            // before it; records of other types are stored but never counted.
                            if (record.Address != lineCount)
                            {
                                Record.ThrowParseException(line, "record count", "0x" + lineCount.ToString("X4"), "0x" + record.Address.ToString("X4"));
                            }

                            break;
                        case Record.Types.S1:
                        case Record.Types.S2:
                        case Record.Types.S3:
                            lineCount++;
                            break;
                        default:
                            break;
                    }

                    retval.Records.Add(record);
                }
            }

            return retval;
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            foreach (var record in this.Records)
            {
                stringBuilder.AppendLine(record.ToString());
            }

            return stringBuilder.ToString();
        }

        public class Record
        {
            /// <summary>
            /// Data longer than the record can hold is cut to 255 minus the address size minus one
            /// checksum byte, e.g. 252 bytes for S1 and 250 for S3, and further to recordSizeLimit
            /// when that is nonzero. Callers read Data.Count to learn how much was taken.
            /// </summary>
            public Record(Types type, uint address = 0, IEnumerable<byte> data = null, int recordSizeLimit = 0)
            {
                this.Type = type;
                this.Address = address;
                this.Data = new List<byte>();
                if (data != null)
                {
                    var maxDataSize = 255 - GetAddressSize(this.Type) - SizeChecksum;

                    if (recordSizeLimit != 0)
                    {
                        maxDataSize = Math.Min(maxDataSize, recordSizeLimit);
                    }

                    this.Data.AddRange(data.Take(Math.Min(data.Count(), maxDataSize)));
                }
            }

            /// <summary>
            /// The enum names double as the two-character prefixes that ParseType matches and
            /// ToString writes.
            /// </summary>
            public enum Types
            {
                S0,
                S1,
                S2,
                S3,
                S5,
                S7,
                S8,
                S9
            }

            public Types Type { get; private set; }

            /// <summary>
            /// Byte count after the length field: address bytes, data bytes and one checksum byte.
            /// </summary>
            public byte Length
            {
                get
                {
                    return (byte)(GetAddressSize(this.Type) + this.Data.Count() + SizeChecksum);
                }
            }

            private const byte Size16BitAddress = 2;

            private const byte Size24BitAddress = 3;

            private const byte Size32BitAddress = 4;

            private const byte SizeChecksum = 1;

            public uint Address { get; private set; }

            public List<byte> Data { get; private set; }

            /// <summary>
            /// Ones' complement of the low byte of the sum of length, address bytes and data bytes.
            /// Example: S1 at 0x1234 with data 0x01 has length 4, sum 0x04+0x12+0x34+0x01 = 0x4B,
            /// checksum 0xB4.
            /// </summary>
            public byte Checksum
            {
                get
                {
                    byte checksum = 0;
                    checksum += this.Length;
                    checksum = this.GetAddressBytes(GetAddressSize(this.Type)).Aggregate(checksum, (current, b) => (byte)(current + b));
                    checksum = this.Data.Aggregate(checksum, (current, b) => (byte)(current + b));

                    return (byte)~checksum;
                }
            }

            /// <summary>
            /// S0, S1, S5 and S9 use two address bytes, S2 and S8 three, and S3 and S7 fall through
            /// to four.
            /// </summary>
            private static byte GetAddressSize(Types recordType)
            {
                switch (recordType)
                {
                    case Types.S0:
                    case Types.S1:
                    case Types.S5:
                    case Types.S9:
                        return Size16BitAddress;
                    case Types.S2:
                    case Types.S8:
                        return Size24BitAddress;
                    default:
                        return Size32BitAddress;
                }
            }

            /// <summary>
            /// The reversed prefix must come out most-significant first to match ParseAddress,
            /// which shifts earlier bytes up as it reads; both the checksum and ToString depend on
            /// this order.
            /// </summary>
            private IEnumerable<byte> GetAddressBytes(byte addressSize)
            {
                return DataConverter.GetBytes(this.Address, Utilities.Constants.Endian.Little).Take(addressSize).Reverse();
            }

            /// <summary>
            /// Each helper consumes its field from the front of input through ref, so the call
            /// order type, length, address, data, checksum is fixed. Example: "S104123401B4" yields
            /// S1, length 4, address 0x1234, data 0x01 and checksum 0xB4, and both checks pass.
            /// </summary>
            public static Record ParseRecord(string input)
            {
                // keep a copy of the original string.
                var inputIn = input;

                var type = ParseType(ref input);

                var length = ParseLength(ref input);

                var address = ParseAddress(ref input, type);

                var data = ParseData(ref input);

                var checksum = ParseChecksum(ref input);

                // Rebuilding the record recomputes length and checksum from the parsed fields; it
                // also truncates overlong data, which then shows up as a length mismatch.
                var record = new Record(type, address, data);
                if (record.Length != length)
                {
                    ThrowParseException(inputIn, "length", "0x" + record.Length.ToString("X2"), "0x" + length.ToString("X2"));
                }

                if (record.Checksum != checksum)
                {
                    ThrowParseException(inputIn, "checksum", Hex.ToHexString(record.Checksum, true, true), Hex.ToHexString(checksum, true, true));
                }

                return record;
            }

            /// <summary>
            /// Always throws. Format slot 0 is the newline, and slots 1 to 4 are the line, the
            /// problem, and the expected and actual values.
            /// </summary>
            internal static void ThrowParseException(string srec, string issue, string expected, string actual)
            {
                throw new ParsingException(string.Format("Error parsing '{1}'.{0}Invalid SRecord {2}.{0}\tExpected: {3}{0}\tActual: {4}", Environment.NewLine, srec, issue, expected, actual));
            }

            public override string ToString()
            {
                return string.Format("{0}{1}{2}{3}{4}", this.Type, Hex.ToHexString(this.Length, false, true), Hex.ToHexString(this.GetAddressBytes(GetAddressSize(this.Type)), false, true), Hex.ToHexString(Data, false, true), Hex.ToHexString(this.Checksum, false, true));
            }

            private static Types ParseType(ref string input)
            {
                Types type;
                if (input.StartsWith(Types.S0.ToString()))
                {
                    type = Types.S0;
                }
                else if (input.StartsWith(Types.S1.ToString()))
                {
                    type = Types.S1;
                }
                else if (input.StartsWith(Types.S2.ToString()))
                {
                    type = Types.S2;
                }
                else if (input.StartsWith(Types.S3.ToString()))
                {
                    type = Types.S3;
                }
                else if (input.StartsWith(Types.S5.ToString()))
                {
                    type = Types.S5;
                }
                else if (input.StartsWith(Types.S7.ToString()))
                {
                    type = Types.S7;
                }
                else if (input.StartsWith(Types.S8.ToString()))
                {
                    type = Types.S8;
                }
                else if (input.StartsWith(Types.S9.ToString()))
                {
                    type = Types.S9;
                }
                else
                {
                    throw new ParsingException(string.Format("Error parsing SRecord type. Expected S<0-3|5|7-9>, got {0}", input));
                }

                // Every prefix is two characters, so the remainder starts at the length field.
                input = input.Remove(0, 2);
                return type;
            }

            private static byte ParseLength(ref string input)
            {
                byte length;
                try
                {
                    // Only the first two characters are read here; the declared length is checked
                    // later against the rebuilt record.
                    length = Hex.ToByte(input.Substring(0, 2));
                }
                catch
                {
                    throw new ParsingException("Error parsing length");
                }

                input = input.Remove(0, 2);
                return length;
            }

            private static uint ParseAddress(ref string input, Types type)
            {
                try
                {
                    uint address = 0;
                    var addressSize = GetAddressSize(type);

                    // Of the bytes decoded from the rest of the line, only the first addressSize
                    // are used, read big-endian: bytes 0x12, 0x34 give 0x1234.
                    foreach (var b in Hex.ToBytes(input, 0).ToList().GetRange(0, addressSize))
                    {
                        address <<= 8;
                        address |= b;
                    }

                    // Two hex characters per address byte.
                    input = input.Remove(0, addressSize * 2);
                    return address;
                }
                catch (Exception e)
                {
                    throw new ParsingException("Error parsing address: " + e.Message);
                }
            }

            private static IEnumerable<byte> ParseData(ref string input)
            {
                List<byte> data;
                try
                {
                    data = Hex.ToBytes(input, 0).ToList();
                }
                catch
                {
                    throw new ParsingException("Error parsing data");
                }

                // The decoded rest of the line still ends with the checksum byte, which is dropped
                // here so that only data remains.
                data.RemoveAt(data.Count - 1);

                // Removing only the data characters leaves the checksum's two characters for
                // ParseChecksum.
                input = input.Remove(0, data.Count * 2);
                return data;
            }

            private static byte ParseChecksum(ref string input)
            {
                byte output;
                try
                {
                    // By now input should hold only the checksum's two characters.
                    output = Hex.ToByte(input);
                }
                catch
                {
                    throw new ParsingException("Error parsing checksum");
                }

                input = input.Remove(0, 2);
                return output;
            }
        }
    }
}
