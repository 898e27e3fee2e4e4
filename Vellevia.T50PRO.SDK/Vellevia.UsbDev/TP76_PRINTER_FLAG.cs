/*
 * Decodes an eight-byte status frame with the register order of the P76 frame reversed: FSTA_REG
 * comes from bytes 0-1 and MSTA_REG from bytes 2-3, each bit a bool. Bytes 4-5 form CheckSum with
 * the high byte first, and bytes 6-7 are copied unchanged. Too-short input gives all-false
 * registers, and Refresh swallows indexing failures.
 */
using System;

namespace Vellevia.UsbDev
{
    public struct TP76_FSTA_REG
    {
        public bool AckBit; //1
        public bool RibBreak; //1
        public bool DmaErr; //1
        public bool B1sta; //1
        public bool B2sta; //1
        public bool B3sta; //1
        public bool MatIn; //1
        public bool MatOut; //1
        public bool CoverOpen; //1
        public bool RibEnd; //1
        public bool Prting; //1
        public bool Ok; //1
        public bool HeadPush; //1
        public bool ComOk; //1
        public bool JmOk; //1
        public bool BiaoZhi; //1


        /// <summary>
        /// Mask 0x01 of bytes[nStart] is AckBit and 0x80 of the next byte is BiaoZhi; a first byte
        /// of 0xC0 sets MatIn and MatOut.
        /// </summary>
        public static TP76_FSTA_REG FromBytes(Byte[] bytes, int nStart)
        {
            TP76_FSTA_REG reg = new TP76_FSTA_REG();
            if (bytes.Length < nStart + 2) return reg;
            reg.AckBit = Convert.ToBoolean(bytes[nStart] & 0x01);
            reg.RibBreak = Convert.ToBoolean(bytes[nStart] & 0x02);
            reg.DmaErr = Convert.ToBoolean(bytes[nStart] & 0x04);
            reg.B1sta = Convert.ToBoolean(bytes[nStart] & 0x08);
            reg.B2sta = Convert.ToBoolean(bytes[nStart] & 0x10);
            reg.B3sta = Convert.ToBoolean(bytes[nStart] & 0x20);
            reg.MatIn = Convert.ToBoolean(bytes[nStart] & 0x40);
            reg.MatOut = Convert.ToBoolean(bytes[nStart] & 0x80);

            reg.CoverOpen = Convert.ToBoolean(bytes[nStart + 1] & 0x01);
            reg.RibEnd = Convert.ToBoolean(bytes[nStart + 1] & 0x02);
            reg.Prting = Convert.ToBoolean(bytes[nStart + 1] & 0x04);
            reg.Ok = Convert.ToBoolean(bytes[nStart + 1] & 0x08);
            reg.HeadPush = Convert.ToBoolean(bytes[nStart + 1] & 0x10);
            reg.ComOk = Convert.ToBoolean(bytes[nStart + 1] & 0x20);
            reg.JmOk = Convert.ToBoolean(bytes[nStart + 1] & 0x40);
            reg.BiaoZhi = Convert.ToBoolean(bytes[nStart + 1] & 0x80);
            return reg;
        }
    };


    public struct TP76_MSTA_REG
    {
        public bool B1Full; //1
        public bool B2Full; //1
        public bool BufFull; //1
        public bool LabRdErr; //1
        public bool LabEnd; //1
        public bool RibRdErr; //1
        public bool RibEnd; //1
        public bool Ok; //1
        public bool uSendInf; //1
        public bool QDDmaErr; //1
        public bool DmaErr; //1
        public bool fStaUp; //1
        public bool mStaUp; //1
        public bool DmaAck; //1

        public static TP76_MSTA_REG FromBytes(Byte[] bytes, int nStart)
        {
            TP76_MSTA_REG reg = new TP76_MSTA_REG();
            if (bytes.Length < nStart + 2) return reg;

            reg.B1Full = Convert.ToBoolean(bytes[nStart] & 0x01);
            reg.B2Full = Convert.ToBoolean(bytes[nStart] & 0x02);
            // BufFull tests mask 0x03, so it is true whenever B1Full or B2Full is: a byte of 0x02
            // sets both B2Full and BufFull.
            reg.BufFull = Convert.ToBoolean(bytes[nStart] & 0x03);
            reg.LabRdErr = Convert.ToBoolean(bytes[nStart] & 0x04);
            reg.LabEnd = Convert.ToBoolean(bytes[nStart] & 0x08);
            reg.RibRdErr = Convert.ToBoolean(bytes[nStart] & 0x10);
            reg.RibEnd = Convert.ToBoolean(bytes[nStart] & 0x20);
            reg.Ok = Convert.ToBoolean(bytes[nStart] & 0x40);
            reg.uSendInf = Convert.ToBoolean(bytes[nStart] & 0x80);

            reg.QDDmaErr = Convert.ToBoolean(bytes[nStart + 1] & 0x01);
            reg.DmaErr = Convert.ToBoolean(bytes[nStart + 1] & 0x02);
            reg.fStaUp = Convert.ToBoolean(bytes[nStart + 1] & 0x04);
            reg.mStaUp = Convert.ToBoolean(bytes[nStart + 1] & 0x08);
            reg.DmaAck = Convert.ToBoolean(bytes[nStart + 1] & 0x10);
            return reg;
        }
    }

    public class TP76_PRINTER_FLAG
    {
        public TP76_FSTA_REG FSTA_REG;
        public TP76_MSTA_REG MSTA_REG;
        public ushort CheckSum;
         public byte  Rev1;
         public byte Rev2;
    
        /// <summary>
        /// CheckSum reads b[4] as the high byte, the reverse of the counters in the other status
        /// frames: b[4] 0x12 and b[5] 0x34 give 0x1234. With fewer than eight bytes the update
        /// stops at the first missing index and the exception is swallowed.
        /// </summary>
        public void Refresh(Byte[] b)
        {
            try
            {
                this.FSTA_REG = TP76_FSTA_REG.FromBytes(b, 0);
                this.MSTA_REG = TP76_MSTA_REG.FromBytes(b, 2);
                this.CheckSum = b[4];
                this.CheckSum <<= 8;
                this.CheckSum += b[5];
                this.Rev1 = b[6];
                this.Rev2 = b[7];
            }
            catch (Exception)
            {
            }
        }
    }
}
