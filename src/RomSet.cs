/*
 * Describes a ROM set: metadata plus RomEntry records grouped by region (P, S, M, V1, V2, C), each
 * giving a name, load address, size, CRC and load mode. RomAreas holds byte arrays for the same
 * regions, and that is what an optional PostProcess delegate on a set receives.
 */
using System;

namespace NeoBuilder
{
	public class RomAreas
	{
		public byte[] P;
		public byte[] S;
		public byte[] M;
		public byte[] V1;
		public byte[] V2;
		public byte[] C;		// CROM expanded data
	}

	public class RomEntry {
		public RomEntry( string name, uint loadAddr, uint size, uint crc, LoadMode loadMode ) {
			Name = name;
			LoadAddr = loadAddr;
			Size = size;
			CRC = crc;
			LoadMode = loadMode;
		}
		public string Name;
		public uint LoadAddr;
		public uint Size;
		public uint CRC;
		public LoadMode LoadMode;
	}

	public class RomSet {
		public string RomFile;
		public string Name;
		public int Year;
		public string Manufacturer;
		public string Desc;
		public Genre _Genre;
		public string Parent;

		/// <summary>
		/// P, V1, V2 and C can list several entries, but S1 and M1 hold just one entry each.
		/// </summary>
		public RomEntry[] P;
		public RomEntry	S1;
		public RomEntry M1;
		public RomEntry[] V1;
		public RomEntry[] V2;
		public RomEntry[] C;
		public _PostProcess PostProcess;
		public enum Genre {
			Other,
			Action,
			BeatEmUp,
			Sports,
			Driving,
			Platformer,
			Mahjong,
			Shooter,
			Quiz,
			Fighting,
			Puzzle
		};
		/// <summary>
		/// Desc is not a parameter and always starts as an empty string. Processed starts false,
		/// and post defaults to null.
		/// </summary>
		public RomSet( string romFile, string name, int year, string manu,
						Genre genre, string parent,
						RomEntry[] p, RomEntry s, RomEntry m,
						RomEntry[] v1, RomEntry[] v2, RomEntry[] c, _PostProcess post = null ) {
			RomFile = romFile;
			Name = name;
			Year = year;
			Manufacturer = manu;
			P = p;
			S1 = s;
			M1 = m;
			V1 = v1;
			V2 = v2;
			C = c;
			Desc = "";
			PostProcess = post;
			_Genre = genre;
			Parent = parent;
			Processed = false;
		}
		/// <summary>
		/// Leaves every field at its default: null references, Year 0, _Genre Other and Processed
		/// false.
		/// </summary>
		public RomSet() {
		}
		public delegate void _PostProcess( RomAreas a );
		public bool Processed {						// Set to True when a set has been processed by the builder
			get;
			set;
		}
	}
}
