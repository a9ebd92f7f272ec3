/*
 * Converts zipped ROM sets into single .neo files: Main loads a name-to-screenshot table and the
 * command-line options, then calls BuildNeoFile for each zip in a directory or for each file
 * argument. BuildNeoFile looks the set up in RomSets.Romsets by its file name, or derives a
 * description from the zip's file names through CreateRomsetFromZip. It then assembles each area
 * with CreateRomArea, which sizes the area with ComputeAreaSize and fills it through CopyStream
 * according to each entry's LoadMode. After an optional PostProcess hook, the areas are written
 * behind a marshalled NeoFile header. The static BadRom flag is shared state: BuildNeoFile clears
 * it, CreateRomArea sets it on CRC mismatches, and BuildNeoFile checks it only after all areas are
 * built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Reflection;
using Ionic.Zip;
using NeoBuilder;

namespace NeoBuilder
{
    /// <summary>
    /// All members are static, and ScreenshotMap and BadRom persist across calls, so builds have to
    /// run one at a time.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Maps a set's file name to a screenshot number. Main fills it from order.txt before any
        /// build, BuildNeoFile consults it for the set and then for its parent, and the -s option
        /// resolves names through it.
        /// </summary>
        public static Dictionary<string, int> ScreenshotMap = new Dictionary<string, int>();
        /// <summary>
        /// Set by CreateRomArea when a ROM found only by name has a CRC other than the expected
        /// one. BuildNeoFile resets it at the start of each build and rejects known sets when it is
        /// set.
        /// </summary>
        static bool BadRom = false;

        /// <summary>
        /// Derives a RomSet purely from file-name patterns inside the zip, for sets absent from
        /// RomSets.Romsets, and returns null after logging when required files are missing. Each
        /// entry's CRC is taken from the zip itself, so CreateRomArea later finds every file by
        /// CRC.
        /// </summary>
        static RomSet CreateRomsetFromZip(string zipfile, string rname, string developer, string year, RomSet.Genre genre) 
        {
            RomSet rs = new RomSet();
            rs.Name = rname;
            rs.Manufacturer = developer;
            // Throws FormatException on a non-numeric year; BuildNeoFile calls this method outside
            // its try block, so the exception reaches BuildNeoFile's caller.
            rs.Year = int.Parse(year);
            rs._Genre = genre;
            
            ZipFile zip = new ZipFile(zipfile);
            // Selects names with a -p1/_p2 style suffix or a .p1/.p2 extension and orders them by
            // the captured tag in upper case, so "x_p1.bin" sorts before "x-P2.bin" whatever the
            // prefix or case. The V and C queries below use the same ordering scheme.
            var p1ROM = (from x in zip where Regex.IsMatch(x.FileName, @".+[-_][pP][12]\.?.*") || Regex.IsMatch(x.FileName, @".+\.[pP][12]") select x).OrderBy(x => Regex.Match(x.FileName, @".+[-_\.]([pP][12]).*").Groups[1].Value.ToUpper()).ToArray();
            // Exactly one match is accepted here and for the M query, so ordering by file name
            // only affects which element is taken.
            var s1ROM = (from x in zip where Regex.IsMatch(x.FileName, @".+[-_][sS]1\.?.*") || Regex.IsMatch(x.FileName, @".+\.[sS]1") select x).OrderBy(x => x.FileName).ToArray();
            var m1ROM = (from x in zip where Regex.IsMatch(x.FileName, @".+[-_][mM]1\.?.*") || Regex.IsMatch(x.FileName, @".+\.[mM]1") select x).OrderBy(x => x.FileName).ToArray();
            var v1ROM = (from x in zip where Regex.IsMatch(x.FileName, @".+[-_][vV][1234]\.?.*") || Regex.IsMatch(x.FileName, @".+\.[vV][1234]") select x).OrderBy(x => Regex.Match(x.FileName, @".+[-_\.]([vV][1234]).*").Groups[1].Value.ToUpper()).ToArray();
            // Ordering by the C1..C8 tag makes consecutive elements the pairs C1/C2, C3/C4 and so
            // on, which the interleaving loop below combines.
            var cROM = (from x in zip where Regex.IsMatch(x.FileName, @".+[-_][cC][12345678]\.?.*") || Regex.IsMatch(x.FileName, @".+\.[cC][12345678]") select x).OrderBy(x => Regex.Match(x.FileName, @".+[-_\.]([cC][12345678]).*").Groups[1].Value.ToUpper()).ToArray();

            // Requires at least one P, V and C file and exactly one S and M file; anything else
            // makes BuildNeoFile return false.
            if (p1ROM.Length == 0 || s1ROM.Length != 1 || m1ROM.Length != 1 || v1ROM.Length == 0 || cROM.Length == 0)
            {
                Log.WriteLine(Log.Severity.ERROR, "Invalid romfile structure: " + zipfile);
                return null;
            }

            rs.P = new RomEntry[p1ROM.Length];
            // Running load address: each P file starts where the previous one ended.
            uint Addr = 0;
            for (int i = 0; i < p1ROM.Length; i++)
            {
                // The halves check runs only when there is a single P file.
                if (i == 0 && rs.P.Length == 1)
                {
                    // detect reversed halves if only one P rom
                    MemoryStream ms = new MemoryStream((int)p1ROM[i].UncompressedSize);
                    p1ROM[i].Extract(ms);
                    byte[] b = new byte[4];
                    // Reads the four bytes that start exactly at the midpoint of the extracted
                    // file.
                    ms.Seek(p1ROM[i].UncompressedSize / 2, SeekOrigin.Begin);
                    ms.Read(b, 0, 4);
                    ms.Dispose();

                    // When those bytes match this fixed pattern, the file is described by two
                    // entries instead of one, so the array is reallocated to length 2.
                    if (b[0] == 0x10 && b[1] == 0x00 && b[2] == 0x00 && b[3] == 0xF3)
                    {
                        Log.WriteLine(Log.Severity.INFO, "Detected reversed half P1");
                        rs.P = new RomEntry[2];

                        // The arguments here are name, load address, size, CRC and mode, as
                        // elsewhere in this method. The first half of the file goes to the upper
                        // half of the area. The nameless ROM_CONTINUE entry makes CreateRomArea
                        // copy the rest of the same stream to address 0, swapping the halves.
                        // Example: a 0x200000-byte file gives two 0x100000-byte entries, at
                        // 0x100000 and at 0.
                        rs.P[0] = new RomEntry(p1ROM[i].FileName, (uint)p1ROM[i].UncompressedSize / 2, (uint)p1ROM[i].UncompressedSize / 2, (uint)p1ROM[i].Crc, LoadMode.NORMAL);
                        rs.P[1] = new RomEntry("", 0, (uint)p1ROM[i].UncompressedSize / 2, 0, LoadMode.ROM_CONTINUE);

                        // Advances by the whole file, so the running total matches a plain single
                        // load.
                        Addr += (uint)p1ROM[i].UncompressedSize;
                    }
                    else
                    {
                        rs.P[i] = new RomEntry(p1ROM[i].FileName, Addr, (uint)p1ROM[i].UncompressedSize, (uint)p1ROM[i].Crc, LoadMode.NORMAL);
                        Addr += (uint)p1ROM[i].UncompressedSize;
                    }
                }
                else
                {
                    rs.P[i] = new RomEntry(p1ROM[i].FileName, Addr, (uint)p1ROM[i].UncompressedSize, (uint)p1ROM[i].Crc, LoadMode.NORMAL);
                    Addr += (uint)p1ROM[i].UncompressedSize;
                }
            }

            // S and M are single entries loaded at address 0 in NORMAL mode.
            rs.S1 = new RomEntry(s1ROM[0].FileName, 0, (uint)s1ROM[0].UncompressedSize, (uint)s1ROM[0].Crc, LoadMode.NORMAL);
            rs.M1 = new RomEntry(m1ROM[0].FileName, 0, (uint)m1ROM[0].UncompressedSize, (uint)m1ROM[0].Crc, LoadMode.NORMAL);

            // V files get their own address space starting at 0 and are laid end to end.
            Addr = 0;
            rs.V1 = new RomEntry[v1ROM.Length];
            for (int i = 0; i < v1ROM.Length; i++)
            {
                rs.V1[i] = new RomEntry(v1ROM[i].FileName, Addr, (uint)v1ROM[i].UncompressedSize, (uint)v1ROM[i].Crc, LoadMode.NORMAL);
                Addr += (uint)v1ROM[i].UncompressedSize;
            }

            // C addresses restart at 0, and each pair shares a base address.
            Addr = 0;
            rs.C = new RomEntry[cROM.Length];
            for (int i = 0; i < cROM.Length / 2; i++)
            {
                // LOAD1_SKIP1 writes every second byte, so the even file fills even addresses and
                // its partner, one byte later, fills odd ones. Example: two 0x400000-byte files
                // interleave into 0x800000 bytes, and the next pair starts at 0x800000.
                rs.C[2 * i] = new RomEntry(cROM[2 * i].FileName, Addr, (uint)cROM[2 * i].UncompressedSize, (uint)cROM[2 * i].Crc, LoadMode.LOAD1_SKIP1);
                rs.C[2 * i + 1] = new RomEntry(cROM[2 * i + 1].FileName, Addr + 1, (uint)cROM[2 * i + 1].UncompressedSize, (uint)cROM[2 * i + 1].Crc, LoadMode.LOAD1_SKIP1);

                // Advancing by twice the even file's size relies on both files of a pair being the
                // same size.
                Addr += (uint)cROM[2 * i].UncompressedSize * 2;
            }

            return rs;
        }

        /// <summary>
        /// Builds dest/&lt;set&gt;.neo from one zip and returns true on success. Failures inside
        /// the try block log and return false; exceptions raised before it propagate to the caller.
        /// rname enables the manual path when the set is unknown, and screenshotNum is used only
        /// when neither the set nor its parent is in ScreenshotMap.
        /// </summary>
        public static bool BuildNeoFile(string zipfile, string dest, bool dirscan, string rname = null, string developer = null, string year = null, RomSet.Genre? genre = null, int screenshotNum = 0, string vv = null) 
        {
            // The set name is the text between the last directory separator and the last dot, so
            // "/roms/game.zip" gives "game". Main's directory mode passes only paths that contain
            // both a separator and a dot.
            int i = zipfile.LastIndexOf(Path.DirectorySeparatorChar);
            int j = zipfile.LastIndexOf('.');
            string rfile = zipfile.Substring(i + 1, j - i - 1);

            // A trailing separator is added so that dest + rfile forms a path; an empty dest
            // leaves the output relative to the current directory.
            if (!String.IsNullOrEmpty(dest) && !dest.EndsWith(Path.DirectorySeparatorChar))
            {
                dest += Path.DirectorySeparatorChar;
            }

            // Known sets are matched by file name. romsetFound records the result before a manual
            // build can fill rs, because the bad-ROM check below applies only to known sets.
            RomSet rs = RomSets.Romsets.FirstOrDefault(x => x.RomFile == rfile);
            bool romsetFound = rs != null;
            // Cleared for each build, because the flag is static and would otherwise carry over
            // from the previous zip.
            BadRom = false;

            // The manual path needs a genre: genre.Value throws when rname is given without one.
            if (rs == null && rname != null)
            {
                // try manual build
                rs = CreateRomsetFromZip(zipfile, rname, developer, year, genre.Value);
                if (rs == null)
                {
                    return false;
                }
            }

            if (rs == null)
            {
                Log.WriteLine(Log.Severity.ERROR, "Skipping unknown romset " + rfile);
                Log.ErrorRomsetAdded(rfile + " (Unknown,Skipped)");
                return false;
            }

            try 
            {
                // Opened once and shared by every CreateRomArea call; a set with a parent may also
                // open the parent's zip inside those calls.
                ZipFile zip = new ZipFile(zipfile);

                RomAreas areas = new RomAreas();

                // Array entries go through the multi-entry overload, while S1 and M1 use the
                // single-entry one. S and V2 stay null when the set has none, and later steps
                // treat null as a zero-size area.
                areas.P = CreateRomArea(zip, rs.P, rs);
                areas.S = null;
                if (rs.S1 != null)
                {
                    areas.S = CreateRomArea(zip, rs.S1, rs);
                }
                areas.M = CreateRomArea(zip, rs.M1, rs);
                areas.V1 = CreateRomArea(zip, rs.V1, rs);
                areas.V2 = null;
                if (rs.V2 != null) 
                {
                    areas.V2 = CreateRomArea(zip, rs.V2, rs);
                }
                areas.C = CreateRomArea(zip, rs.C, rs);

                // Checked after all areas are built, so every mismatch is logged first. Manually
                // built sets take their CRCs from the zip and are never rejected here.
                if (romsetFound && BadRom)
                {
                    Log.WriteLine(Log.Severity.ERROR, "Skipping bad romset " + zipfile);
                    Log.ErrorRomsetAdded(rfile + " (Bad Roms)");
                    return false;
                }

                // The hook receives the areas before the header is filled, so the sizes and the
                // bytes read for NGH reflect any change it makes.
                if (rs.PostProcess != null)
                {
                    rs.PostProcess(areas);
                }

                NeoFile nf = new NeoFile();
                // Fixed header signature bytes followed by format version 1.
                nf.header1 = 0x4E;
                nf.header2 = 0x45;
                nf.header3 = 0x4F;
                nf.version = 1;
                // PSize is capped at 0x900000, and the write below emits only PSize bytes of P, so
                // anything beyond the cap is left out of the file.
                nf.PSize = (uint)areas.P.Length;
                if (nf.PSize > 0x900000)
                {
                    nf.PSize = 0x900000;
                }
                // A missing S or V2 area is recorded as size 0 and writes no bytes below, so the
                // header sizes match the section lengths that follow.
                if (areas.S != null)
                {
                    nf.SSize = (uint)areas.S.Length;
                }
                else 
                {
                    nf.SSize = 0;
                }
                nf.MSize = (uint)areas.M.Length;
                nf.V1Size = (uint)areas.V1.Length;
                if (areas.V2 != null) 
                {
                    nf.V2Size = (uint)areas.V2.Length;
                }
                else 
                {
                    nf.V2Size = 0;
                }
                nf.CSize = (uint)areas.C.Length;

                nf.Year = (uint)rs.Year;
                // Screenshot lookup order is the set's own name, then its parent's, then the
                // number from the command line. Otherwise 0 is stored and an error is logged, but
                // the build continues.
                if (ScreenshotMap.Keys.Contains(rfile))
                {
                    nf.Screenshot = (uint)ScreenshotMap[rfile];
                }
                else if (!string.IsNullOrEmpty(rs.Parent) && ScreenshotMap.Keys.Contains(rs.Parent))
                {
                    nf.Screenshot = (uint)ScreenshotMap[rs.Parent];
                }
                else if (screenshotNum != 0)
                {
                    nf.Screenshot = (uint)screenshotNum;
                }
                else
                {
                    nf.Screenshot = 0;
                    Log.WriteLine(Log.Severity.ERROR, "Missing screenshot for " + rfile);
                }

                // Little-endian 16-bit value built from bytes 0x108 and 0x109 of the P area, so
                // bytes 0x45 and 0x02 give 0x0245. A P area shorter than 0x10A bytes throws, and
                // the catch below reports it as an internal error.
                nf.NGH = (uint)areas.P[0x108] | (uint)areas.P[0x109] << 8;
                nf.Genre = (uint)rs._Genre;

                // Name is limited to 32 bytes and Manu and Parent to 16, matching the -n and -m
                // length checks in Main. Parent is left untouched when the set has none.
                unsafe
                {
                    StringCopy(nf.Name, 32, rs.Name);
                    StringCopy(nf.Manu, 16, rs.Manufacturer);
                    if (rs.Parent != null)
                    {
                        StringCopy(nf.Parent, 16, rs.Parent);
                    }
                }

                // Marshals the header into unmanaged memory and copies it back as Marshal.SizeOf
                // bytes, giving the exact marshalled layout that is written verbatim below.
                int rawSize = Marshal.SizeOf(nf);
                byte[] rawNfData = new byte[rawSize];
                IntPtr pointer = Marshal.AllocHGlobal(rawSize);
                Marshal.StructureToPtr(nf, pointer, true);
                Marshal.Copy(pointer, rawNfData, 0, rawSize);
                Marshal.FreeHGlobal(pointer);

                // FileMode.Create overwrites an existing .neo file of the same name.
                FileStream fstream = new FileStream(dest + rfile + ".neo", FileMode.Create);
                BinaryWriter bw = new BinaryWriter(fstream);

                // Section order in the file is header, P, S, M, V1, V2, C, matching the size
                // fields set above.
                bw.Write(rawNfData);
                bw.Write(areas.P, 0, (int)nf.PSize);
                if (areas.S != null)
                {
                    bw.Write(areas.S, 0, areas.S.Length);
                }
                bw.Write(areas.M, 0, areas.M.Length);
                bw.Write(areas.V1, 0, areas.V1.Length);
                if (areas.V2 != null)
                {
                    bw.Write(areas.V2, 0, areas.V2.Length);
                }
                bw.Write(areas.C, 0, areas.C.Length);
                bw.Close();
                fstream.Close();

                // Marks the set, so Main's report of known sets that were never produced leaves it
                // out.
                rs.Processed = true;
                Log.CorrectRomsetAdded(rfile);
            } 
            catch (ThreadAbortException ex)
            {
                // A thread abort is passed on rather than turned into a false result like the
                // other exceptions.
                throw ex;
            }
            catch (Exception ex) 
            {
                // Any other exception, including the "Missing romfile" thrown by CreateRomArea,
                // ends the build with false.
                Log.WriteLine(Log.Severity.ERROR, "Error processing romset " + zipfile);
                Log.ErrorRomsetAdded(rfile + " (Internal error)");
                return false;
            }

            return true;
        }


        /// <summary>
        /// Writes str into a fixed-size byte buffer: all dstsize bytes are zeroed first, then at
        /// most dstsize ASCII bytes are copied. Example: "ABC" into 16 bytes gives A, B, C and 13
        /// zeros, while a string of exactly dstsize characters leaves no zero terminator.
        /// Characters outside ASCII become '?' through Encoding.ASCII.
        /// </summary>
        unsafe static void StringCopy(byte* dst, int dstsize, string str)
        {
            var bytearray = Encoding.ASCII.GetBytes(str);
            int len = Math.Min(dstsize, bytearray.Length);

            for (int i = 0; i < dstsize; i++)
            {
                dst[i] = 0;
            }

            for (int i = 0; i < len; i++)
            {
                dst[i] = bytearray[i];
            }
        }

        /// <summary>
        /// Returns the highest end address any entry writes, with each entry's size scaled by how
        /// far its mode spreads the bytes, then rounds it down to a multiple of 16. ROM_CONTINUE
        /// entries take the mode of the last non-continue entry, so a continuation must not come
        /// first.
        /// </summary>
        static uint ComputeAreaSize(RomEntry[] romEntry)
        {
            uint size = 0;
            RomEntry lastRomEntry = null;

            foreach (RomEntry rom in romEntry)
            {
                uint multiplier = 1;
                LoadMode loadMode = rom.LoadMode;
                if (loadMode == LoadMode.ROM_CONTINUE)
                {
                    loadMode = lastRomEntry.LoadMode;
                }

                switch (loadMode)
                {
                    case LoadMode.ROM_COPY:
                        multiplier = 1;
                        break;

                    case LoadMode.NORMAL:
                        multiplier = 1;
                        break;

                    // Each byte read lands at every second address, so the span is twice the file
                    // size. LOAD1_SKIP3 spreads bytes by four, and LOAD2_SKIP2 writes two of every
                    // four bytes, which again doubles the span.
                    case LoadMode.LOAD1_SKIP1:
                        multiplier = 2;
                        break;

                    case LoadMode.LOAD1_SKIP3:
                        multiplier = 4;
                        break;

                    case LoadMode.LOAD2_SKIP2:
                        multiplier = 2;
                        break;

                    case LoadMode.LOAD2_SWAP:
                        multiplier = 1;
                        break;

                    case LoadMode.FILL_FF:
                        multiplier = 1;
                        break;

                    case LoadMode.REVERSE_HALVES:
                        multiplier = 1;
                        break;
                }
                // Uses the maximum rather than a sum, because entries may share or interleave
                // addresses. Example: a C pair of 0x400000-byte LOAD1_SKIP1 files at 0 and 1 gives
                // max(0x800000, 0x800001) = 0x800001.
                size = Math.Max(size, rom.LoadAddr + rom.Size * multiplier);
                if (rom.LoadMode != LoadMode.ROM_CONTINUE)
                {
                    lastRomEntry = rom;
                }
            }

            // align down to 16 bytes
            size = size & 0xFFFFFFF0;

            // For the pair above, 0x800001 becomes 0x800000, which drops the one byte that the odd
            // file's offset added.
            return size;
        }


        /// <summary>
        /// Builds one area from a list of entries. Other entries are fetched from the zip by CRC or
        /// name and copied with CopyStream. ROM_CONTINUE keeps reading the previous stream with
        /// that entry's mode, FILL_FF paints 0xFF, and ROM_COPY leaves the bytes as they are.
        /// Throws when an entry cannot be found by any lookup.
        /// </summary>
        static byte[] CreateRomArea(ZipFile zip, RomEntry[] romEntry, RomSet set)
        {
            byte[] dstArea = new byte[ComputeAreaSize(romEntry)];
            // Holds the stream of the most recently extracted file, so ROM_CONTINUE entries resume
            // at its current position.
            MemoryStream ms = null;
            RomEntry lastRomEntry = null;

            foreach (RomEntry rom in romEntry) 
            {
                if (rom.LoadMode == LoadMode.ROM_CONTINUE) 
                {
                    // Continues from where the previous copy stopped; after a NORMAL copy of the
                    // first 0x100000 bytes, for example, the next 0x100000 bytes follow.
                    CopyStream(ms, dstArea, rom.LoadAddr, rom.Size, lastRomEntry.LoadMode); 
                }
                else if (rom.LoadMode == LoadMode.FILL_FF)
                {            
                    // FILL_FF needs no file; bytes outside any filled or copied range stay 0.
                    for (int i = 0; i < rom.Size; i++)
                    {
                        dstArea[rom.LoadAddr + i] = 0xFF;
                    }
                }
                else if (rom.LoadMode == LoadMode.ROM_COPY)
                {
                    // romdata already present
                }
                else
                {
                    // Files are matched by CRC first, so names inside the zip may differ from
                    // rom.Name. The zip library exposes the CRC as an int, hence the cast.
                    ZipEntry ze = zip.FirstOrDefault(x => x.Crc == (int)rom.CRC);

                    if (ze == null)
                    {
                        // With a parent, the fallback order is parent by CRC, own zip by name,
                        // then parent by name. The parent zip is looked for in the same directory,
                        // named after set.Parent with a .zip extension.
                        if (set.Parent != null)
                        {
                            ZipFile zipparent = new ZipFile(zip.Name.Substring(0, zip.Name.LastIndexOf(Path.DirectorySeparatorChar) + 1) + set.Parent + ".zip");
                            ze = zipparent.FirstOrDefault(x => x.Crc == (int)rom.CRC);
                            if (ze == null)
                            {
                                // A match by name is still used when its CRC differs, but BadRom
                                // is set so a known set is rejected after all areas are built.
                                ze = zip.FirstOrDefault(x => x.FileName == rom.Name);
                                if (ze != null)
                                {
                                    if (ze.Crc != (long)rom.CRC)
                                    {
                                        Log.WriteLine(Log.Severity.ERROR, "ERROR: Rom {0} CRC doesn't match. Expected {1}. Found {2} in {3}", rom.Name, rom.CRC.ToString("X8"), ze.Crc.ToString("X8"), set.RomFile);
                                        BadRom = true;
                                    }
                                }
                                else
                                {
                                    ze = zipparent.FirstOrDefault(x => x.FileName == rom.Name);
                                    if (ze != null && ze.Crc != (long)rom.CRC)
                                    {
                                        Log.WriteLine(Log.Severity.ERROR, "ERROR: Rom {0} CRC doesn't match. Expected {1}. Found {2} in {3}", rom.Name, rom.CRC.ToString("X8"), ze.Crc.ToString("X8"), set.RomFile);                                        
                                        BadRom = true;
                                    }
                                }
                            }
                            zipparent.Dispose();
                        }
                        else
                        {
                            // Without a parent, only the set's own zip is searched by name.
                            ze = zip.FirstOrDefault(x => x.FileName == rom.Name);
                            if (ze != null && ze.Crc != (long)rom.CRC)
                            {
                                Log.WriteLine(Log.Severity.ERROR, "ERROR: Rom {0} CRC doesn't match. Expected {1}. Found {2} in {3}", rom.Name, rom.CRC.ToString("X8"), ze.Crc.ToString("X8"), set.RomFile);                                
                                BadRom = true;
                            }
                        }
                    }

                    // A file that no lookup finds aborts the whole area with an exception, which
                    // BuildNeoFile reports as an internal error.
                    if (ze == null)
                    {
                        Log.WriteLine(Log.Severity.ERROR, "ERROR: Rom {0} missing in {1}", rom.Name, set.RomFile);
                        throw new Exception("Missing romfile");
                    }

                    // The whole file is extracted into memory and rewound before copying.
                    ms = new MemoryStream((int)ze.UncompressedSize);
                    ze.Extract(ms);
                    ms.Seek(0, SeekOrigin.Begin);

                    // rom.Size, not the file length, decides how many bytes are copied. Reading
                    // past the end of the stream yields -1, which the byte cast in CopyStream
                    // turns into 0xFF.
                    CopyStream(ms, dstArea, rom.LoadAddr, rom.Size, rom.LoadMode);
                }
                
                // Continuation entries do not replace lastRomEntry, so a chain of them all use the
                // mode of the entry that opened the stream.
                if (rom.LoadMode != LoadMode.ROM_CONTINUE) 
                {
                    lastRomEntry = rom;
                }
            }
            return dstArea;
        }

        /// <summary>
        /// Single-entry version used for S and M. The area is exactly rom.Size bytes, so the entry
        /// is expected at address 0 in a mode that writes no further than Size, such as NORMAL.
        /// Lookup, fallbacks and BadRom handling match the array overload.
        /// </summary>
        static byte[] CreateRomArea(ZipFile zip, RomEntry rom, RomSet set)
        {
            byte[] dstArea = new byte[rom.Size];
            MemoryStream ms = null;

            // FILL_FF returns an all-0xFF area without touching the zip.
            if (rom.LoadMode == LoadMode.FILL_FF)
            {
                for (int i = 0; i < rom.Size; i++)
                {
                    dstArea[rom.LoadAddr + i] = 0xFF;
                }
                return dstArea;
            }

            ZipEntry ze = zip.FirstOrDefault(x => x.Crc == (int)rom.CRC);

            if (ze == null)
            {
                if (set.Parent != null)
                {
                    ZipFile zipparent = new ZipFile(zip.Name.Substring(0, zip.Name.LastIndexOf(Path.DirectorySeparatorChar) + 1) + set.Parent + ".zip");
                    ze = zipparent.FirstOrDefault(x => x.Crc == (int)rom.CRC);
                    if (ze == null)
                    {
                        ze = zip.FirstOrDefault(x => x.FileName == rom.Name);
                        if (ze != null)
                        {
                            if (ze.Crc != (long)rom.CRC)
                            {
                                Log.WriteLine(Log.Severity.ERROR, "ERROR: Rom {0} CRC doesn't match. Expected {1}. Found {2} in {3}", rom.Name, rom.CRC.ToString("X8"), ze.Crc.ToString("X8"), set.RomFile);
                                BadRom = true;
                            }                            
                        }
                        else
                        {
                            ze = zipparent.FirstOrDefault(x => x.FileName == rom.Name);
                            if (ze != null && ze.Crc != (long)rom.CRC)
                            {
                                Log.WriteLine(Log.Severity.ERROR, "ERROR: Rom {0} CRC doesn't match. Expected {1}. Found {2} in {3}", rom.Name, rom.CRC.ToString("X8"), ze.Crc.ToString("X8"), set.RomFile);                                
                                BadRom = true;
                            }                          
                        }
                    }
                    zipparent.Dispose();
                }
                else
                {
                    ze = zip.FirstOrDefault(x => x.FileName == rom.Name);
                    if (ze != null && ze.Crc != (long)rom.CRC)
                    {
                        Log.WriteLine(Log.Severity.ERROR, "ERROR: Rom {0} CRC doesn't match. Expected {1}. Found {2} in {3}", rom.Name, rom.CRC.ToString("X8"), ze.Crc.ToString("X8"), set.RomFile);                                
                        BadRom = true;
                    }
                }
            }

            if (ze == null)
            {
                Log.WriteLine(Log.Severity.ERROR, "ERROR: Rom {0} missing in {1}", rom.Name, set.RomFile);
                throw new Exception("Missing romfile");
            }

            ms = new MemoryStream((int)ze.UncompressedSize);
            ze.Extract(ms);
            ms.Seek(0, SeekOrigin.Begin);

            CopyStream(ms, dstArea, rom.LoadAddr, rom.Size, rom.LoadMode);

            return dstArea;
        }        

        /// <summary>
        /// Copies size bytes from the stream's current position into area starting at offset,
        /// placing them according to loadMode. ReadByte returns -1 past the end, so missing data
        /// becomes 0xFF. The modes with an empty case write nothing.
        /// </summary>
        static void CopyStream(MemoryStream ms, byte[] area, uint offset, uint size, LoadMode loadMode)
        {
            switch (loadMode)
            {
                case LoadMode.NORMAL:
                    for (int i = 0; i < size; i++)
                    {
                        area[offset] = (byte)ms.ReadByte();
                        offset++;
                    }
                    break;

                case LoadMode.LOAD1_SKIP1:
                    for (int i = 0; i < size; i++)
                    {
                        area[offset] = (byte)ms.ReadByte();
                        offset += 2;
                    }
                    break;

                case LoadMode.LOAD1_SKIP3:
                    for (int i = 0; i < size; i++)
                    {
                        area[offset] = (byte)ms.ReadByte();
                        offset += 4;
                    }
                    break;

                // Copies two bytes, then skips two: size 8 at offset 0 fills 0, 1, 4, 5, 8, 9, 12
                // and 13.
                case LoadMode.LOAD2_SKIP2:
                    for (int i = 0; i < size / 2; i++)
                    {
                        area[offset] = (byte)ms.ReadByte();
                        area[offset + 1] = (byte)ms.ReadByte();
                        offset += 4;
                    }
                    break;

                // Swaps each byte pair: stream bytes A, B land as B at offset and A at offset+1.
                case LoadMode.LOAD2_SWAP:
                    for (int i = 0; i < size / 2; i++)
                    {
                        area[offset + 1] = (byte)ms.ReadByte();
                        area[offset] = (byte)ms.ReadByte();
                        offset += 2;
                    }
                    break;

                // The stream's first half goes to the upper half of the range and its second half
                // to the lower half. Example: size 8 at offset 0 sends stream bytes 0-3 to 4-7 and
                // bytes 4-7 to 0-3.
                case LoadMode.REVERSE_HALVES:
                    for (int i = 0; i < size / 2; i++)
                    {
                        area[offset + size / 2] = (byte)ms.ReadByte();
                        offset++;
                    }
                    // Rewinds offset to the start of the range after the first loop advanced it by
                    // size/2.
                    offset -= size / 2;
                    for (int i = 0; i < size / 2; i++)
                    {
                        area[offset] = (byte)ms.ReadByte();
                        offset++;
                    }
                    break;

                case LoadMode.ROM_CONTINUE:
                    // unused
                    break;

                case LoadMode.ROM_COPY:
                    // unused
                    break;

                case LoadMode.FILL_FF:
                    // unused
                    break;
            }
        }

        /// <summary>
        /// Returns true only when MAMEPostProcessings.check_runtime_installed returns without
        /// throwing; any exception counts as not installed.
        /// </summary>
        public static bool CheckRuntimeInstalled()
        {
            try
            {
                MAMEPostProcessings.check_runtime_installed();

                return true;
            }
            catch (Exception e)
            {
            }
            
            return false;
        }

        /// <summary>
        /// Parses arguments left to right. Option flags set values used by later file arguments, -d
        /// converts a whole directory at once and returns, and any other argument is taken as a zip
        /// to build with the options seen so far.
        /// </summary>
        static void Main(string[] args)
        {
            // Set names that are skipped in both directory and single-file mode.
            string[] skippedRomsets = new string[]
            {
                "neogeo",
                "kof10th",
            };

            Console.WriteLine("NeoBuilder v1.06");

            if (args.Length == 0)
            {
                Console.WriteLine("Usage:");
                Console.WriteLine("Converting all MAME zip files in a directory: NeoBuilder [-o destinationfolder] -d Directory_absolute_path");
                Console.WriteLine("Converting a MAME zip file: NeoBuilder [-o destinationfolder] zipfile_absolute_path");
                Console.WriteLine("Converting a generic zip file: NeoBuilder -n GameName -m developer -y year -g genre -s screenshotnum [-o destinationfolder] zipfile_absolute_path");
                return;
            }

            // Checked before any log file or order.txt is opened.
            if (!CheckRuntimeInstalled())
            {
                Console.WriteLine("VC 2015 Update 3 32-bit redistributable not installed. Please install and try again");
                return;
            }

            Log.DstStreamInfo = new StreamLogger("Conversion.log");
            Log.DstStreamError = new StreamLogger("Error.log");

            Log.CorrectRomsetAddedEvent +=  (rom) => 
                {
                };
            Log.ErrorRomsetAddedEvent +=  (rom) => 
                {
                };
            
            // order.txt is read from the current directory, and each line must be name,number. A
            // later line for the same name replaces the earlier one, and a line without a comma or
            // an integer throws before any conversion starts.
            StreamReader sr = new StreamReader("order.txt", System.Text.Encoding.ASCII);
            while (!sr.EndOfStream)
            {
                string[] l = sr.ReadLine().Split(',');
                ScreenshotMap[l[0]] = int.Parse(l[1]);
            }
            sr.Close();

            string name = null;
            string developer = "";
            string year = "";
            string destdir = "";
            int screenshotnum = 0;
            string vv = "";
            RomSet.Genre? genre = null;

            // Options affect only the arguments after them, so -o and the manual-build flags have
            // to come before -d or the zip path.
            for (int i = 0; i < args.Length; i++)
            {
                // Directory mode runs at once with the current destdir, never takes the manual
                // path, and returns without reading any later argument.
                if (args[i] == "-d")
                {
                    foreach (string file in Directory.EnumerateFiles(args[i + 1], "*.zip"))
                    {
                        int x = file.LastIndexOf(Path.DirectorySeparatorChar);
                        int y = file.LastIndexOf('.');

                        if (x != -1 && y != -1)
                        {
                            string rfile = file.Substring(x + 1, y - x - 1);
                            Log.WriteLine(Log.Severity.INFO, file);

                            if (skippedRomsets.Contains(rfile))
                            {
                                Log.WriteLine(Log.Severity.INFO, "Skipping");
                                continue;
                            }
                            // Looks for <set>.neo relative to the current directory. When the file
                            // exists, the set is not rebuilt but, if known, still counts as
                            // processed.
                            if (!File.Exists(rfile + ".neo"))
                            {
                                BuildNeoFile(file, destdir, true);
                            }
                            else
                            {
                                var rs = RomSets.Romsets.FirstOrDefault(z => z.RomFile == rfile);
                                if (rs != null)
                                {
                                    rs.Processed = true;
                                    Log.CorrectRomsetAdded(rfile);
                                }
                            }
                            // Forces a collection after each zip, releasing the byte arrays and
                            // streams of the finished build.
                            GC.Collect();
                        }
                    }
                    // Lists the known sets that were neither built nor found, which covers sets
                    // whose zip was absent from the directory or failed to build.
                    var unprocessed = from x in RomSets.Romsets where x.Processed == false select x;
                    if (unprocessed.Count() != 0)
                    {
                        Log.WriteLine(Log.Severity.INFO, "");
                        Log.WriteLine(Log.Severity.INFO, "**********************");
                        Log.WriteLine(Log.Severity.INFO, "Missing MAME romsets: ");
                        foreach (RomSet rs in unprocessed)
                        {
                            Log.WriteLine(Log.Severity.INFO, rs.RomFile + " - " + rs.Name);
                        }
                    }
                    return;
                }

                if (args[i] == "-n")
                {
                    name = args[i + 1];
                    // The limits of 32 and 16 match the Name and Manu buffer sizes that StringCopy
                    // fills in BuildNeoFile.
                    if (name.Length > 32)
                    {
                        Console.WriteLine("Maximum rom name length is 32 characters");
                        return;
                    }
                    i++;
                }
                else if (args[i] == "-m")
                {
                    developer = args[i + 1];
                    if (developer.Length > 16)
                    {
                        Console.WriteLine("Maximum developer name length is 16 characters");
                        return;
                    }
                    i++;
                }
                else if (args[i] == "-y")
                {
                    // The year is kept as text and parsed again in CreateRomsetFromZip; here it
                    // must be an integer no greater than 65535.
                    year = args[i + 1];
                    i++;
                    int x;
                    if (!int.TryParse(year, out x))
                    {
                        Console.WriteLine("Invalid year");
                        return;
                    }
                    if (x > 65535)
                    {
                        Console.WriteLine("Invalid year");
                        return;
                    }
                }
                else if (args[i] == "-g")
                {   
                    RomSet.Genre x;
                    // Genre names are matched case-sensitively against the enum. On failure, every
                    // allowed name is printed and the program exits.
                    if (!Enum.TryParse<RomSet.Genre>(args[i + 1], out x))
                    {
                        Console.WriteLine("Invalid genre. Allowed values:");
                        foreach (string z in Enum.GetNames(typeof(RomSet.Genre)))
                        {
                            Console.WriteLine(z);
                        }
                        return;
                    }
                    genre = x;
                    i++;
                }
                else if (args[i] == "-s")
                {
                    int x = 0;
                    // A number is used as is; otherwise the value is looked up as a set name in
                    // ScreenshotMap. An unknown name prints a message but leaves 0, since TryParse
                    // sets x to 0 on failure, and BuildNeoFile then logs a missing screenshot.
                    if (!int.TryParse(args[i + 1], out x))
                    {
                        if (ScreenshotMap.Keys.Contains(args[i + 1]))
                        {
                            x = ScreenshotMap[args[i + 1]];
                        }
                        else
                        {
                            Console.WriteLine("Unknown screenshot " + args[i + 1]);
                        }
                    }
                    screenshotnum = x;
                    
                    i++;
                }
                else if (args[i] == "-o")
                {
                    destdir = args[i + 1];
                    i++;
                }
                else
                {
                    {
                        // The skip check applies only when the path has both a separator and a
                        // dot; a path without them still gets built if the file exists.
                        int x = args[i].LastIndexOf(Path.DirectorySeparatorChar);
                        int y = args[i].LastIndexOf('.');
                        if (x != -1 && y != -1)
                        {
                            string rfile2 = args[i].Substring(x + 1, y - x - 1);
                            if (skippedRomsets.Contains(rfile2))
                            {
                                Log.WriteLine(Log.Severity.INFO, "Skipping");
                                continue;
                            }
                        }
                    }

                    {
                        if (File.Exists(args[i]))
                        {
                            // Each file argument is built with the options given so far, so
                            // several zips can follow one set of flags.
                            BuildNeoFile(args[i], destdir, false, name, developer, year, genre, screenshotnum, vv);
                        }
                        else
                        {
                            Log.WriteLine(Log.Severity.INFO, "Invalid file name: " + args[i]);
                        }
                    }
                }
            }

            ((StreamLogger)Log.DstStreamInfo).Close();
            ((StreamLogger)Log.DstStreamError).Close();
        }
    }
}
