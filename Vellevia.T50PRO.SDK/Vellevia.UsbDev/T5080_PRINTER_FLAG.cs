/*
 * Decodes a status frame into named bool flags and a page count, and declares a plain record for
 * anti-counterfeit label data. Refresh reads bits from bytes 0 to 3 and a little-endian count from
 * bytes 4-5; the record class has only public fields and no logic.
 */
using System;

namespace Vellevia.UsbDev
{
    public class T5080_PRINTER_FLAG
    {

        public bool BufFull;
        public bool labelReadWriteError;
        public bool labelNoMore;
        public bool labelModeError;
        public bool lowBattery;
        public bool deviceBusy;
        public bool labelTECOError;
        public bool ChkMatflg;
        public bool loamCakeOpen;
        public bool printingStation;
        public bool secondDeviceBusy;
        public bool labelNotInstalled;
        public bool charging;
        public bool insertUSB;
        public float valBattery;
        public int pPageCnt;
        public bool headTempHigh;

        /// <summary>
        /// Flags are not read in byte order: deviceBusy and headTempHigh come from byte 1 bits 2
        /// and 3, so b[1] = 0x0C sets both. An array shorter than six bytes throws partway and the
        /// exception is swallowed, leaving later fields unchanged.
        /// </summary>
        public void Refresh(Byte[] b)
        {
            try
            {
                this.BufFull = Convert.ToBoolean(b[0] & 0x01);
                this.labelReadWriteError = Convert.ToBoolean(b[0] & 0x02);
                this.labelNoMore = Convert.ToBoolean(b[0] & 0x04);
                this.labelModeError = Convert.ToBoolean(b[0] & 0x08);
                this.labelTECOError = Convert.ToBoolean(b[0] & 0x10);
                this.ChkMatflg = Convert.ToBoolean(b[0] & 0x20);
                this.lowBattery = Convert.ToBoolean(b[0] & 0x40);
                this.deviceBusy = Convert.ToBoolean(b[1] & 0x04);
                this.loamCakeOpen = Convert.ToBoolean(b[2] & 0x08);
                this.headTempHigh = Convert.ToBoolean(b[1] & 0x08);
                this.insertUSB = Convert.ToBoolean(b[2] & 0x10);
                this.printingStation = Convert.ToBoolean(b[2] & 0x40);
                this.secondDeviceBusy = Convert.ToBoolean(b[2] & 0x80);
                this.labelNotInstalled = Convert.ToBoolean(b[3] & 0x01);
                this.charging = Convert.ToBoolean(b[3] & 0x80);
                this.pPageCnt = b[5];
                this.pPageCnt <<= 8;
                this.pPageCnt += b[4];
            }
            catch (Exception)
            {
            }
        }
    }

    public class T5080_ANTIFAKE_LABINFO
    {
        public string uuid;
        public string code;
        public string sn;
        public int useHeight;
        public int useWidth;
        public int remind; //剩余量
        public int fiveTemplate; //5位防伪编码模板nums1-nums5
        public int fourtyTemplate; //40位防伪编码模板
        public string time;
        public string devsn;
        public bool istrue; //防伪验证成功、valid:0查询终端无防伪编码 1存在此防伪编码
        public int shading; //0保留字段
    }
}
