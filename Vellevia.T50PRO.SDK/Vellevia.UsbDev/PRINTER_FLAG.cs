/*
 * Encodes page-control flags into two bytes for the printer and decodes an eight-byte status
 * frame. PAGE_REG_BITS.ToBtyeArray packs its fields into bit positions, while PRINTER_FLAG.Refresh
 * splits bytes 0-3 into individual status flags stored as 1 or 0 and reads two little-endian
 * 16-bit counters from bytes 4-7.
 */
using System;


namespace Vellevia.UsbDev
{
    public struct PAGE_REG_BITS
    {
        public int BufNo;
        public int PageSt;
        public int PageEnd;
        public int PrtEnd;
        public int Cut; //只有0和1有效
        public int Savepaper;
        public int FirstCut;
        public int Nodu;
        public int Mat;

        /// <summary>
        /// Byte 0 holds PageSt at bit 1, PageEnd at bit 2, PrtEnd at bit 3 and Cut from bit 4 up;
        /// any value above 0 counts as set. Byte 1 holds FirstCut in bits 0-1, Nodu from bit 2 and
        /// Mat from bit 6, with bits shifted past bit 7 dropped. PageSt 1, PrtEnd 1, Cut 1 give
        /// 0x1A; Mat 1, Nodu 1, FirstCut 2 give 0x46.
        /// </summary>
        public byte[] ToBtyeArray()
        {
            byte[] ret = new byte[2];
            if (this.PageSt > 0)
            {
                ret[0] |= 2;
            }
            if (this.PageEnd > 0)
            {
                ret[0] |= 4;
            }
            if (this.PrtEnd > 0)
            {
                ret[0] |= 8;
            }
            ret[0] &= 15;
            ret[0] |= (byte)(this.Cut << 4);

            ret[1] = (byte)(this.Mat);
            ret[1] <<= 6;
            ret[1] |= (byte)(this.Nodu << 2);
            ret[1] |= (byte)(this.FirstCut & 3);
            return ret;
        }
    }




    public class PRINTER_FLAG
    {
        public MSTA_REG_BITS MSTA_REG;
        public FSTA_REG_BITS FSTA_REG;
        public UInt16 pPageCnt;
        public UInt16 SendData;
        public UInt16 CheckSum;
        public byte FrameNum;
        public UInt16 PrintCenter;
        public byte Custom;

        /// <summary>
        /// Any exception, such as from an array shorter than eight bytes, is swallowed and leaves
        /// the fields after that point unchanged.
        /// </summary>
        public void Refresh(Byte[] b)
        {
            try
            {
                this.MSTA_REG.BufSta = (b[0] & 1) > 0 ? 1 : 0;
                this.MSTA_REG.LabRwErr = (b[0] & 2) > 0 ? 1 : 0;
                this.MSTA_REG.LabEnd = (b[0] & 4) > 0 ? 1 : 0;
                this.MSTA_REG.LabXhErr = (b[0] & 8) > 0 ? 1 : 0;
                this.MSTA_REG.RibRwErr = (b[0] & 16) > 0 ? 1 : 0;
                this.MSTA_REG.RibEnd = (b[0] & 32) > 0 ? 1 : 0;
                this.MSTA_REG.RibXhErr = (b[0] & 64) > 0 ? 1 : 0;
                this.MSTA_REG.ChkMatOk = (b[0] & 128) > 0 ? 1 : 0;

                // SysErr is 1 when either of the two low bits of b[1] is set.
                this.MSTA_REG.SysErr = (b[1] & 3) > 0 ? 1 : 0;
                this.MSTA_REG.ComExeSta = (b[1] & 4) > 0 ? 1 : 0;
                this.MSTA_REG.CutNeedClr = (b[1] & 8) > 0 ? 1 : 0;
                this.MSTA_REG.DevClrSta = (b[1] & 16) > 0 ? 1 : 0;

                this.FSTA_REG.fB1Sta = (b[2] & 1) > 0 ? 1 : 0;
                this.FSTA_REG.fB2Sta = (b[2] & 2) > 0 ? 1 : 0;
                this.FSTA_REG.fB3Sta = (b[2] & 4) > 0 ? 1 : 0;
                this.FSTA_REG.CoverOpen = (b[2] & 8) > 0 ? 1 : 0;
                this.FSTA_REG.RibEnd = (b[2] & 16) > 0 ? 1 : 0;
                this.FSTA_REG.LabEnd = (b[2] & 32) > 0 ? 1 : 0;
                this.FSTA_REG.PrtSta = (b[2] & 64) > 0 ? 1 : 0;
                this.FSTA_REG.sDevBusy = (b[2] & 128) > 0 ? 1 : 0;

                this.FSTA_REG.LabFixErr = (b[3] & 1) > 0 ? 1 : 0;
                this.FSTA_REG.qCutErr = (b[3] & 2) > 0 ? 1 : 0;
                this.FSTA_REG.STubeFixErr = (b[3] & 4) > 0 ? 1 : 0;
                this.FSTA_REG.STubeEnd = (b[3] & 8) > 0 ? 1 : 0;
                this.FSTA_REG.bCutErr = (b[3] & 16) > 0 ? 1 : 0;
                this.FSTA_REG.RibFixErr = (b[3] & 32) > 0 ? 1 : 0;


                this.pPageCnt = b[5];
                this.pPageCnt <<= 8;
                this.pPageCnt += b[4];

                this.SendData = b[7];
                this.SendData <<= 8;
                this.SendData += b[6];
            }
            catch (Exception)
            {
            }
        }
    }
}
