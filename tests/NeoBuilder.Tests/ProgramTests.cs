/*
 * End-to-end tests that start the built program as a separate dotnet process in a fresh temporary
 * folder. They judge it by its standard output, its Conversion.log and Error.log, and the .neo
 * files it writes. Inputs are zips made with DotNetZip: MakeSet fills every rom of a database set
 * with one byte and uses ForgeCrc to give it exactly the CRC-32 the database expects. ReadNeo
 * checks the 4096-byte header against the data size and returns its fields for comparison. Every
 * run must exit with code 0, even when the program reports errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Xunit;

namespace NeoBuilder.Tests
{
    // Runs the built NeoBuilder as a user does, in a temporary working folder holding order.txt
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty folder, which
        /// Dispose removes again.
        /// </summary>
        readonly string work = Directory.CreateTempSubdirectory("neobuilder").FullName;

        public void Dispose()
        {
            // The delete is recursive, so built files and logs go with the folder.
            Directory.Delete(work, true);
        }

        string Run(params string[] args)
        {
            return RunFrom(AppContext.BaseDirectory, args);
        }

        string RunFrom(string appDir, params string[] args)
        {
            // order.txt is copied fresh before each run, overwriting any earlier copy, so it is in
            // the working folder even when the app is started from another directory, as in the
            // native-library test.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "order.txt"), Path.Combine(work, "order.txt"), true);
            // Only standard output is captured. The working folder is where relative paths such as
            // "-o out" resolve and where logs and, without -o, .neo files land.
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(appDir, "NeoBuilder.dll"));
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            using var process = Process.Start(psi);
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child
            // while the test waits on it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Error cases are expected to exit with 0 too, so they are checked through output and
            // logs instead.
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        string Log(string name)
        {
            return File.ReadAllText(Path.Combine(work, name));
        }

        /// <summary>
        /// CRC-32 lookup table for the reflected polynomial 0xEDB88320: entry n is n run through
        /// eight shift-and-xor steps.
        /// </summary>
        static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320 : c >> 1;
            }
            return c;
        }).ToArray();

        // Chooses the last four bytes of data so that its CRC-32 is crc
        static byte[] ForgeCrc(byte[] data, uint crc)
        {
            // state is the CRC register after every byte but the last four, and target is the
            // register value that the final complement turns into crc. data needs at least four
            // bytes; it is changed in place and returned.
            uint state = 0xFFFFFFFF, target = ~crc;
            for (int i = 0; i < data.Length - 4; i++)
            {
                state = Table[(state ^ data[i]) & 0xFF] ^ (state >> 8);
            }
            var index = new int[4];
            for (int i = 3; i >= 0; i--)
            {
                // Going backwards, each step's top byte comes only from the table entry it used,
                // and the 256 entries of this table have distinct top bytes, so a match names that
                // entry.
                index[i] = Array.FindIndex(Table, t => t >> 24 == target >> 24);
                // Removes that entry and shifts left to undo the step, which exposes the top byte
                // of the step before.
                target = (target ^ Table[index[i]]) << 8;
            }
            for (int i = 0; i < 4; i++)
            {
                // Picks the byte whose xor with the register's low byte gives the found index,
                // then advances the register exactly as the forward CRC would.
                data[data.Length - 4 + i] = (byte)(state ^ (uint)index[i]);
                state = Table[index[i]] ^ (state >> 8);
            }
            return data;
        }

        // A zip of a database set: each rom filled with the low byte of its CRC, NGH 0x0080 in P
        string MakeSet(string dir, string set, string leftOut = null, string badRom = null)
        {
            // First throws when the id is not in the database.
            RomSet rs = RomSets.Romsets.First(x => x.RomFile == set);
            using var zip = new ZipFile();
            // Takes the P, S1, M1, V1 and C roms but not the second V array, and drops any rom
            // named leftOut.
            foreach (RomEntry rom in rs.P.Concat(new[] { rs.S1, rs.M1 }).Concat(rs.V1).Concat(rs.C).Where(x => x.Name != leftOut))
            {
                // For example, 080-p1.p1 with CRC 0x4440315E becomes 0x100000 bytes of 0x5E, the
                // byte MameSetIsBuiltIntoOutputFolder expects at area offset 0.
                byte[] data = Enumerable.Repeat((byte)rom.CRC, (int)rom.Size).ToArray();
                // Written into every rom, though only the P copy shows up, as 0x80 in the last
                // header field.
                data[0x108] = 0x80;
                data[0x109] = 0;
                // A badRom gets the complement of its CRC, so the check fails: 080-v2.v2, expected
                // as 4ABDE3FF, is found as B5421C00.
                zip.AddEntry(rom.Name, ForgeCrc(data, rom.Name == badRom ? ~rom.CRC : rom.CRC));
            }
            // The zip's name is the set id, which the program uses to pick the set, as the renamed
            // copies in FolderIsBuiltAndMissingSetsListed show.
            string path = Path.Combine(dir, set + ".zip");
            zip.Save(path);
            return path;
        }

        // The header's ten sizes and fields, its name, manufacturer and parent, then the areas
        static (uint[] Fields, string Name, string Manu, string Parent, byte[] Areas) ReadNeo(string path)
        {
            byte[] neo = File.ReadAllBytes(path);
            // The file must start with "NEO" and a byte 1.
            Assert.Equal("NEO\u0001", Encoding.ASCII.GetString(neo, 0, 4));
            // Ten uint32 values from offset 4, read in the machine's byte order.
            uint[] fields = Enumerable.Range(0, 10).Select(i => BitConverter.ToUInt32(neo, 4 + 4 * i)).ToArray();
            Func<int, int, string> text = (offset, size) => Encoding.ASCII.GetString(neo, offset, size).TrimEnd('\0');
            // The first six fields are area sizes, and together with the 4096-byte header they
            // must account for the whole file.
            Assert.Equal(neo.Length - 4096, fields.Take(6).Sum(x => (long)x));
            // Name, manufacturer and parent are fixed-width fields at 44, 77 and 111, cut at their
            // trailing NULs; the areas begin right after the header.
            return (fields, text(44, 33), text(77, 17), text(111, 17), neo.Skip(4096).ToArray());
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            string output = Run();
            Assert.Contains("Usage:", output);
            Assert.Contains("NeoBuilder -n GameName -m developer -y year -g genre -s screenshotnum", output);
        }

        [Fact]
        public void GenericZipIsBuiltWithReversedP1()
        {
            // A 1 MiB P1 whose first bytes and NGH sit in its second half. The program must swap
            // the halves, which puts 0x10 and 0xF3 at 0, 0xAA at 0x80000 and 0x1234 in the last
            // field.
            byte[] p1 = new byte[0x100000];
            p1[0x80000] = 0x10;
            p1[0x80003] = 0xF3;
            p1[0x80108] = 0x34;
            p1[0x80109] = 0x12;
            p1[0] = 0xAA;
            string zipPath = Path.Combine(work, "mygame.zip");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("mg-p1.p1", p1);
                zip.AddEntry("mg-s1.s1", Enumerable.Repeat((byte)2, 0x20000).ToArray());
                zip.AddEntry("mg-m1.m1", Enumerable.Repeat((byte)3, 0x10000).ToArray());
                // v2 comes before v1 and c2 before c1 in the zip, yet the areas come out in number
                // order: 4 before 5, and c1 and c2 interleaved as 6, 7.
                zip.AddEntry("mg-v2.v2", Enumerable.Repeat((byte)5, 0x80000).ToArray());
                zip.AddEntry("mg-v1.v1", Enumerable.Repeat((byte)4, 0x80000).ToArray());
                zip.AddEntry("mg-c2.c2", Enumerable.Repeat((byte)7, 0x80000).ToArray());
                zip.AddEntry("mg-c1.c1", Enumerable.Repeat((byte)6, 0x80000).ToArray());
                zip.Save(zipPath);
            }
            Directory.CreateDirectory(Path.Combine(work, "out"));

            Run("-n", "My Game", "-m", "Homebrew", "-y", "2024", "-g", "Puzzle", "-s", "mslug", "-o", "out", zipPath);

            var neo = ReadNeo(Path.Combine(work, "out", "mygame.neo"));
            // With -s mslug the ninth field is 2; the fourth is 0x100000 because both V roms count
            // toward one V size.
            Assert.Equal(new uint[] { 0x100000, 0x20000, 0x10000, 0x100000, 0, 0x100000, 2024, (uint)RomSet.Genre.Puzzle, 2, 0x1234 }, neo.Fields);
            Assert.Equal(("My Game", "Homebrew", ""), (neo.Name, neo.Manu, neo.Parent));
            Assert.Equal(new byte[] { 0x10, 0, 0, 0xF3 }, neo.Areas.Take(4));
            Assert.Equal(0xAA, neo.Areas[0x80000]);
            // The offsets follow from the sizes: S at 0x100000, M at 0x120000, V at 0x130000 with
            // v2 from 0x1B0000, and C at 0x230000.
            Assert.Equal(new byte[] { 2, 3, 4, 5 }, new[] { 0x100000, 0x120000, 0x130000, 0x1B0000 }.Select(i => neo.Areas[i]));
            Assert.Equal(new byte[] { 6, 7, 6, 7 }, neo.Areas.Skip(0x230000).Take(4));
            Assert.Contains("Detected reversed half P1", Log("Conversion.log"));
        }

        [Theory]
        [InlineData("-n", "123456789012345678901234567890123", "Maximum rom name length is 32 characters")]
        [InlineData("-m", "12345678901234567", "Maximum developer name length is 16 characters")]
        [InlineData("-y", "70000", "Invalid year")]
        [InlineData("-y", "1990a", "Invalid year")]
        [InlineData("-g", "Racing", "Invalid genre. Allowed values:\nOther\nAction\nBeatEmUp\nSports\nDriving\nPlatformer\nMahjong\nShooter\nQuiz\nFighting\nPuzzle\n")]
        public void GenericArgumentIsChecked(string option, string value, string message)
        {
            // The bad value comes before a valid value of the same option for each of -n, -m, -y
            // and -g, and the error must still be reported; the zip is never created.
            string output = Run(option, value, "-n", "X", "-m", "Y", "-y", "1", "-g", "Quiz", Path.Combine(work, "mygame.zip"));

            Assert.Contains("NeoBuilder v1.06\n" + message, output);
            // The run stops at the argument error before it looks at the file.
            Assert.DoesNotContain("Invalid file name", output);
        }

        [Fact]
        public void MameSetIsBuiltIntoOutputFolder()
        {
            string zipPath = MakeSet(work, "quizkof");
            Directory.CreateDirectory(Path.Combine(work, "out"));

            Run("-o", Path.Combine(work, "out"), zipPath);

            var neo = ReadNeo(Path.Combine(work, "out", "quizkof.neo"));
            // V is 0x600000 from three roms and C is 0x800000 from four; year and genre come from
            // the database, and 0x80 comes from MakeSet.
            Assert.Equal(new uint[] { 0x100000, 0x20000, 0x20000, 0x600000, 0, 0x800000, 1995, (uint)RomSet.Genre.Quiz, 3, 0x80 }, neo.Fields);
            Assert.Equal(("Quiz King of Fighters", "Saurus", ""), (neo.Name, neo.Manu, neo.Parent));
            // Each sampled byte is the low CRC byte of the rom that starts there, e.g. 0xFF for
            // 080-v2.v2 at 0x340000.
            Assert.Equal(new byte[] { 0x5E, 0x02, 0x72, 0x60, 0xFF, 0xE2 }, new[] { 0, 0x100000, 0x120000, 0x140000, 0x340000, 0x540000 }.Select(i => neo.Areas[i]));
            // C starts at 0x740000 with c1 and c2 bytes alternating, and c3 and c4 follow from
            // 0xB40000.
            Assert.Equal(new byte[] { 0x4A, 0xA4, 0x4A, 0xA4 }, neo.Areas.Skip(0x740000).Take(4));
            Assert.Equal(new byte[] { 0xFE, 0x60, 0xFE, 0x60 }, neo.Areas.Skip(0xB40000).Take(4));
        }

        [Fact]
        public void CloneTakesMissingRomFromParentZip()
        {
            MakeSet(work, "quizkof");
            string clone = MakeSet(work, "quizkofk", leftOut: "080-v1.v1");

            Run(clone);

            // Without -o the output lands in the working folder.
            var neo = ReadNeo(Path.Combine(work, "quizkofk.neo"));
            Assert.Equal(new uint[] { 1996, (uint)RomSet.Genre.Quiz, 3 }, neo.Fields.Skip(6).Take(3));
            Assert.Equal(("Quiz King of Fighters (Korea)", "Saurus / Viccom", "quizkof"), (neo.Name, neo.Manu, neo.Parent));
            // 0x60 at offset 0x140000 is the low byte of 080-v1.v1's CRC, read from the parent zip
            // because the clone lacks that rom.
            Assert.Equal(new byte[] { 0x8E, 0x60, 0x5B }, new[] { 0, 0x140000, 0x340000 }.Select(i => neo.Areas[i]));
        }

        [Theory]
        [InlineData(null, "080-v2.v2", "ERROR: Rom 080-v2.v2 CRC doesn't match. Expected 4ABDE3FF. Found B5421C00 in quizkof\nSkipping bad romset")]
        [InlineData("080-c3.c3", null, "ERROR: Rom 080-c3.c3 missing in quizkof\nError processing romset")]
        public void BadOrMissingRomSkipsTheSet(string leftOut, string badRom, string error)
        {
            string zipPath = MakeSet(work, "quizkof", leftOut, badRom);

            Run(zipPath);

            // Both cases still exit 0: a bad CRC logs "Skipping bad romset", a missing rom logs
            // "Error processing romset", and no .neo is written.
            Assert.Contains(error, Log("Error.log"));
            Assert.False(File.Exists(Path.Combine(work, "quizkof.neo")));
        }

        [Fact]
        public void UnknownZipIsSkipped()
        {
            string zipPath = Path.Combine(work, "zzz.zip");
            // An empty zip named zzz, an id the database does not hold.
            new ZipFile().Save(zipPath);

            Run(zipPath);

            Assert.Equal("Skipping unknown romset zzz\n", Log("Error.log"));
            Assert.False(File.Exists(Path.Combine(work, "zzz.neo")));
        }

        [Fact]
        public void FolderIsBuiltAndMissingSetsListed()
        {
            string roms = Directory.CreateDirectory(Path.Combine(work, "roms")).FullName;
            string parent = MakeSet(roms, "quizkof");
            MakeSet(roms, "quizkofk", leftOut: "080-v1.v1");
            // neogeo.zip is logged as skipped, and zzz.zip is an unknown id even though it holds a
            // valid quizkof set.
            File.Copy(parent, Path.Combine(roms, "neogeo.zip"));
            File.Copy(parent, Path.Combine(roms, "zzz.zip"));
            File.Copy(parent, Path.Combine(roms, "mslug.zip"));
            // mslug.neo already exists and stays untouched, with no CRC error logged for the wrong
            // roms in mslug.zip, so a set whose output is present is not rebuilt.
            File.WriteAllText(Path.Combine(work, "mslug.neo"), "built before");

            Run("-d", roms);

            Assert.Equal(new[] { "mslug.neo", "quizkof.neo", "quizkofk.neo" }, Directory.GetFiles(work, "*.neo").Select(Path.GetFileName).OrderBy(x => x));
            Assert.Equal("built before", File.ReadAllText(Path.Combine(work, "mslug.neo")));
            // nam1975 is the only database set with no zip here, so it alone is listed.
            Assert.EndsWith("Missing MAME romsets: \nnam1975 - NAM-1975\n", Log("Conversion.log"));
            Assert.Contains(Path.Combine(roms, "neogeo.zip") + "\nSkipping\n", Log("Conversion.log"));
            Assert.Equal("Skipping unknown romset zzz\n", Log("Error.log"));
        }

        [Fact]
        public void MissingNativeLibraryStopsTheProgram()
        {
            string app = Directory.CreateDirectory(Path.Combine(work, "app")).FullName;
            // Copies the app without its native library so that the startup check fails.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(x => !x.EndsWith("libMAMEPostProcessings.so")))
            {
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }

            // The zip does not exist; the run must stop at the library check, exit 0 and create no
            // Conversion.log.
            string output = RunFrom(app, Path.Combine(work, "quizkof.zip"));

            Assert.EndsWith("VC 2015 Update 3 32-bit redistributable not installed. Please install and try again\n", output);
            Assert.False(File.Exists(Path.Combine(work, "Conversion.log")));
        }
    }
}
