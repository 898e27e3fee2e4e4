/*
 * Groups twelve named status values as int fields in a plain value type; a new or default instance
 * has every field zero.
 */
namespace Vellevia.UsbDev
{
    public struct MSTA_REG_BITS
    {
        public int BufSta;

        public int LabRwErr;

        public int LabEnd;

        public int LabXhErr;

        public int RibRwErr;

        public int RibEnd;

        public int RibXhErr;

        public int ChkMatOk;

        public int SysErr;

        public int ComExeSta;

        public int CutNeedClr;

        public int DevClrSta;
    }
}
