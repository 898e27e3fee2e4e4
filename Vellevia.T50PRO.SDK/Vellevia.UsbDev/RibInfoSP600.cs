/*
 * Builds a ribbon-information struct from a reply: bytes 0-2 are copied singly, byte 3 is cast to
 * RibLabColor, and two little-endian 16-bit lengths come from bytes 4-5 and 6-7.
 */
namespace Vellevia.UsbDev
{
    public struct RibInfoSP600
    {
        public byte Seq_Sn;
        public byte Heat_Sn;
        public byte RibBase;
        public RibLabColor Color;
        public ushort IntLen;
        public ushort DecLen;

        public static RibInfoSP600 FromBytes(byte[] bt)
        {
            // Input shorter than 8 bytes gives default with all fields zero, and a null array
            // throws.
            if (bt.Length < 8)
            {
                return default;
            }
            var ret = new RibInfoSP600();
            ret.Seq_Sn = bt[0];
            ret.Heat_Sn = bt[1];
            ret.RibBase = bt[2];
            ret.Color = (RibLabColor)bt[3];

            ret.IntLen = bt[5];
            ret.IntLen <<= 8;
            ret.IntLen += bt[4];

            ret.DecLen = bt[7];
            ret.DecLen <<= 8;
            ret.DecLen += bt[6];
            return ret;
        }
    }
}
