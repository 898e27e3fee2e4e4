/*
 * Builds a label-information struct from a reply: a little-endian sequence number from bytes 0-1,
 * bytes 2 and 3 taken as they are with byte 3 cast to RibLabColor, and lengths from bytes 4-5 and
 * 6-7.
 */
namespace Vellevia.UsbDev
{
    public struct LabInfoSP600
    {
        public ushort Seq_Sn;
        public byte SuitRib;
        public RibLabColor Color;
        public ushort IntLen;
        public ushort DecLen;

        public static LabInfoSP600 FromBytes(byte[] bt)
        {
            // Input shorter than 8 bytes returns default with all fields zero, and a null array
            // throws.
            if (bt.Length < 8)
            {
                return default;
            }
            var ret = new LabInfoSP600();
            ret.Seq_Sn = bt[1];
            ret.Seq_Sn <<= 8;
            ret.Seq_Sn += bt[0];

            ret.SuitRib = bt[2];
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
