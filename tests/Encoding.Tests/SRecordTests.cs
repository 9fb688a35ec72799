/*
 * Tests S-record parsing and writing. An S19 file must round trip to identical text, and each kind
 * of bad line must raise a ParsingException that names its fault. Data built into records must
 * split by the record size and end with a count record and a start record.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Encoding.Tests
{
    public class SRecordTests
    {
        [Fact]
        public void Parse_ReadsS19FileAndWritesTheSameLinesBack()
        {
            var path = TestFiles.Write(
                "S00F000068656C6C6F202020202000003C",
                "S11F00007C0802A6900100049421FFF07C6C1B787C8C23783C6000003863000026",
                "S11F001C4BFFFFE5398000007D83637880010014382100107C0803A64E800020E9",
                "S111003848656C6C6F20776F726C642E0A0042",
                "S5030003F9",
                "S9030000FC");

            var srecord = SRecord.Parse(path);

            // Every line becomes a record, header and termination included, so six lines give six
            // records.
            Assert.Equal(6, srecord.Records.Count);
            Assert.Equal(0x1Cu, srecord.Records[2].Address);
            Assert.Equal(File.ReadAllText(path), srecord.ToString());
        }

        /// <summary>
        /// Each case spoils one field: the final checksum byte, the length byte, a count record
        /// that claims 2 for a single data record, an unsupported S4 type, or a non-hex address
        /// digit.
        /// </summary>
        [Theory]
        [InlineData("S111003848656C6C6F20776F726C642E0A0043", "checksum")]
        [InlineData("S112003848656C6C6F20776F726C642E0A0042", "length")]
        [InlineData("S111003848656C6C6F20776F726C642E0A0042\nS5030002FA", "record count")]
        [InlineData("S411003848656C6C6F20776F726C642E0A0042", "type")]
        [InlineData("S111G03848656C6C6F20776F726C642E0A0042", "address")]
        public void Parse_ThrowsParsingExceptionOnABadLine(string lines, string issue)
        {
            var path = TestFiles.Write(lines.Split('\n'));

            var exception = Assert.Throws<SRecord.ParsingException>(() => SRecord.Parse(path));
            Assert.Contains(issue, exception.Message);
        }

        [Fact]
        public void Constructor_WritesHeaderDataCountAndStartRecords()
        {
            var data = Enumerable.Range(0, 20).Select(i => (byte)i).ToList();

            // With 16 bytes per record, 20 bytes at 0x1000 split into 16 bytes at 0x1000 and 4
            // bytes at 0x1010, followed by a count of 2 and a start address of 0x1000.
            var srecord = new SRecord(0x1000, data, "HDR", 16);

            Assert.Equal(File.ReadAllText(TestFiles.Write(
                "S00600004844521B",
                "S31500001000000102030405060708090A0B0C0D0E0F62",
                "S309000010101011121390",
                "S5030002FA",
                "S70500001000EA")), srecord.ToString());
            // Without a record size, 251 bytes split into S3 records of 250 and 1 bytes.
            Assert.Equal(new[] { 250, 1 }, new SRecord(0, new byte[251]).Records.Where(r => r.Type == SRecord.Record.Types.S3).Select(r => r.Data.Count));
        }
    }
}
