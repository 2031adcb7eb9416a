/*
 * HexLines is a shared sample that the device and program tests also write to flash.
 */
using System.Collections.Generic;
using Xunit;

namespace Firmware_Update_Tool.Tests
{
    public class IntelHexTests
    {
        // 0x4000 から 0x20 バイト、SA9 (0x10000) にバージョン 0x1234
        public static readonly string[] HexLines =
        {
            ":020000040000FA",
            ":10400000000102030405060708090A0B0C0D0E0F38",
            ":10401000101112131415161718191A1B1C1D1E1F28",
            ":020000040001F9",
            ":040000003412AA55B7",
            ":00000001FF",
        };

        [Fact]
        public void ParseAllAddsTheExtendedLinearAddressAndGetVersionReadsSA9()
        {
            List<IntelHex.Record> records = IntelHex.Parser.ParseAll(new List<string>(HexLines));

            // The six lines give five records. The end-of-file line is not kept, so records[0] and
            // records[3] are the address lines. ":020000040001F9" sets the upper 16 bits to
            // 0x0001, so the next record's offset 0x0000 becomes 0x10000.
            Assert.Equal(5, records.Count);
            Assert.Equal(0x4010u, records[2].Address);
            Assert.Equal(0x10000u, records[4].Address);
            Assert.Equal(new byte[] { 0x34, 0x12, 0xAA, 0x55 }, records[4].DataList);
            Assert.Equal("12-34", IntelHex.Parser.GetVersion(records));
        }

        [Fact]
        public void ParseAllRejectsABadChecksumASegmentAddressAndALineThatIsNotARecord()
        {
            // The final checksum byte is one more than the correct value, B7.
            Assert.Null(IntelHex.Parser.ParseAll(new List<string> { ":040000003412AA55B8" }));
            // Type 02 is a segment address record, and it makes the whole parse fail.
            Assert.Null(IntelHex.Parser.ParseAll(new List<string> { ":020000021000EC", ":040000003412AA55B7" }));
            // An empty line is not a record, so the whole list is rejected.
            Assert.Null(IntelHex.Parser.ParseAll(new List<string> { "", ":00000001FF" }));
        }
    }
}
