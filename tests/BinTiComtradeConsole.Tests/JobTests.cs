/*
 * Tests the console converter end to end by running it in a separate process. Rec builds a
 * recording byte by byte: a 512-byte header, changed through an optional edit callback, followed
 * by fixed-size records joined together. The recording is written to a new temp folder, the built
 * DLL is started through dotnet, and the test reads its exit code, stdout and the .cfg/.dat files
 * it writes. JobTests checks these against exact lines and bytes for help, bad arguments,
 * conversion with and without a .txt description, verbose output, sync and IRIG timing, joined
 * segments and a set of error codes. Test parallelization is turned off for the assembly, so the
 * process runs and the tests that read static Shrd state run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BinTiComtradeConsole.Tests
{
    /// <summary>
    /// Builds .bin recordings in the layout of ../shared/JOBS.md and runs the built program on them,
    /// one process a run.
    /// </summary>
    internal static class Rec
    {
        /// <summary>
        /// Code page 1251 is used both to write .txt descriptions and to decode .cfg output, so
        /// Cyrillic channel names such as "Ток фазы" compare byte for byte.
        /// </summary>
        public static readonly Encoding W1251 = CodePages();

        private static Encoding CodePages()
        {
            // On .NET Core, GetEncoding(1251) throws unless the code-pages provider is registered
            // first, so this call must come before it.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1251);
        }

        /// <summary>
        /// Writes the low n bytes of v in big-endian order, so Put(b, 0, 0x0102, 2) gives b[0]=0x01
        /// and b[1]=0x02; any bits above 8*n are dropped by the byte cast.
        /// </summary>
        public static void Put(byte[] b, int at, long v, int n)
        {
            for (int i = 0; i < n; i++) b[at + i] = (byte)(v >> (8 * (n - 1 - i)));
        }

        /// <summary>A 512-byte header: 14/12/2026 10:20:30, STM, default masks, ratios 1, scales +-100.</summary>
        public static byte[] Header(int len)
        {
            var h = new byte[512];
            Put(h, 0x000, 0xAA55, 2); Put(h, 0x002, 1, 2); Put(h, 0x004, 512, 2);
            // The year takes two bytes and month, day, hour, minute and second take one byte each;
            // 0x1D is the type that verbose output prints as "2 Sync STM.", and the IRIG test
            // changes it to 1.
            Put(h, 0x016, 2026, 2); h[0x18] = 12; h[0x19] = 14; h[0x1A] = 10; h[0x1B] = 20; h[0x1C] = 30; h[0x1D] = 2;
            // 0x01E holds the byte length of the records that follow, which Bin fills with
            // data.Length.
            Put(h, 0x01E, len, 4); Put(h, 0x026, 1, 4); Put(h, 0x02A, 1, 4);
            for (int i = 0; i < 7; i++) { Scale(h, i, 100); }
            Put(h, 0x06E, 0x7FFF, 4); Put(h, 0x072, 0x8000, 4);
            Put(h, 0x076, 0x7F, 2); Put(h, 0x078, 0xFFFF, 2); Put(h, 0x07A, 0x0F, 2);
            // The two-byte value at 0x000 is repeated in the last two bytes; error case 4 zeroes
            // 0x1FF and expects exit code 4.
            Put(h, 0x1FE, 0xAA55, 2);
            return h;
        }

        /// <summary>Max and min of header scale field k (0 AA, 1 AB, 2 AC, 3 AN, 4 UA, 5 UB, 6 UC).</summary>
        public static void Scale(byte[] h, int k, float max)
        {
            // Each channel has an 8-byte slot holding the float bit patterns of max and then -max,
            // so k=4 (UA) writes to 0x4E and 0x52.
            Put(h, 0x2E + 8 * k, BitConverter.SingleToInt32Bits(max), 4);
            Put(h, 0x32 + 8 * k, BitConverter.SingleToInt32Bits(-max), 4);
        }

        /// <summary>
        /// Builds a 24-byte analog record: type word 0x0C01, then seven consecutive 16-bit samples
        /// from offset 10, e.g. Ade(0x0102) gives 0x0102..0x0108; bytes 2-9 stay zero.
        /// </summary>
        public static byte[] Ade(int first)
        {
            var r = new byte[24];
            Put(r, 0, 0x0C01, 2);
            for (int i = 0; i < 7; i++) Put(r, 10 + 2 * i, first + i, 2);
            return r;
        }

        /// <summary>
        /// Builds a 12-byte digital record; the 6-byte time field holds seconds above bit 20 and
        /// microseconds in the low 20 bits, so Di(3,125,…) stores 3145853; us of 1048576 or more
        /// would spill into the seconds.
        /// </summary>
        public static byte[] Di(long sec, long us, int dO, int dI)
        {
            var r = new byte[12];
            Put(r, 0, 0x0602, 2); Put(r, 2, (sec << 20) | us, 6); Put(r, 8, dO, 2); Put(r, 10, dI, 2);
            return r;
        }

        /// <summary>
        /// Builds a 16-byte record carrying three raw IRIG words at offsets 8, 10 and 12; RuleTests
        /// decodes the same words through Shrd.irig_data_convert.
        /// </summary>
        public static byte[] Irig(int statyear, int dayhour, int minsec)
        {
            var r = new byte[16];
            Put(r, 0, 0x0803, 2); Put(r, 8, statyear, 2); Put(r, 10, dayhour, 2); Put(r, 12, minsec, 2);
            return r;
        }

        /// <summary>A segment: its header (patched by edit) and its records.</summary>
        public static byte[] Bin(Action<byte[]> edit, params byte[][] recs)
        {
            // Records are joined in argument order; edit runs after Header, so it can override any
            // default field, including the length set from data.Length.
            var data = recs.SelectMany(r => r).ToArray();
            var h = Header(data.Length);
            edit?.Invoke(h);
            return h.Concat(data).ToArray();
        }

        public static string NewDir()
        {
            // Each test uses a GUID-named folder, so the file-count asserts see only that run's
            // files; the folder is never removed.
            var dir = Path.Combine(Path.GetTempPath(), "b2c-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs BinTiComtradeConsole.dll in dir; returns its exit code and output.</summary>
        public static (int Code, string Out) Run(string dir, params string[] args)
        {
            // Only stdout is redirected; it is read to the end before WaitForExit, so a full pipe
            // buffer cannot stall the child process.
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            // The converter DLL must sit next to the test assembly; ArgumentList passes each
            // argument as is, with no shell quoting.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BinTiComtradeConsole.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        public static string[] Cfg(string dir, string name = "rec")
        {
            // The .cfg ends with CRLF, so the split leaves a final empty string, which the
            // full-file assert expects.
            return W1251.GetString(File.ReadAllBytes(Path.Combine(dir, name + ".cfg"))).Split("\r\n");
        }
    }

    public class JobTests
    {
        private const string Usage = " -I:\"FileName.bin\" - Convert input BIN file.";

        [Fact]
        public void Help_NoArguments()
        {
            // With no arguments the program prints its version and usage and exits with 13.
            var (code, output) = Rec.Run(Rec.NewDir());
            Assert.Equal(13, code);
            Assert.Contains("Program Ver 5.0", output);
            Assert.Contains(Usage, output);
        }

        [Fact]
        public void WrongArgument_ShowsUsageAndConvertsNothing()
        {
            var dir = Rec.NewDir();
            File.WriteAllBytes(Path.Combine(dir, "rec.bin"), Rec.Bin(null, Rec.Ade(1), Rec.Di(3, 0, 0, 0), Rec.Di(3, 125, 0, 0)));
            // An unknown switch is rejected even with a valid -i, and Assert.Single shows that
            // only rec.bin remains, so no output files were written.
            var (code, output) = Rec.Run(dir, "-i:rec.bin", "-x");
            Assert.Equal(13, code);
            Assert.Contains("Wrong Argument: -x", output);
            Assert.Contains(Usage, output);
            Assert.Single(Directory.GetFiles(dir));
        }

        [Fact]
        public void Convert_WithDescription_FromSubfolder()
        {
            var dir = Rec.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            // UA gets scale ±400, and the floats at 0x66 and 0x6A show up as the offset column of
            // AI 1 and AI 2 (0.5 and 1.5).
            File.WriteAllBytes(Path.Combine(dir, "sub", "rec.bin"), Rec.Bin(h =>
                {
                    Rec.Scale(h, 4, 400);
                    Rec.Put(h, 0x66, BitConverter.SingleToInt32Bits(0.5f), 4);
                    Rec.Put(h, 0x6A, BitConverter.SingleToInt32Bits(1.5f), 4);
                },
                Rec.Ade(0x0102), Rec.Di(3, 250, 0x0002, 0x0004), Rec.Di(3, 375, 0, 0x0001)));
            File.WriteAllBytes(Path.Combine(dir, "sub", "rec.txt"), Rec.W1251.GetBytes(
                "[AI Mask]3\r\n[DI Mask]5\r\n[DO Mask]2\r\n[Boost A]200\r\n[Boost V]35\r\n[Comment]Feeder 1\r\n[AI 1]Ток фазы\r\n"));

            // The input sits in sub/ with its rec.txt beside it, but rec.cfg and rec.dat are read
            // from the working folder.
            var (code, output) = Rec.Run(dir, "-i:sub/rec.bin");

            Assert.True(code == 0, output);
            // AI mask 3, DI mask 5 and DO mask 2 give "5,2A,3D"; the factors are
            // 100/32767=3.05180E-003 and 400/32767=1.22072E-002; 125 us between records gives 8000
            // Hz; start 10:20:33.000250 is the header's 30 s plus the first DI record's 3 s and
            // 250 us; each .dat slice is a 4-byte index, a 4-byte time of zero, then the analog
            // and digital words in little-endian order.
            Assert.Equal(new[] {
                "Feeder 1,(v.5.0 s: Sync STM.).,1999", "5,2A,3D",
                "1,Ток фазы,,,A,3.05180E-003,5.00000E-001,0.0,-32768,32767,200,1,S",
                "2,Ai_2,,,V,1.22072E-002,1.50000E+000,0.0,-32768,32767,35,1,S",
                "1,Di_1,,,,,", "2,Di_3,,,,,", "3,Do_2,,,,,", "50", "1", "8000,2",
                "14/12/2026,10:20:33.000250", "0/0/0,0:0:0.0", "BINARY", "1", "" }, Rec.Cfg(dir));
            // Slice 2 has no analog record before it: its analog words read 0x8000.
            // DI 3 (packed bit 1) and DO 2 (packed bit 2) make one word 0x0006.
            Assert.Equal(new byte[] {
                1, 0, 0, 0, 0, 0, 0, 0, 0x02, 0x01, 0x03, 0x01, 0x06, 0x00,
                2, 0, 0, 0, 0, 0, 0, 0, 0x00, 0x80, 0x00, 0x80, 0x01, 0x00 },
                File.ReadAllBytes(Path.Combine(dir, "rec.dat")));
        }

        [Fact]
        public void Convert_WithoutDescription_UsesDefaults()
        {
            var dir = Rec.NewDir();
            File.WriteAllBytes(Path.Combine(dir, "rec.bin"), Rec.Bin(h =>
                {
                    // These header masks, the ratios 5 and 7 and the comment "Bay 7, line" (length
                    // 11 at 0x07C) are written with no rec.txt present; the expected output shows
                    // 7 AI, 16 DI and 4 DO, a factor and ratio of 1, and the comma turned into a
                    // space.
                    Rec.Put(h, 0x076, 0x03, 2); Rec.Put(h, 0x078, 0xFF, 2); Rec.Put(h, 0x07A, 0x01, 2);
                    Rec.Put(h, 0x026, 5, 4); Rec.Put(h, 0x02A, 7, 4);
                    Rec.Put(h, 0x07C, 11, 2); Encoding.ASCII.GetBytes("Bay 7, line").CopyTo(h, 0x07E);
                },
                Rec.Ade(10), Rec.Di(3, 0, 0x0008, 0x8001), Rec.Di(3, 125, 0, 0)));

            var (code, output) = Rec.Run(dir, "-i:rec.bin");

            Assert.Equal(0, code);
            Assert.Contains("...WARNING: File Read Error! Default Values are going to be applied!", output);
            var cfg = Rec.Cfg(dir);
            Assert.Equal("Bay 7  line,(v.5.0 s: Sync STM.).,1999", cfg[0]);
            Assert.Equal("27,7A,20D", cfg[1]);
            Assert.Equal("2,Ai_2,,,V,3.05180E-003,0.00000E+000,0.0,-32768,32767,1,1,S", cfg[3]);
            // With 2 header lines, 7 analog lines and DI lines from index 9, Di_16 falls at
            // cfg[24], and the DO lines follow.
            Assert.Equal("16,Di_16,,,,,", cfg[24]);
            Assert.Equal("20,Do_4,,,,,", cfg[28]);
            var dat = File.ReadAllBytes(Path.Combine(dir, "rec.dat"));
            // 7 analog words, then DI 1 and 16 in the first word and DO 4 as bit 19, in the second.
            Assert.Equal(52, dat.Length);
            Assert.Equal(new byte[] { 10, 0, 11, 0 }, dat[8..12]);
            Assert.Equal(new byte[] { 0x01, 0x80, 0x08, 0x00 }, dat[22..26]);
        }

        [Fact]
        public void Diagnostics_PrintsDescriptionHeaderSyncAndSlices()
        {
            var dir = Rec.NewDir();
            // There are no analog records, and the seconds field drops from 3 to 0 after the first
            // DI record; verbose output is expected to report sync at slice 2 (250 us) with 1
            // slice, 125 us, before it.
            File.WriteAllBytes(Path.Combine(dir, "rec.bin"), Rec.Bin(h => Rec.Scale(h, 4, 400),
                Rec.Di(3, 0, 0, 0), Rec.Di(0, 125, 0, 0), Rec.Di(0, 250, 0, 0)));
            File.WriteAllText(Path.Combine(dir, "rec.txt"), "[DO Mask]1\r\n[DI 2]Breaker\r\n");

            var (code, output) = Rec.Run(dir, "-v", "-i:rec.bin");

            Assert.Equal(0, code);
            Assert.Contains("...DI  2 Name..: Breaker", output);
            Assert.Contains("OSC Type.............: 2 Sync STM.", output);
            Assert.Contains("Max Scale Ab.........:  100.0000", output);
            Assert.Contains("Max Scale Ua.........:  400.0000", output);
            Assert.Contains("...SYNC Detected....:          2.       250 us.", output);
            Assert.Contains("Slices,Interval Before SYNC....:          1,       125 us.", output);
            Assert.True(File.Exists(Path.Combine(dir, "rec.cfg")) && File.Exists(Path.Combine(dir, "rec.dat")));
        }

        [Fact]
        public void StmSync_WholeSecondBefore_MovesStartBack()
        {
            var dir = Rec.NewDir();
            // 8000 records at second 7, then 10 at second 0, all at 0 us; the expected start is
            // one second before the header's 10:20:30.
            var recs = Enumerable.Range(0, 8010).Select(k => Rec.Di(k < 8000 ? 7 : 0, 0, 0, 0)).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "rec.bin"), Rec.Bin(null, recs));

            var (code, output) = Rec.Run(dir, "-i:rec.bin");

            Assert.True(code == 0, output);
            var cfg = Rec.Cfg(dir);
            // With 27 default channel lines at cfg[2..28], "50" and "1" at 29 and 30, the rate
            // line is cfg[31] and the start time is cfg[32].
            Assert.Equal("8000,8010", cfg[31]);
            Assert.Equal("14/12/2026,10:20:29.000000", cfg[32]);
        }

        [Fact]
        public void IrigRecord_GivesDateTimeAndSource()
        {
            var dir = Rec.NewDir();
            // 2026, day 100 (10 April), 08:09:10, status 0x06: valid, counter source.
            File.WriteAllBytes(Path.Combine(dir, "rec.bin"), Rec.Bin(h => h[0x1D] = 1,
                Rec.Di(0, 0, 0, 0), Rec.Di(0, 125, 0, 0), Rec.Irig(0x0626, 0x4008, 0x0920), Rec.Di(0, 250, 0, 0)));

            var (code, output) = Rec.Run(dir, "-i:rec.bin");

            Assert.True(code == 0, output);
            var cfg = Rec.Cfg(dir);
            Assert.Equal(",(v.5.0 p:CNT).,1999", cfg[0]);
            Assert.Equal("10/4/2026,08:09:09.999875", cfg[32]);
        }

        [Fact]
        public void SegmentedRecording_JoinsSegments()
        {
            var dir = Rec.NewDir();
            // Each segment has its own header; the 3 slices of 26 bytes make 78, and the third
            // slice's first analog word, 20, comes from the second segment's analog record.
            File.WriteAllBytes(Path.Combine(dir, "rec.bin"),
                Rec.Bin(null, Rec.Ade(1), Rec.Di(3, 0, 0, 0), Rec.Di(3, 125, 0, 0))
                    .Concat(Rec.Bin(null, Rec.Ade(20), Rec.Di(3, 250, 0, 0))).ToArray());

            var (code, output) = Rec.Run(dir, "-i:rec.bin");

            Assert.True(code == 0, output);
            Assert.Equal("8000,3", Rec.Cfg(dir)[31]);
            var dat = File.ReadAllBytes(Path.Combine(dir, "rec.dat"));
            Assert.Equal(78, dat.Length);
            Assert.Equal(new byte[] { 3, 0, 0, 0, 0, 0, 0, 0, 20, 0 }, dat[52..62]);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(4)]
        [InlineData(5)]
        [InlineData(6)]
        [InlineData(7)]
        [InlineData(8)]
        [InlineData(9)]
        [InlineData(10)]
        [InlineData(12)]
        public void Errors_ExitCodeAndNoOutput(int expected)
        {
            var dir = Rec.NewDir();
            var good = new[] { Rec.Ade(1), Rec.Di(3, 0, 0, 0), Rec.Di(3, 125, 0, 0) };
            // Each case breaks one thing: end marker (4), byte 0x003 (5), the 0x004 word made
            // 0x0400 (6), month 13 (7), 120 zero record bytes (8), 2 stray bytes inside the
            // records (9), 2 bytes after the declared length (10), a bad second segment (12).
            byte[] bin = expected switch
            {
                4 => Rec.Bin(h => h[0x1FF] = 0, good),
                5 => Rec.Bin(h => h[0x003] = 2, good),
                6 => Rec.Bin(h => h[0x004] = 4, good),
                7 => Rec.Bin(h => h[0x018] = 13, good),
                8 => Rec.Bin(null, new byte[120]),
                9 => Rec.Bin(null, good.Append(new byte[] { 0x12, 0x34 }).ToArray()),
                10 => Rec.Bin(null, good).Concat(new byte[] { 0x12, 0x34 }).ToArray(),
                12 => Rec.Bin(null, good).Concat(Rec.Bin(h => h[0x1FF] = 0, good)).ToArray(),
                _ => Rec.Bin(null, good),
            };
            File.WriteAllBytes(Path.Combine(dir, "rec.bin"), bin);
            // Case 1 passes an uppercase extension and case 2 a missing file, and they expect
            // different codes, 1 and 2.
            var arg = expected switch { 1 => "-i:rec.BIN", 2 => "-i:none.bin", _ => "-i:rec.bin" };

            var (code, output) = Rec.Run(dir, arg);

            Assert.Equal(expected, code);
            Assert.Contains("...ERROR: ", output);
            // Every failing run must leave no .cfg or .dat behind, not even a partial one.
            Assert.Empty(Directory.GetFiles(dir, "*.cfg").Concat(Directory.GetFiles(dir, "*.dat")));
        }
    }
}
