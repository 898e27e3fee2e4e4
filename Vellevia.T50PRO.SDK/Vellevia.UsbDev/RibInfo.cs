/*
 * Decodes an eight-byte ribbon record: bytes 0-3 map one byte per field, and IntLen and DecLen
 * come from bytes 4-5 and 6-7, low byte first.
 */
using System;

namespace Vellevia.UsbDev
{
    public struct RibInfo
    {
        public byte Seq_Sn;
        public byte Heat_Sn;
        public byte RibBase;
        public RibLabColor Color;
        public UInt16 IntLen;
        public UInt16 DecLen;

        /// <summary>
        /// Unlike LabInfo, Seq_Sn here is a single byte; input under eight bytes gives an all-zero
        /// record.
        /// </summary>
        public static RibInfo FromBytes(Byte[] bt)
        {
            if (bt.Length < 8) return new RibInfo();
            RibInfo ri = new RibInfo();
            ri.Seq_Sn = bt[0];
            ri.Heat_Sn = bt[1];
            ri.RibBase = bt[2];
            ri.Color = (RibLabColor)bt[3];
            ri.IntLen = bt[5];
            ri.IntLen <<= 8;
            ri.IntLen += bt[4];
            ri.DecLen = bt[7];
            ri.DecLen <<= 8;
            ri.DecLen += bt[6];
            return ri;
        }
    }
}
