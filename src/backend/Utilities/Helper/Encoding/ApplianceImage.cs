/*
 * Loads a firmware image from S-record data or from raw sections, reads a fixed-layout header from
 * the first section's bytes, and checks the header and image CRC-16 values before the object is
 * used. All three constructors pass through Constructor, which builds an ImageHeader over the
 * sections, works out byte order and CRC seed from the stored header CRC, then checksums the
 * joined section data. The header types keep no copies of the bytes: their fields are decoded from
 * the first section on each access, using the image's current Endianess. Section groups adjacent
 * data records and can split itself around filler-only chunks, ToSRecord writes the sections back
 * out, and GenerateRandomImage builds a matching test image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Utilities;
using Utilities.Constants;
using Utilities.CRC;

namespace Encoding
{
    public class ApplianceImage
    {
        /// <summary>
        /// Holds the data of the first S0 record when loaded from file, or the ASCII bytes of the
        /// given text; ToSRecord writes it as a leading S0 record only when it is non-empty.
        /// </summary>
        private readonly List<byte> _metadata = new List<byte>();

        /// <summary>
        /// The header CRC may match one of two seeds: CrcSeed is tried first and this one second,
        /// while GenerateRandomImage always uses CrcSeed.
        /// </summary>
        private const ushort DeprecatedCrcSeed = 0x0000;
        public const ushort CrcSeed = 0x1021;

        /// <summary>
        /// Set by DetermineCrcAndEndianess and used by CheckCrc for both header and image; when the
        /// header is not validated it is never assigned, so the image check runs with the field's
        /// default.
        /// </summary>
        private ushort _seed;

        /// <summary>
        /// Byte order of every multi-byte header field; it starts as Little and may be switched to
        /// Big while the header CRC is being matched.
        /// </summary>
        public Endian Endianess { get; private set; }

        /// <summary>
        /// The image CRC stored in the first two bytes of the first section, read in the current
        /// byte order.
        /// </summary>
        public ushort Crc { get { return (Header.ImageCrc); } }

        public ApplianceImage.ImageHeader Header { get; private set; }

        public IEnumerable<Section> Sections { get; private set; }

        public String FileName { get; private set; }

        /// <summary>
        /// Parses the S-record file, turns its data records into sections and validates them;
        /// S-record parse failures are rethrown as ArgumentException carrying the parser's message.
        /// </summary>
        public ApplianceImage(String filename, bool validateHeader = true, bool validateImage = true)
        {
            try
            {
                var srecord = SRecord.Parse(filename);

                Constructor(Section.Parse(srecord), validateHeader, validateImage);
                // Must come after Constructor, which resets FileName to an empty string.
                FileName = srecord.FileName;

                // Only the first S0 record becomes metadata; the break ignores any later ones.
                foreach (var record in srecord.Records.Where(record => record.Type == SRecord.Record.Types.S0))
                {
                    _metadata = record.Data;
                    break;
                }
            }
            catch (SRecord.ParsingException e)
            {
                throw new ArgumentException("Could not parse SRecord from file. Reason: " + e.Message);
            }
        }
 
        /// <summary>
        /// Runs both checks on the given sections and stores the text as ASCII metadata for the S0
        /// record.
        /// </summary>
        public ApplianceImage(IEnumerable<Section> sections, string metaData)
        {
            Constructor(sections);
            _metadata = System.Text.Encoding.ASCII.GetBytes(metaData).ToList();
        }

        /// <summary>
        /// Checks the header but not the image CRC, then moves the section to the start address of
        /// the first page listed in its own header, which needs at least one page or First throws.
        /// </summary>
        public ApplianceImage(Section section, bool validateHeader = true)
        {
            Constructor(new List<Section>{section}, validateHeader, false);
			Sections.First().Address = Header.Pages.First().StartAddress;
        }

        /// <summary>
        /// Endianess is reset before the header is built so every validation starts little-endian,
        /// and the header must exist before DetermineCrcAndEndianess, which reads the stored CRC
        /// and header length through it.
        /// </summary>
        private void Constructor(IEnumerable<Section> sections, bool validateHeader = true, bool validateImage = true)
        {
            Endianess = Endian.Little;
            Sections = sections;
            Header = new ImageHeader(this);
            if (validateHeader)
            {
                // Sets both _seed and Endianess, or throws if no seed and byte-order pair
                // reproduces the stored header CRC.
                DetermineCrcAndEndianess();
                // The first four header bytes hold the image and header CRCs, so they are left out
                // of the header checksum.
                CheckCrc("Header", Header.ToBytes().Skip(4), Header.Crc);
            }
            if (validateImage)
            {
                var imageBytes = new List<byte>();
                foreach (var section in Sections)
                {
                    // A section that starts strictly before the local parametric block and reaches
                    // at least its end has that block cut out of the checksummed bytes; e.g. a
                    // section at 0x1000 with 0x100 bytes and a block at 0x1040 of 4 items of 8
                    // bytes (end 0x1060) contributes bytes 0x00-0x3F and 0x60-0xFF.
                    if (Header.LocalParametricData.ItemCount > 0 &&
                        section.Address < Header.LocalParametricData.StartAddress &&
                        section.Address + section.Data.Count >= Header.LocalParametricData.EndAddress)
                    {
                        // Complicated matter, should not happen.
                        var startByteCount = Header.LocalParametricData.StartAddress - section.Address;
                        var endByteCount = Header.LocalParametricData.EndAddress - section.Address;

                        var beforeData = section.Data.GetRange(0, (int)startByteCount);
                        var afterData = section.Data.GetRange((int)endByteCount, section.Data.Count - (int)endByteCount);
                        imageBytes.AddRange(beforeData);
                        imageBytes.AddRange(afterData);
                    }
                    else
                    {
                        imageBytes.AddRange(section.Data);
                    }
                }

                // The first two joined bytes are the stored image CRC itself, so they are skipped;
                // this assumes the header sits at the start of the first section.
                CheckCrc("Image", imageBytes.Skip(2), Crc);
            }

            FileName = "";
        }

        /// <summary>
        /// Recomputes CRC-16-CCITT over the bytes with the chosen seed and throws ArgumentException
        /// showing stored and computed values in hex on a mismatch.
        /// </summary>
        private void CheckCrc(string crcName, IEnumerable<byte> bytes, UInt16 expected)
        {
            var actual = Crc16Ccitt.ProcessBytes(bytes, _seed);
            if (actual != expected)
            {
                throw new ArgumentException("Invalid " + crcName + " CRC. File: 0x" +
                                            expected.ToHexString() + ". Calculated: 0x" + actual.ToHexString());
            }
        }

        /// <summary>
        /// The computed CRC does not depend on Endianess, but the stored Header.Crc does, so
        /// flipping Endianess rereads it in the other byte order; on true Endianess is left at the
        /// matching order, on false it is left Big.
        /// </summary>
        private bool CheckSeed(IEnumerable<byte> headerBytes, UInt16 seed)
        {
            var actual = Crc16Ccitt.ProcessBytes(headerBytes, seed);
            Endianess = Endian.Little;
            if (actual == Header.Crc)
            {
                return true;
            }
            Endianess = Endian.Big;
            return (actual == Header.Crc);
        }

        /// <summary>
        /// Tries CrcSeed and then the other seed, each first little-endian and then big-endian, so
        /// four combinations in that order; on failure Endianess is put back to Little before
        /// throwing.
        /// </summary>
        private void DetermineCrcAndEndianess()
        {
           // The header length comes from the single page-count byte, which needs no byte order,
           // so this list stays the same across all tries.
           var headerBytes = Header.ToBytes().Skip(4).ToList();

            if (CheckSeed(headerBytes, CrcSeed))
            {
                _seed = CrcSeed;
                return;
            }
            if (CheckSeed(headerBytes, DeprecatedCrcSeed))
            {
                _seed = DeprecatedCrcSeed;
                return;
            }
            Endianess = Endian.Little;
            throw new ArgumentException("Unable to determine CRC and Endianess of the image.");
        }

        /// <summary>
        /// Each section is encoded on its own and only its S3 records are kept, so the other
        /// records those encodings produce are dropped and rebuilt once for the whole image;
        /// recordSizeLimit is passed through unchanged.
        /// </summary>
        public SRecord ToSRecord(int recordSizeLimit = 0)
        {
            var sRecords = Sections.Select(section =>
                new SRecord(section.Address, section.Data.ToList(), null, recordSizeLimit)).ToList();
            var records = new List<SRecord.Record>();

            foreach (var sRecord in sRecords)
            {
                records.AddRange(sRecord.Records.Where(record => record.Type == SRecord.Record.Types.S3));
            }

            // The S5 count is taken before S5, S7 and S0 are added, so it counts data records
            // only; S7 gets the first data record's address because S0 is put at the front only
            // afterwards.
            records.Add(new SRecord.Record(SRecord.Record.Types.S5,
                                           (uint)records.Count));
            records.Add(new SRecord.Record(SRecord.Record.Types.S7,
                                           records.First().Address));
            if (_metadata.Any())
            {
                records.Insert(0,new SRecord.Record(SRecord.Record.Types.S0, 0, _metadata));
            }

            return new SRecord(records);
        }

        public override String ToString()
        {
            return ToSRecord().ToString();
        }

        /// <summary>
        /// Views the header at the start of the first section: image CRC at 0, header CRC at 2,
        /// version bytes at 4-7, three 16-bit ids and the hardware version at 8-15, image type at
        /// 16, local data at 18-23, execution start address at 24, page count at 31, then an 8-byte
        /// start/end pair per page from offset 32.
        /// </summary>
        public class ImageHeader
        {
            public const int StaticHeaderSize = 32;

            private readonly ApplianceImage _image;
            private Section Section { get { return _image.Sections.First(); } }

            public Endian Endianess { get { return _image.Endianess; } }

            public ushort ImageCrc { get { return Section.Data.ToUInt16(0, Endianess); } }

            public ushort Crc { get { return Section.Data.ToUInt16(2, Endianess); } }

            public List<byte> Version { get { return Section.Data.GetRange(4, 4); } }

            public ushort ApplicationImageId { get { return Section.Data.ToUInt16(8, Endianess); } }

            public ushort ParametricDataImageId { get { return Section.Data.ToUInt16(10, Endianess); } }

            public ushort AuxiliaryImageId { get { return Section.Data.ToUInt16(12, Endianess); } }

            public ushort HardwareVersion { get { return Section.Data.ToUInt16(14, Endianess); } }

            public byte ImageType { get { return Section.Data.ToByte(16); } }

            public LocalData LocalParametricData { get; private set; }

            public UInt32 StartAddress { get { return Section.Data.ToUInt32(24, Endianess); } }

            public byte NumberOfPages { get { return Section.Data.ToByte(31); } }

            public List<Page> Pages { get; private set; }

            internal ImageHeader(ApplianceImage image)
            {
                // LocalData and Page only store the image and an index, so building them reads
                // nothing but the page count.
                _image = image;
                LocalParametricData = new LocalData(_image);
                Pages = new List<Page>();
                for (var i = 0; i < NumberOfPages; ++i)
                {
                    Pages.Add(new Page(_image, i));
                }
            }

            /// <summary>
            /// Returns the fixed 32 bytes plus 8 per page; e.g. 3 pages give 56 bytes.
            /// </summary>
            public IEnumerable<byte> ToBytes()
            {
                return  Section.Data.GetRange(0, StaticHeaderSize + (8 * NumberOfPages));
            }

            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.AppendLine("Image CRC: " + ImageCrc.ToHexString());
                sb.AppendLine("Header CRC: " + Crc.ToHexString());
                sb.AppendLine("Version: " + string.Join(".", Version));
                sb.AppendLine(" - Critical:");
                sb.AppendLine("  - Major: " + Version[0]);
                sb.AppendLine("  - Minor: " + Version[1]);
                sb.AppendLine(" - Non-Critical:");
                sb.AppendLine("  - Major: " + Version[2]);
                sb.AppendLine("  - Minor: " + Version[3]);
                sb.AppendLine("Image IDs:");
                sb.AppendLine(" - Application: " + ApplicationImageId);
                sb.AppendLine(" - Parametric Data: " + ParametricDataImageId);
                sb.AppendLine(" - Auxiliary: " + AuxiliaryImageId);
                sb.AppendLine("Hardware Version: " + HardwareVersion);
                sb.Append("Image Type:");
                sb.Append(" - (" + ImageType + ") ");
                // Only the four known image types get a name after the number.
                switch (ImageType)
                {
                    case (byte)Constants.ImageType.Bootloader:
                        sb.AppendLine("Bootloader");
                        break;
                    case (byte)Constants.ImageType.Application:
                        sb.AppendLine("Application");
                        break;
                    case (byte)Constants.ImageType.Parametric:
                        sb.AppendLine("Parametric");
                        break;
                    case (byte)Constants.ImageType.Auxiliary:
                        sb.AppendLine("Auxiliary");
                        break;
                }
                sb.AppendLine("Local Parametric Data:");
                sb.AppendLine(" - Item Size: " + LocalParametricData.ItemSize);
                sb.AppendLine(" - Item Count: " + LocalParametricData.ItemCount);
                sb.AppendLine(" - Start Address: " + LocalParametricData.StartAddress.ToHexString());
                sb.AppendLine("Execution Start Address: " + StartAddress.ToHexString());
                sb.AppendLine("Page Information:");
                sb.AppendLine(" - Count: " + NumberOfPages);
                foreach (var page in Pages)
                {
                    sb.AppendLine(" - Page " + Pages.IndexOf(page) + ":");
                    sb.AppendLine("  - Start Address: " + page.StartAddress.ToHexString());
                    sb.AppendLine("  - End Address: " + page.EndAddress.ToHexString());
                }
                return sb.ToString();
            }

            /// <summary>
            /// Describes the local parametric block from header byte 18 (item size), byte 19 (item
            /// count) and bytes 20-23 (start address).
            /// </summary>
            public class LocalData
            {
                private readonly ApplianceImage _image;
                private Section Section { get { return _image.Header.Section; } }

                public byte ItemSize { get { return Section.Data[18]; } }

                public byte ItemCount { get { return Section.Data[19]; } }

                public UInt32 StartAddress { get { return Section.Data.ToUInt32(20, _image.Endianess); } }

                /// <summary>
                /// The end is exclusive, computed as start plus count times size; e.g. start 0x2000
                /// with 10 items of 6 bytes gives 0x203C.
                /// </summary>
                public uint EndAddress { get { return (uint) (StartAddress + ItemCount*ItemSize); } }

                internal LocalData(ApplianceImage image)
                {
                    _image = image;
                }
            }

            /// <summary>
            /// One page-table entry: page n's start address sits at offset 32 + 8n and its end
            /// address four bytes later.
            /// </summary>
            public class Page
            {
                public const int PageAddressSize = 4;

                private readonly ApplianceImage _image;
                private readonly int _pageNumber;
                private Section Section { get { return _image.Header.Section; } }

                public UInt32 StartAddress { get { return Section.Data.ToUInt32(StaticHeaderSize + (8 * _pageNumber), _image.Endianess); } }

                public uint EndAddress {  get { return Section.Data.ToUInt32(StaticHeaderSize + PageAddressSize + (8 * _pageNumber), _image.Endianess); } }

                internal Page(ApplianceImage image, int pageNumber)
                {
                    _image = image;
                    _pageNumber = pageNumber;
                }
            }
        }

        /// <summary>
        /// A contiguous run of bytes starting at Address; Address can only be changed from within
        /// the assembly, as the single-section constructor does.
        /// </summary>
        public class Section
        {
            public uint Address { get; internal set; }

            public List<byte> Data { get; private set; }

            public Section(uint address, List<byte> data)
            {
                Address = address;
                Data = data;
            }

            /// <summary>
            /// Optimizes each section on its own and joins the results in input order.
            /// </summary>
            public static IEnumerable<Section> OptimizeForProgramming(IEnumerable<Section> sections, byte alignment, byte emptyMemory)
            {
                var optimizedSections = new List<Section>();
                foreach (var section in sections)
                {
                    optimizedSections.AddRange(section.Optimize(alignment, emptyMemory));
                }

                return optimizedSections;
            }

            /// <summary>
            /// This method will optimize the size of the image
            /// by just leaving the sections that need to be programmed.
            /// </summary>
            private IEnumerable<Section> Optimize(byte alignment, byte emptyMemory)
            {
                var optimizedSections = new List<Section>();

                var remaining = Data.ToList();

                // You need at least 8 byte chunks to optimize.
                alignment = Math.Max((byte)8, alignment);

                var currentIndex = (uint)0;

                var newSection = new Section(Address, new List<byte>());

                while (remaining.Any())
                {
                    // Chunks are counted from the section start, not from absolute address
                    // boundaries, and the last chunk may be shorter than alignment.
                    var count = Math.Min(alignment, remaining.Count());
                    // currentIndex moves forward before the chunk is tested, so it already points
                    // past the chunk when a new section has to start after an empty one.
                    currentIndex += (uint)count;

                    var allMatched = true;
                    for (var i = 0; i < count; ++i)
                    {
                        if (remaining[i] != emptyMemory)
                        {
                            allMatched = false;
                        }
                    }

                    if (!allMatched)
                    {
                        newSection.Data.AddRange(remaining.GetRange(0, count));
                    }
                    else
                    {
                        if (newSection.Data.Any())
                        {
                            optimizedSections.Add(newSection);
                        }
                        // A chunk made only of emptyMemory bytes closes the current section and
                        // starts a new one right after it; e.g. at 0x100 with alignment 8 and 24
                        // bytes whose bytes 8-15 are empty, the result is 8 bytes at 0x100 and 8
                        // bytes at 0x110. Runs of empty chunks add no empty sections, since only
                        // non-empty ones are kept.
                        newSection = new Section(Address + currentIndex, new List<byte>());
                    }

                    remaining.RemoveRange(0, count);
                }
                if (newSection.Data.Any())
                {
                    optimizedSections.Add(newSection);
                }

                return optimizedSections;
            }

            /// <summary>
            /// Collects S1, S2 and S3 records in file order and merges runs where each record
            /// starts exactly where the previous one ends; records are not sorted, so adjacent data
            /// listed out of order becomes separate sections. E.g. 16 bytes at 0x00, 16 at 0x10,
            /// then a record at 0x40 give a 32-byte section at 0x00 and one at 0x40.
            /// </summary>
            public static IEnumerable<Section> Parse(SRecord srecord)
            {
                var sections = new List<Section>();

                var dataRecords = new List<SRecord.Record>();
                foreach (var record in srecord.Records)
                {
                    switch (record.Type)
                    {
                        case SRecord.Record.Types.S1:
                        case SRecord.Record.Types.S2:
                        case SRecord.Record.Types.S3:
                            dataRecords.Add(record);
                            break;
                    }
                }
                // A file with no data records yields no sections.
                if (!dataRecords.Any())
                {
                    return sections;
                }

                while (dataRecords.Any())
                {
                    if (dataRecords.Count == 1)
                    {
                        sections.Add(new Section(dataRecords.First().Address,
                                                 dataRecords.First().Data));
                        dataRecords.RemoveAt(0);
                        continue;
                    }

                    var currentRecord = dataRecords.First();
                    var groupSize = 1;
                    // groupSize counts the leading records that chain together; the loop stops at
                    // the first gap or overlap.
                    for (var i = 1; i < dataRecords.Count; ++i)
                    {
                        if (currentRecord.Address + currentRecord.Data.Count != dataRecords[i].Address)
                        {
                            break;
                        }
                        currentRecord = dataRecords[i];
                        ++groupSize;
                    }

                    var toAdd = dataRecords.GetRange(0, groupSize);
                    var section = new Section(toAdd.First().Address, new List<byte>());
                    foreach (var record in toAdd)
                    {
                        section.Data.AddRange(record.Data);
                    }

                    sections.Add(section);
                    dataRecords.RemoveRange(0, groupSize);
                }

                return sections;
            }
        }
 
        public static class Constants
        {
            public enum ImageType : byte
            {
                Bootloader = 0x01, 
                Application = 0x02, 
                Parametric = 0x03, 
                Auxiliary = 0x04,
            }
        }

        /// <summary>
        /// Builds a test image of power-of-two pages with a valid header and image CRC, a random
        /// mix of filler-only and random-byte pages and no local parametric data, then validates it
        /// through the sections constructor.
        /// </summary>
        public static ApplianceImage GenerateRandomImage(UInt32 startAddress, UInt32 blockSize, Byte numberOfBlocks, Constants.ImageType imageType, 
                                                Byte filler, Endian endianess)
        {
            // The header takes 32 bytes plus 8 per page; e.g. 4 blocks need 64 bytes.
            var headerSize = ImageHeader.StaticHeaderSize + numberOfBlocks * ImageHeader.Page.PageAddressSize * 2;

            // A power of two has a single bit set, so x & (x - 1) is zero; e.g. 0x400 & 0x3FF = 0
            // but 0x300 & 0x2FF = 0x200.
            if (blockSize == 0 || (blockSize & (blockSize - 1)) != 0)
            {
                throw new ArgumentException("Block Size needs to be a power of 2, was " + blockSize);
            }

            if (blockSize < headerSize)
            {
                throw new ArgumentException(string.Format("Block Size needs to be at least {0} bytes long to accommodate header.", headerSize));
            }

            // The header is built without its first four CRC bytes, so the header CRC can be
            // computed over exactly what the checker reads.
            var data = new List<byte>();
            const int versionSize = 8;
            // Four single bytes fill the version field, then the 16-bit values 4 to 7 fill the
            // three image ids and the hardware version.
            for (var i = 0; i < versionSize/2; ++i)
            {
                data.Add((byte)i); // To use (less unlikely) test values.
            }

            for (var i = 0; i < versionSize/2; ++i)
            {
                data.AddRange(DataConverter.GetBytes((ushort)(i + versionSize/2), endianess)); 
            }

            // The image type lands at offset 16, with one filler byte at 17.
            data.Add((byte)imageType);
            data.Add(filler);

            // Six zeros give an item size, item count and start address of zero, so the image
            // check never cuts out a local data block.
            for (byte i = 0; i < 6; ++i)
            {
                data.Add(0);
            }

            // The header size is written into the execution start address field at offset 24;
            // three filler bytes then bring the page count to offset 31.
            data.AddRange(DataConverter.GetBytes(headerSize, endianess));

            for (var i = 0; i < 3; ++i)
            {
                data.Add(filler);
            }

            data.Add(numberOfBlocks);
            var currentAddress = startAddress;
            // Each page runs from its start to one byte before the next; e.g. start 0x8000 and
            // block 0x400 give 0x8000-0x83FF, then 0x8400-0x87FF.
            for (var i = 0; i < numberOfBlocks; ++i)
            {
                data.AddRange(DataConverter.GetBytes(currentAddress, endianess));
                currentAddress += blockSize;
                data.AddRange(DataConverter.GetBytes(currentAddress - 1, endianess));
            }

            // The header CRC with CrcSeed goes in first, then two filler bytes hold the place of
            // the image CRC at offset 0.
            data.InsertRange(0, DataConverter.GetBytes(Crc16Ccitt.ProcessBytes(data, ApplianceImage.CrcSeed), endianess));
            data.Insert(0, filler);
            data.Insert(0, filler);

            while (data.Count() < blockSize)
            {
                data.Add(filler);
            }

            var rand = new Random();
            // rand.Next(emptyNessRand) is below 1 with chance 1/emptyNessRand, and always when
            // emptyNessRand is 0 or 1, so one draw per image sets how often later blocks stay
            // empty.
            var emptyNessRand = rand.Next(10);

            var totalSize = numberOfBlocks*blockSize;
            while (data.Count() < totalSize)
            {
                if (rand.Next(emptyNessRand) < 1)
                {
                    for (var i = 0; i < blockSize; ++i)
                    {
                        data.Add(filler);
                    }
                }
                else
                {
                    for (var i = 0; i < blockSize; ++i)
                    {
                        data.Add((byte)rand.Next(256));
                    }
                }
            }

            // The placeholder is dropped, the image CRC is computed over everything after it and
            // put back in front, matching the two bytes the image check skips.
            data.RemoveRange(0, 2);
            data.InsertRange(0, DataConverter.GetBytes(Crc16Ccitt.ProcessBytes(data, ApplianceImage.CrcSeed), endianess));

            // An empty metadata string means ToSRecord writes no S0 record for this image.
            return new ApplianceImage(new List<Section> {new Section(startAddress, data)}, string.Empty);
        }
    }
}
