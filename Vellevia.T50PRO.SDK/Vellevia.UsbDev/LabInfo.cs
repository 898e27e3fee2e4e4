/*
 * Decodes an eight-byte label record into fields; 16-bit values are stored low byte first, so
 * bytes 0x34, 0x12 give Seq_Sn 0x1234.
 */
using System;

namespace Vellevia.UsbDev
{
    public struct LabInfo
    {
        public UInt16 Seq_Sn;
        public byte SuitRib;
        public RibLabColor Color;
        public UInt16 IntLen;
        public UInt16 DecLen;


        /// <summary>
        /// Input shorter than eight bytes returns an all-zero record instead of throwing.
        /// </summary>
        public static LabInfo FromBytes(Byte[] bt)
        {
            if (bt.Length < 8) return new LabInfo();
            LabInfo li = new LabInfo();
            li.Seq_Sn = bt[1];
            li.Seq_Sn <<= 8;
            li.Seq_Sn += bt[0];
            li.SuitRib = bt[2];
            li.Color = (RibLabColor)bt[3];
            li.IntLen = bt[5];
            li.IntLen <<= 8;
            li.IntLen += bt[4];
            li.DecLen = bt[7];
            li.DecLen <<= 8;
            li.DecLen += bt[6];
            return li;
        }
    }
}
