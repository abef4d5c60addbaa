/*
 * Tests HEXFile.Load on Intel HEX files built by the helpers. Record adds checksums and Write
 * saves the lines to temporary files. One test checks how data records get absolute addresses. The
 * other checks that load errors name the failing line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Utils.HEXFile;
using Xunit;

namespace LogsysSPIFLASHprogrammer.Tests
{
    public class HEXFileTests
    {
        // Appends the checksum to a record given without it.
        internal static string Record(string hex)
        {
            // The checksum is the two's complement of the byte sum; for "0100200055" the bytes sum
            // to 0x76, giving 0x8A.
            int sum = 0;
            for (int i = 0; i < hex.Length; i += 2)
            {
                sum += Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return ":" + hex + ((-sum) & 0xFF).ToString("X2");
        }

        internal static string Write(params string[] lines)
        {
            // Each call gets a new unique file, which is not deleted.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".hex");
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void DataRecordsGetTheirAbsoluteAddressesAcrossAddressRecords()
        {
            // Trace: 0xF000 with no base; type 04 sets base 0x10000, so 0x0010 becomes 0x10010;
            // type 02 with 0x1000 gives base 0x1000*16, so 0x0020 becomes 0x10020. The type 05 and
            // 01 records add no data, and the record after end-of-file is not loaded.
            string path = Write(
                Record("04F00000DEADBEEF"),
                Record("020000040001"),
                Record("03001000AABBCC"),
                Record("020000021000"),
                Record("0100200055"),
                Record("04000005000000C0"),
                Record("00000001"),
                Record("0100000077"));

            List<HEXRecord> records = HEXFile.Load(path);

            Assert.Equal(3, records.Count);
            Assert.Equal(new uint[] { 0xF000, 0x10010, 0x10020 }, records.ConvertAll(r => r.startAddress).ToArray());
            Assert.Equal(new[] { 4, 3, 1 }, records.ConvertAll(r => r.dataSize).ToArray());
            byte[] buffer = new byte[6];
            // From the first record's data, starting at byte 1, three bytes are copied: AD BE EF.
            records[0].CopyTo(1, buffer, 0, 3);
            records[1].CopyTo(0, buffer, 3, 3);
            Assert.Equal(new byte[] { 0xAD, 0xBE, 0xEF, 0xAA, 0xBB, 0xCC }, buffer);
        }

        [Fact]
        public void AWrongChecksumOrALineThatIsNoRecordNamesTheLine()
        {
            string good = Record("0400000001020304");
            // The correct checksum here is 0xF2, so "00" is wrong.
            string bad = good.Substring(0, good.Length - 2) + "00";

            Exception checksum = Assert.ThrowsAny<Exception>(() => HEXFile.Load(Write(good, bad)));
            // The third line has no leading colon, so it is no record.
            Exception notARecord = Assert.ThrowsAny<Exception>(() => HEXFile.Load(Write(good, good, "0400000001020304F2")));

            Assert.Contains("line 2", checksum.Message);
            Assert.Contains("Line 3", notARecord.Message);
        }
    }
}
