/*
 * Parses an eight-byte printer status frame into two 16-bit flag registers and two counters.
 * P76_PRINTER_FLAG.Refresh reads the register at bytes 0-1 into MSTA_REG and the one at bytes 2-3
 * into FSTA_REG, each bit becoming one bool, then reads bytes 4-5 and 6-7 as little-endian 16-bit
 * values. The register parsers return all-false structs when the array is too short, and Refresh
 * swallows any indexing failure, so fields not yet reached keep their previous values.
 */
using System;

namespace Vellevia.UsbDev
{
    public struct P76_FSTA_REG
    {
        public bool pBuf0Full;
        public bool pBuf1Full;
        public bool pBuf2Full;
        public bool CoverOpen;
        public bool LabEnd;
        public bool RibEnd;
        public bool PrtSta;
        public bool sDevBusy;

        public bool LabRwErr;
        public bool qCutErr;
        public bool Rev3;
        public bool LinPrtEnd;
        public bool MatOut;
        public bool HeadPush;
        public bool Rev2;
        public bool NeedAuthen;

        /// <summary>
        /// Mask 0x01 is the lowest bit of bytes[nStart]; a first byte of 0x28 sets CoverOpen (0x08)
        /// and RibEnd (0x20).
        /// </summary>
        public static P76_FSTA_REG FromBytes(Byte[] bytes, int nStart)
        {
            P76_FSTA_REG reg = new P76_FSTA_REG();
            // Both bytes must exist, otherwise every flag stays false.
            if (bytes.Length < nStart + 2) return reg;
            reg.pBuf0Full = Convert.ToBoolean(bytes[nStart] & 0x01);
            reg.pBuf1Full = Convert.ToBoolean(bytes[nStart] & 0x02);
            reg.pBuf2Full = Convert.ToBoolean(bytes[nStart] & 0x04);
            reg.CoverOpen = Convert.ToBoolean(bytes[nStart] & 0x08);
            reg.LabEnd = Convert.ToBoolean(bytes[nStart] & 0x10);
            reg.RibEnd = Convert.ToBoolean(bytes[nStart] & 0x20);
            reg.PrtSta = Convert.ToBoolean(bytes[nStart] & 0x40);
            reg.sDevBusy = Convert.ToBoolean(bytes[nStart] & 0x80);

            reg.LabRwErr = Convert.ToBoolean(bytes[nStart + 1] & 0x01);
            reg.qCutErr = Convert.ToBoolean(bytes[nStart + 1] & 0x02);
            reg.Rev3 = Convert.ToBoolean(bytes[nStart + 1] & 0x04);
            reg.LinPrtEnd = Convert.ToBoolean(bytes[nStart + 1] & 0x08);
            reg.MatOut = Convert.ToBoolean(bytes[nStart + 1] & 0x10);
            reg.HeadPush = Convert.ToBoolean(bytes[nStart + 1] & 0x20);
            reg.NeedAuthen = Convert.ToBoolean(bytes[nStart + 1] & 0x80);
            return reg;
        }
    };


    public struct P76_MSTA_REG
    {
        public bool BufFull;
        public bool MatIn;
        public bool LabOver;
        public bool LabRdErr;
        public bool PrtCancel;
        public bool MoPrting;
        public bool BatLow;
        public bool ChkMatOk;
        public bool RibOver;
        public bool RibRdErr;
        public bool ComExeSta;
        public bool RibBreak;
        public bool Cuting;
        public bool RdLibErr;
        public bool FileBad;
        public bool Rev1;

        /// <summary>
        /// Same bit-per-flag decoding as P76_FSTA_REG, with different meanings per bit; 0x05 in the
        /// second byte sets RibOver and ComExeSta.
        /// </summary>
        public static P76_MSTA_REG FromBytes(Byte[] bytes, int nStart)
        {
            P76_MSTA_REG reg = new P76_MSTA_REG();
            if (bytes.Length < nStart + 2) return reg;

            reg.BufFull = Convert.ToBoolean(bytes[nStart] & 0x01);
            reg.MatIn = Convert.ToBoolean(bytes[nStart] & 0x02);
            reg.LabOver = Convert.ToBoolean(bytes[nStart] & 0x04);
            reg.LabRdErr = Convert.ToBoolean(bytes[nStart] & 0x08);
            reg.PrtCancel = Convert.ToBoolean(bytes[nStart] & 0x10);
            reg.MoPrting = Convert.ToBoolean(bytes[nStart] & 0x20);
            reg.BatLow = Convert.ToBoolean(bytes[nStart] & 0x40);
            reg.ChkMatOk = Convert.ToBoolean(bytes[nStart] & 0x80);

            reg.RibOver = Convert.ToBoolean(bytes[nStart + 1] & 0x01);
            reg.RibRdErr = Convert.ToBoolean(bytes[nStart + 1] & 0x02);
            reg.ComExeSta = Convert.ToBoolean(bytes[nStart + 1] & 0x04);
            reg.RibBreak = Convert.ToBoolean(bytes[nStart + 1] & 0x08);
            reg.Cuting = Convert.ToBoolean(bytes[nStart + 1] & 0x10);
            reg.RdLibErr = Convert.ToBoolean(bytes[nStart + 1] & 0x20);
            reg.FileBad = Convert.ToBoolean(bytes[nStart + 1] & 0x40);
            reg.Rev1 = Convert.ToBoolean(bytes[nStart + 1] & 0x80);
            return reg;
        }
    }

    public class P76_PRINTER_FLAG
    {
        public P76_FSTA_REG FSTA_REG;
        public P76_MSTA_REG MSTA_REG;
        public ushort pPageCnt;
        public ushort SendData;

        /// <summary>
        /// Needs at least eight bytes: with six, both registers and pPageCnt are updated, then
        /// reading b[7] throws and SendData keeps its old value.
        /// </summary>
        public void Refresh(Byte[] b)
        {
            try
            {
                this.FSTA_REG = P76_FSTA_REG.FromBytes(b, 2);
                this.MSTA_REG = P76_MSTA_REG.FromBytes(b, 0);

                // Low byte first: b[4] 0x10 and b[5] 0x02 give pPageCnt 0x0210, which is 528.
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
