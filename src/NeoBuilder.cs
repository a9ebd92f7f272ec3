using System;
using Ionic.Zip;

namespace NeoBuilder
{
    ////////////////////////////////////////////////////////////////////////////////
    //                           NEOBUILDER                                       //
    ////////////////////////////////////////////////////////////////////////////////

    public unsafe struct NeoFile
    {
        public byte header1;    // 0x4E = N
        public byte header2;    // 0x45 = E
        public byte header3;    // 0x4F = O
        public byte version;    // 1..1 (0x1)
        public uint PSize;      // should be 16b aligned
        public uint SSize;      // should be 8b aligned
        public uint MSize;      // can be unaligned
        public uint V1Size;
        public uint V2Size;
        public uint CSize;
        public uint Year;
        public uint Genre;
        public uint Screenshot;
        public uint NGH;
        /// <summary>
        /// Fixed-size buffers are why the struct has to be declared unsafe.
        /// </summary>
        public fixed byte Name[33];         // 0x21 = 33
        public fixed byte Manu[17];         // 0x11 = 17
        public fixed byte FileName[17];     // 0x11 = 17
        public fixed byte Parent[17];       // 0x11 = 17
        public fixed byte Filler[384];      // 0x180 = 384
        /// <summary>
        /// Filler2 brings the struct to 4096 bytes: 4 header bytes, plus 40 for the ten uints, is
        /// 44; plus 84 for the name fields is 128; plus 384 is 512; plus 3584 is 4096.
        /// </summary>
        public fixed byte Filler2[3584];    // 0xE00 = 3584
    }

    /// <summary>
    /// Members take implicit values 0 through 8 in declaration order, so inserting or reordering
    /// one renumbers every member after it.
    /// </summary>
    public enum LoadMode
    {
        NORMAL,         // normal loading
        LOAD1_SKIP1,    // normal byteswap, skip every other byte
        ROM_CONTINUE,   // load direct into both bank1 and bank2 (roms with romcount==0)
        ROM_COPY,       // copy low 64k to upper 64k (scv roms)
        LOAD2_SKIP2,    // load into upper 64k only (roms with romcount==0)
        LOAD2_SWAP,     // byteswap load into upper 64k only (roms with romcount==0)
        LOAD1_SKIP3,    // normal byteswap skipping every third byte (for roms which are loaded in 3 chunks)
        FILL_FF,        // fill with 0xff for one rom
        REVERSE_HALVES, // for roms which are loaded in pairs, reverse 2nd half (eg kof99 p1 rom)
    }
}
