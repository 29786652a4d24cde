/*
 * Calls two converter routines directly and checks the static Shrd state they leave behind: IRIG
 * word decoding into Shrd.Irig and .txt description parsing into Shrd.Bin.Rg and Shrd.En.
 */
using System.IO;
using BinToComtrade;
using Xunit;

namespace BinTiComtradeConsole.Tests
{
    public class RuleTests
    {
        [Theory]
        // 31/12/2024 (day 366 of a leap year) 23:59:59, status 0x02: valid, GPS.
        [InlineData(0x0224, (0x366 << 6) | 0x23, 0xA9A9, true, true, 2024, 12, 31, 23, 59, 59)]
        // 10/04/2026 08:09:10, status 0x06: valid, counter.
        [InlineData(0x0626, 0x4008, 0x0920, true, false, 2026, 4, 10, 8, 9, 10)]
        // Status 0x03: decoded but not valid.
        [InlineData(0x0326, 0x4008, 0x0920, false, true, 2026, 4, 10, 8, 9, 10)]
        // Day of year 0 is refused.
        [InlineData(0x0226, 0x0008, 0x0920, false, false, 2026, 0, 0, 8, 9, 10)]
        public void IrigDataConvert(int statyear, int dayhour, int minsec, bool valid, bool gps,
            int year, int month, int day, int hour, int min, int sec)
        {
            // The return value matches DataValid; row 3 shows the fields are still decoded when
            // the status is not valid, while row 4 (day 0) leaves month and day at 0.
            Assert.Equal(valid, Shrd.irig_data_convert((ushort)statyear, (ushort)dayhour, (ushort)minsec));
            Assert.Equal(valid, Shrd.Irig.DataValid);
            Assert.Equal(gps, Shrd.Irig.SourceGps);
            Assert.Equal(new[] { year, month, day, hour, min, sec }, new[] { (int)Shrd.Irig.Year, Shrd.Irig.Month,
                Shrd.Irig.DayOfMonth, Shrd.Irig.Hour, Shrd.Irig.Min, Shrd.Irig.Sec });
        }

        [Fact]
        public void ProcessTxt_ChecksMasksRatiosLabelsAndCommas()
        {
            var txt = "[AI Mask]255\r\n[DI Mask]3\r\n[DO Mask]16\r\n[Boost A]0\r\n[Boost V]7\r\n" +
                "[Comment]Bay 7, line 2\r\n[AI 3]Ic, phase C\r\n[AI12]Spare\r\n[DI 1]  Breaker\r\n";
            // The description is fed from memory in code page 1251, so no file is needed.
            using var reader = new StreamReader(new MemoryStream(Rec.W1251.GetBytes(txt)), Rec.W1251);

            Assert.True(Shrd.process_txt(reader, false, s => true));

            // AI mask 255 is expected to become Def.MASK_AI and DO mask 16 Def.MASK_DO, while DI
            // mask 3 is kept, giving 7, 2 and 4 channels.
            Assert.Equal(new[] { Shrd.Def.MASK_AI, (ushort)3, Shrd.Def.MASK_DO },
                new[] { Shrd.Bin.Rg.AiEnCode, Shrd.Bin.Rg.DiEnCode, Shrd.Bin.Rg.DoEnCode });
            // A Boost A of 0 is stored as ratio 1, while 7 is kept.
            Assert.Equal(new[] { 1u, 7u }, new[] { Shrd.Bin.Rg.CfTransA, Shrd.Bin.Rg.CfTransU });
            Assert.Equal(new[] { 7, 2, 4 }, new[] { Shrd.En.AiCnt, Shrd.En.DiCnt, Shrd.En.DoCnt });
            // Commas in the comment and the names become spaces; "[AI12]" without a space still
            // sets index 11, and the leading spaces of the DI 1 name are trimmed.
            Assert.Equal("Bay 7  line 2", Shrd.Bin.Rg.Comment);
            Assert.Equal(new[] { "Ai_1", "Ai_2", "Ic  phase C" }, Shrd.Bin.Rg.AiName[0..3]);
            Assert.Equal("Spare", Shrd.Bin.Rg.AiName[11]);
            Assert.Equal("Breaker", Shrd.Bin.Rg.DiName[0]);
        }
    }
}
