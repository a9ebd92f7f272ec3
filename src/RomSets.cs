/*
 * A fixed table of known romsets. The tests look up a set here by its id to learn each rom's file
 * name, size, CRC-32 and placement. Each set lists its id, title, year, maker, genre and parent
 * id, then its P array, S1 and M1 entries, two V arrays and the C array. A clone names its
 * parent's id and may reuse a parent rom with the same name and CRC, as quizkofk does with
 * 080-v1.v1.
 */
using System;

namespace NeoBuilder
{
	// The MAME romset database, from MAME's Neo Geo driver
	public class RomSets {
		/// <summary>
		/// Each entry gives a file name, an offset into its area, a size, an expected CRC-32 and a
		/// load mode. The sizes of an area add up: quizkof's three 0x200000 V roms make the
		/// 0x600000 V size in its built header, and its four C roms make the 0x800000 C size.
		/// LOAD1_SKIP1 pairs sit at even and odd offsets (0x000000 and 0x000001) and share one
		/// range byte by byte, so c1 and c2 interleave. mslug's P rom loads at 0x100000, and the
		/// nameless ROM_CONTINUE entry carries the same file on into offset 0. The second V array
		/// is null where a set has none, and quizkof's header then holds 0 in the field after the V
		/// size.
		/// </summary>
		public static RomSet[] Romsets = new RomSet[] {
			new RomSet( "nam1975", "NAM-1975", 1990, "SNK", RomSet.Genre.Shooter, null,
				new RomEntry[] {
					new RomEntry( "001-p1.p1", 0x000000, 0x080000, 0xCC9FC951, LoadMode.NORMAL ) },
				new RomEntry( "001-s1.s1", 0, 0x020000, 0x7988BA51, LoadMode.NORMAL ),
				new RomEntry( "001-m1.m1", 0, 0x040000, 0xBA874463, LoadMode.NORMAL ),
				new RomEntry[] {
					new RomEntry( "001-v11.v11", 0x000000, 0x080000, 0xA7C3D5E5, LoadMode.NORMAL ) },
				new RomEntry[] {
					new RomEntry( "001-v21.v21", 0x000000, 0x080000, 0x55E670B3, LoadMode.NORMAL ),
					new RomEntry( "001-v22.v22", 0x080000, 0x080000, 0xAB0D8368, LoadMode.NORMAL ),
					new RomEntry( "001-v23.v23", 0x100000, 0x080000, 0xDF468E28, LoadMode.NORMAL ) },
				new RomEntry[] {
					new RomEntry( "001-c1.c1", 0x000000, 0x080000, 0x32EA98E1, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "001-c2.c2", 0x000001, 0x080000, 0xCBC4064C, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "001-c3.c3", 0x100000, 0x080000, 0x0151054C, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "001-c4.c4", 0x100001, 0x080000, 0x0A32570D, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "001-c5.c5", 0x200000, 0x080000, 0x90B74CC2, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "001-c6.c6", 0x200001, 0x080000, 0xE62BED58, LoadMode.LOAD1_SKIP1 ) } ),

			new RomSet( "mslug", "Metal Slug - Super Vehicle-001", 1996, "Nazca", RomSet.Genre.Shooter, null,
				new RomEntry[] {
					new RomEntry( "201-p1.p1", 0x100000, 0x100000, 0x08D8DAA5, LoadMode.NORMAL ),
					new RomEntry( "", 0x000000, 0x100000, 0, LoadMode.ROM_CONTINUE ) },
				new RomEntry( "201-s1.s1", 0, 0x020000, 0x2F55958D, LoadMode.NORMAL ),
				new RomEntry( "201-m1.m1", 0, 0x020000, 0xC28B3253, LoadMode.NORMAL ),
				new RomEntry[] {
					new RomEntry( "201-v1.v1", 0x000000, 0x400000, 0x23D22ED1, LoadMode.NORMAL ),
					new RomEntry( "201-v2.v2", 0x400000, 0x400000, 0x472CF9DB, LoadMode.NORMAL ) },
				null,
				new RomEntry[] {
					new RomEntry( "201-c1.c1", 0x000000, 0x400000, 0x72813676, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "201-c2.c2", 0x000001, 0x400000, 0x96F62574, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "201-c3.c3", 0x800000, 0x400000, 0x5121456A, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "201-c4.c4", 0x800001, 0x400000, 0xF4AD59A3, LoadMode.LOAD1_SKIP1 ) } ),

			new RomSet( "quizkof", "Quiz King of Fighters", 1995, "Saurus", RomSet.Genre.Quiz, null,
				new RomEntry[] {
					new RomEntry( "080-p1.p1", 0x000000, 0x100000, 0x4440315E, LoadMode.NORMAL ) },
				new RomEntry( "080-s1.s1", 0, 0x020000, 0xD7B86102, LoadMode.NORMAL ),
				new RomEntry( "080-m1.m1", 0, 0x020000, 0xF5F44172, LoadMode.NORMAL ),
				new RomEntry[] {
					new RomEntry( "080-v1.v1", 0x000000, 0x200000, 0x0BE18F60, LoadMode.NORMAL ),
					new RomEntry( "080-v2.v2", 0x200000, 0x200000, 0x4ABDE3FF, LoadMode.NORMAL ),
					new RomEntry( "080-v3.v3", 0x400000, 0x200000, 0xF02844E2, LoadMode.NORMAL ) },
				null,
				new RomEntry[] {
					new RomEntry( "080-c1.c1", 0x000000, 0x200000, 0xEA1D764A, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "080-c2.c2", 0x000001, 0x200000, 0xD331D4A4, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "080-c3.c3", 0x400000, 0x200000, 0xB4851BFE, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "080-c4.c4", 0x400001, 0x200000, 0xCA6F5460, LoadMode.LOAD1_SKIP1 ) } ),

			new RomSet( "quizkofk", "Quiz King of Fighters (Korea)", 1996, "Saurus / Viccom", RomSet.Genre.Quiz, "quizkof",
				new RomEntry[] {
					new RomEntry( "vic-080-p1.p1", 0x000000, 0x100000, 0x2589488E, LoadMode.NORMAL ) },
				new RomEntry( "vic-080-s1.s1", 0, 0x020000, 0xAF72C30F, LoadMode.NORMAL ),
				new RomEntry( "vic-080-m1.m1", 0, 0x020000, 0x4F157E9A, LoadMode.NORMAL ),
				new RomEntry[] {
					new RomEntry( "080-v1.v1", 0x000000, 0x200000, 0x0BE18F60, LoadMode.NORMAL ),
					new RomEntry( "vic-080-v2.v2", 0x200000, 0x200000, 0x719FEE5B, LoadMode.NORMAL ),
					new RomEntry( "vic-080-v3.v3", 0x400000, 0x200000, 0x64B7EFDE, LoadMode.NORMAL ) },
				null,
				new RomEntry[] {
					new RomEntry( "vic-080-c1.c1", 0x000000, 0x200000, 0x94D90170, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "vic-080-c2.c2", 0x000001, 0x200000, 0x297F25A1, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "vic-080-c3.c3", 0x400000, 0x200000, 0xCF484C4F, LoadMode.LOAD1_SKIP1 ),
					new RomEntry( "vic-080-c4.c4", 0x400001, 0x200000, 0x36E5D997, LoadMode.LOAD1_SKIP1 ) } ),
		};
	}
}
