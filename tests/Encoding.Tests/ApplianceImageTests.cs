/*
 * Tests how appliance images are loaded and built, using two hand-made S-record images, one little
 * endian and one big endian. Each test writes the lines to a temporary file and loads it, and
 * WithLine swaps one line to make a damaged variant. The checks cover byte order and CRC
 * detection, header fields, and the rejection of bad headers, records and CRCs. They also cover
 * round trips back to identical text, moving sections, splitting data for programming, and
 * randomly generated images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utilities.Constants;
using Xunit;

namespace Encoding.Tests
{
    public class ApplianceImageTests
    {
        // Little endian, seed 0x1021, a local parametric data block of 2 items of 4 bytes at 0x00010030.
        private static readonly string[] LittleImage =
        {
            "S0070000494D4731EA",
            "S3150001000067A74270010203040B000C000D000E00ED",
            "S315000100100200040230000100280001000000000176",
            "S3150001002000000100FF0001006465666768696A6B8C",
            "S315000100306C6D6E6F707172737475767778797A7B81",
            "S5030004F8",
            "S70500010000F9"
        };

        // Big endian, the old seed 0x0000, two pages, two sections.
        private static readonly string[] BigImage =
        {
            "S0070000494D4732E9",
            "S3150800000067546ABA01020304000B000C000D000EC7",
            "S315080000100200000000000000080000300000000296",
            "S3150800002008000000080000FF08000100080001FFA2",
            "S31508000100C8C9CACBCCCDCECFD0D1D2D3D4D5D6D7E9",
            "S5030004F8",
            "S70508000000F2"
        };

        private static string WithLine(string[] image, int index, string line)
        {
            // ToArray copies the array, so the shared static image stays unchanged for the other
            // tests.
            var lines = image.ToArray();
            lines[index] = line;
            return TestFiles.Write(lines);
        }

        [Fact]
        public void Load_LittleEndianImage_WritesTheSameLinesBack()
        {
            var path = TestFiles.Write(LittleImage);

            var image = new ApplianceImage(path);

            Assert.Equal(Endian.Little, image.Endianess);
            // The expected CRC equals the first two data bytes, 67 A7, read in little-endian
            // order.
            Assert.Equal(0xA767, image.Crc);
            Assert.Equal(0x10000u, image.Sections.Single().Address);
            // With 16 bytes per record the output matches the file exactly: each S315 line holds
            // 0x15 = 21 bytes, which is 4 address bytes, 16 data bytes and 1 checksum byte.
            Assert.Equal(File.ReadAllText(path), image.ToSRecord(16).ToString());
            // ToString writes longer records: S345 means 0x45 = 69 bytes, so each line carries 64
            // data bytes.
            Assert.StartsWith("S0070000494D4731EA" + Environment.NewLine + "S3450001000067A7", image.ToString());
        }

        [Fact]
        public void Load_BigEndianImageWithOldSeed()
        {
            var path = TestFiles.Write(BigImage);

            var image = new ApplianceImage(path);

            Assert.Equal(Endian.Big, image.Endianess);
            // Here the first data bytes, 67 54, read as big endian give 0x6754.
            Assert.Equal(0x6754, image.Crc);
            // The data lines jump from 0x08000020 to 0x08000100, so the image loads as two
            // sections.
            Assert.Equal(new[] { 0x08000000u, 0x08000100u }, image.Sections.Select(section => section.Address));
            Assert.Equal(File.ReadAllText(path), image.ToSRecord(16).ToString());
        }

        [Fact]
        public void Header_DescribesFieldsLocalDataAndPages()
        {
            var header = new ApplianceImage(TestFiles.Write(BigImage)).Header;

            Assert.Equal(new byte[] { 1, 2, 3, 4 }, header.Version);
            Assert.Equal(11, header.ApplicationImageId);
            Assert.Equal(0x08000030u, header.StartAddress);
            Assert.Equal(new[] { 0x080001FFu, 0x08000100u }, new[] { header.Pages[1].EndAddress, header.Pages[1].StartAddress });

            var text = new ApplianceImage(TestFiles.Write(LittleImage)).Header.ToString();
            Assert.Contains("Image CRC: A767", text);
            Assert.Contains("Version: 1.2.3.4", text);
            Assert.Contains("Image Type: - (2) Application", text);
            Assert.Contains(" - Item Size: 4" + Environment.NewLine + " - Item Count: 2" + Environment.NewLine + " - Start Address: 00010030", text);
            Assert.Contains("Execution Start Address: 00010028", text);
            Assert.Contains("  - Start Address: 00010000" + Environment.NewLine + "  - End Address: 000100FF", text);
        }

        [Fact]
        public void Load_ChecksImageCrcOutsideTheLocalParametricData()
        {
            // Both variants add one to a single data byte and lower the S-record checksum by one,
            // so the record still parses. The outside variant changes the byte at 0x1003B, which
            // lies past the 8 bytes (2 items of 4) that start at 0x10030; the inside variant
            // changes the byte at 0x10030 itself.
            var changedOutside = WithLine(LittleImage, 4, "S315000100306C6D6E6F707172737475767779797A7B80");
            var changedInside = WithLine(LittleImage, 4, "S315000100306D6D6E6F707172737475767778797A7B80");

            var exception = Assert.Throws<ArgumentException>(() => new ApplianceImage(changedOutside));
            Assert.StartsWith("Invalid Image CRC", exception.Message);
            Assert.Equal(0xA767, new ApplianceImage(changedInside).Crc);
        }

        [Fact]
        public void Load_ThrowsArgumentExceptionForABadHeaderOrFile()
        {
            // The header variant alters a data byte and keeps the record checksum consistent, so
            // loading fails on the header. The record variant changes only the checksum byte, so
            // parsing fails first.
            var badHeader = WithLine(LittleImage, 1, "S3150001000067A74270000203040B000C000D000E00EE");
            var badRecord = WithLine(LittleImage, 1, "S3150001000067A74270010203040B000C000D000E00EE");

            Assert.StartsWith("Unable to determine CRC and Endianess", Assert.Throws<ArgumentException>(() => new ApplianceImage(badHeader)).Message);
            Assert.StartsWith("Could not parse SRecord", Assert.Throws<ArgumentException>(() => new ApplianceImage(badRecord)).Message);
        }

        [Fact]
        public void Constructor_FromSections_MovesToFirstPageAndChecksCrcs()
        {
            var little = new ApplianceImage(TestFiles.Write(LittleImage));
            var big = new ApplianceImage(TestFiles.Write(BigImage));

            // A section placed at address 0 is expected to come back at 0x10000, the little
            // image's first page.
            var moved = new ApplianceImage(new ApplianceImage.Section(0, little.Sections.Single().Data));
            var rebuilt = new ApplianceImage(big.Sections, "IMG2");
            // Replacing the second section with 16 zero bytes means the stored CRC no longer
            // matches.
            var changed = new[] { big.Sections.First(), new ApplianceImage.Section(0x08000100, new List<byte>(new byte[16])) };

            Assert.Equal(0x10000u, moved.Sections.Single().Address);
            Assert.Equal(big.ToString(), rebuilt.ToString());
            Assert.StartsWith("Invalid Image CRC", Assert.Throws<ArgumentException>(() => new ApplianceImage(changed, "IMG2")).Message);
        }

        [Fact]
        public void OptimizeForProgramming_DropsEmptyBlocksAndSplitsSections()
        {
            // The 27 bytes form 8-byte blocks at 0x100 (data, then FF), 0x108 (all FF) and 0x110
            // (all 2), plus a 3-byte tail of FF at 0x118. The test expects only the blocks with
            // non-FF bytes to remain, and the first block keeps its trailing FFs.
            var data = new List<byte> { 1, 1, 1, 1, 0xFF, 0xFF, 0xFF, 0xFF };
            data.AddRange(Enumerable.Repeat((byte)0xFF, 8));
            data.AddRange(Enumerable.Repeat((byte)2, 8));
            data.AddRange(Enumerable.Repeat((byte)0xFF, 3));

            // An alignment under 8 counts as 8.
            var sections = ApplianceImage.Section.OptimizeForProgramming(new[] { new ApplianceImage.Section(0x100, data) }, 4, 0xFF).ToList();

            Assert.Equal(new[] { 0x100u, 0x110u }, sections.Select(section => section.Address));
            Assert.Equal(data.GetRange(0, 8), sections[0].Data);
            Assert.Equal(data.GetRange(16, 8), sections[1].Data);
        }

        [Fact]
        public void GenerateRandomImage_LoadsBackFromItsSRecords()
        {
            // Two pages of 256 bytes starting at 0x08000000 give one 512-byte section whose second
            // page spans 0x08000100 to 0x080001FF.
            var image = ApplianceImage.GenerateRandomImage(0x08000000, 256, 2, ApplianceImage.Constants.ImageType.Application, 0xFF, Endian.Big);

            var loaded = new ApplianceImage(TestFiles.Write(image.ToString()));

            Assert.Equal(Endian.Big, loaded.Endianess);
            Assert.Equal(image.Crc, loaded.Crc);
            Assert.Equal(512, loaded.Sections.Single().Data.Count);
            Assert.Equal(new[] { 0x08000100u, 0x080001FFu }, new[] { loaded.Header.Pages[1].StartAddress, loaded.Header.Pages[1].EndAddress });
        }

        [Fact]
        public void GenerateRandomImage_RejectsBadBlockSizes()
        {
            // A block size of 256 is accepted above, while 100 and 32 are refused here.
            Assert.Throws<ArgumentException>(() => ApplianceImage.GenerateRandomImage(0, 100, 1, ApplianceImage.Constants.ImageType.Application, 0xFF, Endian.Little));
            Assert.Throws<ArgumentException>(() => ApplianceImage.GenerateRandomImage(0, 32, 1, ApplianceImage.Constants.ImageType.Application, 0xFF, Endian.Little));
        }
    }
}
