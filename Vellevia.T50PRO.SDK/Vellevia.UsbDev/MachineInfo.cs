/*
 * Decodes raw little-endian replies into status and material-register snapshots for several
 * printer families. PRT_FLAG and SP600_PRINTER_FLAG overwrite a few fields from the first 8 bytes
 * of a status reply each time Refresh runs. MAT_REG_7640 and MAR_REG each build a fresh object
 * through FromBytes from a reply of at least 140 bytes. MAT_REG_7640 picks its byte layout by
 * device type through UsbCtrlFunc checks, so one offset can feed different fields per family.
 */
using System;

namespace Vellevia.UsbDev
{
    /// <summary>
    /// Refresh sets only mStaReg, fStaReg, pPageCnt and SendData; StaReg and every other field here
    /// are plain state that this class never writes.
    /// </summary>
    public class PRT_FLAG
    {
        public ushort StaReg;
        public ushort mStaReg;
        public ushort fStaReg;
        public ushort pPageCnt;
        public short SendData;

        public byte FrameNo;

        public nint hDev;

        public byte Mat;
        public byte Nodu;

        public ushort Margin;

        public float Space;

        public ushort PageLen;

        public byte PrtBuf;

        public int TotalFram;

        public byte RibSta;

        public byte RibH;

        public byte RibL;

        public bool PrtStop;

        public bool UsbOpen;

        public ushort FramePtr;

        public ushort LineQu;

        public byte EndFram;

        public bool kuangPap;

        public int ErrorMa;
        public ushort PagePtr;

        public ushort PageCont;

        public float SpaceRemain;



        /// <summary>
        /// Each pair is read low byte first, so bytes 0x34, 0x12 give mStaReg 0x1234. There is no
        /// try block, so a null array or one shorter than 8 bytes throws to the caller, unlike
        /// SP600_PRINTER_FLAG.Refresh.
        /// </summary>
        public void Refresh(byte[] bRead)
        {
            mStaReg = bRead[1];
            mStaReg <<= 8;
            mStaReg += bRead[0];
            fStaReg = bRead[3];
            fStaReg <<= 8;
            fStaReg += bRead[2];
            pPageCnt = bRead[5];
            pPageCnt <<= 8;
            pPageCnt += bRead[4];
            // SendData is signed, so a high byte of 0x80 or more wraps negative: bytes 6-7 of
            // 0x10, 0x80 give -32752 rather than 32784.
            SendData = bRead[7];
            SendData <<= 8;
            SendData += bRead[6];
        }
    }

    public class SP600_PRINTER_FLAG
    {
        /// <summary>
        /// 系统状态，bit5
        /// 电源口拨动开关,ready
        /// 在左边表示为1（关）,在右边表示为0（开）；
        /// 红灯
        /// </summary>
        public ushort SystemState;
        /// <summary>
        /// 打印控制帧数，bit-0 ~ bit-4
        /// </summary>
        public byte FrameNum;
        /// <summary>
        /// 校验和；所有收到的字节经过累加。
        /// </summary>
        public ushort CheckSum;
        /// <summary>
        /// 已用节数。同标签机的注字号色。
        /// </summary>
        public byte RibbonUsed;

        /// <summary>
        /// 注带余量标志；如果在打印中，扫描完2号，传感器１发现没有碳带，需返回打印机，等注带结束后，再发一次该命令。
        /// </summary>
        public byte RibbonState;
        public byte TPHType;

        /// <summary>
        /// The layout differs from the other status replies: SystemState comes from bytes 0-1,
        /// FrameNum from byte 2 and CheckSum from bytes 3-4, each low byte first, then single bytes
        /// 5, 6 and 7. Exceptions from a null or short array are swallowed, so fields before the
        /// failing index are updated and the rest keep their earlier values.
        /// </summary>
        public void Refresh(byte[] b)
        {
            try
            {
                SystemState = b[1];
                SystemState <<= 8;
                SystemState += b[0];

                // The full byte is stored, with no masking to bits 0-4.
                FrameNum = b[2];

                // Copied from the reply as it is; this method neither computes nor compares a sum.
                CheckSum = b[4];
                CheckSum <<= 8;
                CheckSum += b[3];

                RibbonUsed = b[5];

                RibbonState = b[6];

                TPHType = b[7];
            }
            catch (Exception)
            {
            }
        }
    }

    public class MAT_REG_7640
    {
        public int DevType;
        public ushort L_Seq_Sn;
        public byte SuitRib;
        public byte L_Style;
        public byte R_Seq_Sn;
        public byte R_Color;
        public byte P_Type;
        public byte L_Read_cm;
        public byte L_Read_m;
        public byte L_Read_mm;
        public ushort L_DPI;
        public byte L_OK;
        public byte L_Rc0;
        public byte L_Rc1;
        public byte SizeCnt;
        public int L_Read_lin;
        public int L_Rema_lin;
        public byte L_Color;
        public byte L_Fig;
        public byte L_CrPos;
        public ushort L_Gap;
        public ushort L_Top;
        public ushort L_Bom;
        public ushort L_Width;
        public ushort L_Length;
        public ushort B1_Bom;
        public ushort B1_Ahead;
        public ushort B1_Width;
        public ushort B1_Length;
        public ushort Blk2_Bom;
        public ushort Blk2_Ahead;
        public ushort Blk2_width;
        public ushort Blk2_length;
        /// <summary>
        /// Allocated at fixed sizes and never written by FromBytes, so these arrays stay
        /// zero-filled after parsing.
        /// </summary>
        public ushort[,] Htime = new ushort[13, 2];
        public byte[] L_Type = new byte[14];
        public byte[] L_Order = new byte[14];
        public byte[] L_Gloss = new byte[14];
        public byte[] L_DrawNo = new byte[14];

        /// <summary>
        /// Always returns a new object with DevType set. Input under 140 bytes, or a device type
        /// that matches neither branch, leaves every other field at its default. IsLP is tested
        /// first, so a type that also passes IsMP or IsTP2000 takes the LP layout. The LP layout
        /// reads bytes 0-46 and the other layout reads bytes 0-36, so later bytes go unread even
        /// though 140 are required.
        /// </summary>
        public static MAT_REG_7640 FromBytes(byte[] bt, int devType)
        {
            var ret = new MAT_REG_7640();
            ret.DevType = devType;
            if (bt.Length < 140)
            {
                return ret;
            }
            if (UsbCtrlFunc.IsLP(devType))
            {
                // Each pair is combined as (high << 8) + low in int and cast back; the sum never
                // exceeds 0xFFFF, so no bits are lost.
                ret.L_Seq_Sn = (ushort)((bt[1] << 8) + bt[0]);
                // Reuses bt[0], so R_Seq_Sn equals the low byte of L_Seq_Sn: bytes 0x34, 0x12 give
                // L_Seq_Sn 0x1234 and R_Seq_Sn 0x34.
                ret.R_Seq_Sn = bt[0];
                ret.L_Style = bt[2];
                ret.R_Color = bt[3];
                ret.L_Color = bt[4]; 
                ret.P_Type = bt[5];
                ret.L_Fig = bt[6];
                ret.L_CrPos = bt[7];
                ret.L_Gap = (ushort)((bt[9] << 8) + bt[8]);
                ret.L_Width = (ushort)((bt[11] << 8) + bt[10]);
                ret.L_Length = (ushort)((bt[13] << 8) + bt[12]);
                ret.B1_Bom = (ushort)((bt[15] << 8) + bt[14]);
                ret.B1_Ahead = (ushort)((bt[17] << 8) + bt[16]);
                ret.B1_Width = (ushort)((bt[19] << 8) + bt[18]);
                ret.B1_Length = (ushort)((bt[21] << 8) + bt[20]);
                ret.Blk2_Bom = (ushort)((bt[23] << 8) + bt[22]);
                ret.Blk2_Ahead = (ushort)((bt[25] << 8) + bt[24]);
                ret.Blk2_width = (ushort)((bt[27] << 8) + bt[26]);
                ret.Blk2_length = (ushort)((bt[29] << 8) + bt[28]);
                ret.L_DPI = (ushort)((bt[31] << 8) + bt[30]);
                ret.L_OK = bt[32];
                ret.L_Read_cm = bt[33];
                ret.L_Read_m = bt[34];
                ret.L_Read_mm = bt[35];
                ret.L_Rc0 = bt[36];
                ret.L_Rc1 = bt[37];
                // Four bytes, low first, form a signed int, so a top byte of 0x80 or more gives a
                // negative value: bytes 00 00 00 80 give -2147483648.
                ret.L_Read_lin = (bt[41] << 24) + (bt[40] << 16) + (bt[39] << 8) + bt[38];
                ret.L_Rema_lin = (bt[45] << 24) + (bt[44] << 16) + (bt[43] << 8) + bt[42];
                ret.SizeCnt = bt[46];
            }
            else if (UsbCtrlFunc.IsMP(devType) || UsbCtrlFunc.IsTP2000(devType))
            {
                // This layout sets SuitRib, L_Top and L_Bom but leaves L_Style, P_Type, L_DPI,
                // L_OK, L_Rc0, L_Rc1, SizeCnt and both line counts at zero.
                ret.L_Seq_Sn = (ushort)((bt[1] << 8) + bt[0]);
                ret.SuitRib = bt[2];
                // Overwritten below by bt[33], so after this branch R_Color comes from byte 33
                // while L_Color keeps byte 3.
                ret.R_Color = bt[3];
                ret.L_Color = bt[3];
                ret.L_Fig = bt[4];
                ret.L_CrPos = bt[5];
                ret.L_Gap = (ushort)((bt[7] << 8) + bt[6]);
                ret.L_Top = (ushort)((bt[9] << 8) + bt[8]);
                ret.L_Bom = (ushort)((bt[11] << 8) + bt[10]);
                ret.L_Width = (ushort)((bt[13] << 8) + bt[12]);
                ret.L_Length = (ushort)((bt[15] << 8) + bt[14]);
                ret.B1_Bom = (ushort)((bt[17] << 8) + bt[16]);
                ret.B1_Ahead = (ushort)((bt[19] << 8) + bt[18]);
                ret.B1_Width = (ushort)((bt[21] << 8) + bt[20]);
                ret.B1_Length = (ushort)((bt[23] << 8) + bt[22]);
                ret.Blk2_Bom = (ushort)((bt[25] << 8) + bt[24]);
                ret.Blk2_Ahead = (ushort)((bt[27] << 8) + bt[26]);
                ret.Blk2_width = (ushort)((bt[29] << 8) + bt[28]);
                ret.Blk2_length = (ushort)((bt[31] << 8) + bt[30]);
                ret.R_Seq_Sn = bt[32];
                ret.R_Color = bt[33];
                // The length bytes come in mm, cm, m order at bytes 34-36, unlike the cm, m, mm
                // order at bytes 33-35 in the LP layout.
                ret.L_Read_mm = bt[34];
                ret.L_Read_cm = bt[35];
                ret.L_Read_m = bt[36];
            }

            return ret;
        }
    }

    /// <summary>
    /// 标签机使用的材料寄存器解释
    /// </summary>
    public class MAR_REG
    {
        public ushort Ser_Sn;       //标签序列号
        public byte L_Style;        //标签结构类型
        public byte R_Color;        //注带颜色，用于确定AC1运行参数。
        public byte L_Color;        //标签颜色，用于确定AC2运行参数。
        public byte P_Type;         //纸张类型，用于确定AC3运行参数。
        public byte L_Fig;          //切刀补偿，1mm
        public byte L_CrPos;        //定位方式，0为缝隙定位，1为黑标定位，2为连续定位
        public ushort L_Gap;        //缝隙或黑标的长度，已扩展10倍
        public ushort L_Width;      //整个标签的印刷区域宽度，已扩展10倍
        public ushort L_Length;     //整个标签的印刷区域长度，已扩展10倍
        public ushort B1_Bom;       //第１定位块到标签下边界的距离，已扩展10倍
        public ushort B1_Ahead;     //第１定位块相对于标签左边界的偏移量，已扩展10倍
        public ushort B1_Width;     //第１定位块的宽度，已扩展10倍
        public ushort B1_Length;    //第１定位块的长度，已扩展10倍
        public ushort Blk2_Bom;     //第２定位块到标签下边界的距离，已扩展10倍
        public ushort Blk2_Ahead;   //第２定位块相对于标签左边界的偏移量，已扩展10倍
        public ushort Blk2_width;   //第２定位块的宽度，已扩展10倍
        public ushort Blk2_length;  //第２定位块的长度，已扩展10倍
        public ushort ac1Htl;       //AC1方法热敏头低电压时间，用于控制频率，软件判断，下电再上电后会再次尝试。
        public ushort ac1Hth;       //AC1方法热敏头高电压时间，用于控制加热时间，以此确定打印点，下电再上电后会再次尝试。
        public ushort ac2Htl;
        public ushort ac2Hth;
        public ushort ac3Htl;
        public ushort ac3Hth;
        public ushort pBufLen;      //注带与实际印刷纸张的摩擦系数。
        public ushort L_DPI;        //标签的打印密度，一英寸点数。
        public byte L_OK;           //标签的校验与否标志，为1则表示标签已校验通过。
        public byte L_Read_cm;      //标签已校验通过后的打印长度，单位为cm。
        public byte L_Read_m;       //标签已校验通过后的打印长度，单位为m,L_Read_mm，标签已校验通过后的打印长度，单位为mm。
        public byte L_Read_mm;
        public byte L_Rc0;          //注带ID
        public byte L_Rc1;          //注带批号
        public uint L_Read_lin;     //注带已打印行数
        public uint L_Rema_lin;     //注带余量
        public byte SizeCnt;        //尺寸变换种数
        public ushort[] cb1Htl = new ushort[3];
        public ushort[] cb1Hth = new ushort[3];
        public ushort[] bt1Htl = new ushort[3];
        public ushort[] bt1Hth = new ushort[3];
        public ushort[] cb2Htl = new ushort[3];
        public ushort[] cb2Hth = new ushort[3];
        public ushort[] bt2Htl = new ushort[3];
        public ushort[] bt2Hth = new ushort[3];
        public ushort[] cb3Htl = new ushort[3];
        public ushort[] cb3Hth = new ushort[3];
        public char[] udYinWei = new char[6];//预留

        /// <summary>
        /// Needs at least 140 bytes, otherwise it returns all defaults. Only the fields up to
        /// L_Length are decoded, from bytes 0-14. Byte 5 is skipped, so P_Type reads byte 6 and
        /// L_Gap starts at byte 9. The heat times, L_DPI, the read counts and every array stay
        /// zero.
        /// </summary>
        public static MAR_REG FromBytes(byte[] bt)
        {
            var ret = new MAR_REG();
            if (bt.Length < 140)
            {
                return ret;
            }

            ret.Ser_Sn = (ushort)((bt[1] << 8) + bt[0]);
            ret.L_Style = bt[2];
            ret.R_Color = bt[3];
            ret.L_Color = bt[4];
            ret.P_Type = bt[6];
            ret.L_Fig = bt[7];
            ret.L_CrPos = bt[8];
            ret.L_Gap = (ushort)((bt[10] << 8) + bt[9]);
            ret.L_Width = (ushort)((bt[12] << 8) + bt[11]);
            ret.L_Length = (ushort)((bt[14] << 8) + bt[13]);

            return ret;
        }
    }
}
