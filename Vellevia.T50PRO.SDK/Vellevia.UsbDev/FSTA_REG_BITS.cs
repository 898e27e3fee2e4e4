/*
 * Groups fourteen named status values as int fields in a plain value type, with no methods; a
 * default instance has every field zero.
 */
namespace Vellevia.UsbDev
{
    public struct FSTA_REG_BITS
    {
        public int fB1Sta;

        public int fB2Sta;

        public int fB3Sta;

        public int CoverOpen;

        public int RibEnd;

        public int LabEnd;

        public int PrtSta;

        public int sDevBusy;

        public int LabFixErr;

        public int qCutErr;

        public int bCutErr;

        public int STubeFixErr;

        public int STubeEnd;

        public int RibFixErr;
    }
}
