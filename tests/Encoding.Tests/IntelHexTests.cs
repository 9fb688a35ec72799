/*
 * Tests Intel HEX parsing: placing data records under extended linear and extended segment
 * addresses, filling unwritten bytes with FF, and reading single records with their checksums.
 */
using System;
using Xunit;

namespace Encoding.Tests
{
    public class IntelHexTests
    {
        [Fact]
        public void Data_PlacesRecordsAfterExtendedLinearAndSegmentAddressesAndFillsTheRestWithFF()
        {
            var hex = IntelHex.Parse(TestFiles.Write(
                ":020008001122C3",
                ":020000040001F9",
                ":04001000DEADBEEFB4",
                ":020000021234B6",
                ":04000000CAFEBABEBC",
                ":00000001FF"));

            // The first record sits at 0x0008, before any base address is set, so reading 6 bytes
            // from 0x6 leaves two FF bytes on each side.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x11, 0x22, 0xFF, 0xFF }, hex.Data(0x6, 6));
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xDE, 0xAD, 0xBE, 0xEF, 0xFF, 0xFF }, hex.Data(0x1000E, 8));
            // A segment base of 0x1234 is shifted left by four bits, so offset 0 lands at 0x12340.
            Assert.Equal(new byte[] { 0xCA, 0xFE, 0xBA, 0xBE }, hex.Data(0x12340, 4));
        }

        [Fact]
        public void ParseRecord_ReadsAddressAndChecksum()
        {
            var record = IntelHex.Record.ParseRecord(":04001000DEADBEEFB4", 0x10000);

            Assert.Equal(IntelHex.Record.Types.Data, record.Type);
            Assert.Equal(0x0010, record.Address);
            Assert.Equal(0x10010u, record.ExtendedAddress);
            Assert.Equal(0xB4, record.CalculateChecksum());
            Assert.True(record.ChecksumIsValid());
            Assert.False(IntelHex.Record.ParseRecord(":04001000DEADBEEFB5", 0).ChecksumIsValid());
            // A line without the leading colon throws.
            Assert.Throws<Exception>(() => IntelHex.Record.ParseRecord("04001000DEADBEEFB4", 0));
        }
    }
}
