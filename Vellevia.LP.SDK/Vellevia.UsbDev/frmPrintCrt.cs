/*
 * Prints a queue of bitmaps on a USB label printer in one synchronous job. AddPrintTask builds the
 * per-copy queue and runs DoPrint, then closes the device. DoPrint opens the device by path,
 * checks its status registers, starts printing, and prints the queue head page by page. For each
 * page, InitImageData renders the bitmap onto a canvas one column per dot. PrintImage then polls
 * status every 500 ms and calls Transfer whenever the device buffer reports free; Transfer frames
 * the next chunk of columns and bulk-writes it in 512-byte packets. All commands pass through
 * SendCmd, which refreshes _ptFlag, and all messages pass through SetMsg, which updates
 * printResult and raises OutputSignalReport.
 */
#pragma warning disable  0219 
#pragma warning disable  0414 
#pragma warning disable  1591 
#pragma warning disable  8618 
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Threading;
using Vellevia.LP.SDK;

namespace Vellevia.UsbDev
{
    public class frmPrintCrt
    {
        internal const byte CMDUSB_SET_MAT = 26;
        private const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// Size of _btBuf, which holds a 14-byte frame header plus one chunk of column data;
        /// Transfer derives how many columns fit in a chunk from this size.
        /// </summary>
        private const int BufLength = 16 * 1024;

        #region 变量定义

        /// <summary>
        /// Checked between polls by DoPrint, PrintImage and WaitComOk to abandon the job; DoPrint
        /// resets it to false at the start of each job.
        /// </summary>
        private bool _bCancelled = false;
        /// <summary>
        /// True only while Transfer is writing bulk packets; during that time SendCmd refuses every
        /// command except CMD_BUF_FULL and reports the device as busy.
        /// </summary>
        private bool isTransferdata = false;

        public string DevPath { get; set; } = "";
        /// <summary>
        /// PrintImages and PageLengths are parallel lists matched by index; DoPrint always prints
        /// index 0 and then removes it from both, so Count is the number of pages still to print.
        /// </summary>
        private List<Bitmap> PrintImages { get; set; } = new List<Bitmap>();
        private List<float> PageLengths { get; set; } = new List<float>();

        /// <summary>
        /// Column counters for the page being sent: _nColumnTotalCount is the page length in dots,
        /// _nColumnLeftCount is what remains to send, and _nCurrentColumnIndex is the next column
        /// to read. InitImageData resets them and Transfer advances them.
        /// </summary>
        private int _nCurrentColumnIndex;
        private int _nColumnLeftCount;
        private int _nColumnTotalCount;
        /// <summary>
        /// Incremented by PrintImage once every column of a page has been sent; DoPrint reports
        /// completion only when it reaches _nPrintPageTotalCount.
        /// </summary>
        private int _nDevPrintedPageCount;
        private int _nPrintPageTotalCount;
        private int _nPrintedPageCount;

        private PrintSetting PrintSetting { get; set; } = new PrintSetting();

        /// <summary>
        /// A single shared instance that SetMsg mutates and passes to every report, so subscribers
        /// receive the same object each time rather than a snapshot.
        /// </summary>
        public Vellevia.LP.SDK.PrintResult printResult = new Vellevia.LP.SDK.PrintResult
        {
            DevPrintedPageCount = 0,
            ErrorMsg = string.Empty,
            PrintDes = string.Empty,
            PrintPageTotalCount = 0,
            State = DeviceState.Waiting
        };

        //设备命令
        public byte CMD_BUF_FULL = 22;
        /// <summary>
        /// These command bytes are public fields. DoPrint overwrites five of them for LP device
        /// types, and they keep those values on this instance afterwards.
        /// </summary>
        public byte CMD_INQUIRY_STA = 19;
        public byte CMD_STATR_PRINT = 16;
        public byte CMD_FINISH_PRINT = 17;
        public byte CMD_STOP_PRINT = 18;
        public byte CMD_CHECK_DEVICE = 24;
        public byte CMD_CHECK_RIB = 25;
        public byte CMD_RESET_PRINT = 20;
        public byte CMD_RD_DEV_NAME = 22;
        public byte CMD_STRD_MAT = 24;
        public byte CMD_RETURN_MAT = 25;
        public byte CMD_RD_DEV_USED = 26;
        public byte CMD_RD_LAB_USED = 28;
        public byte CMD_RD_RIB_USED = 30;
        public byte CMD_RD_LAB_DPI = 34;
        public byte CMD_RD_USER_INF = 88;
        public byte CMD_CLR_USER_INF = 89;
        public byte CMD_RD_TIMESTAMP = 177;
        public byte CMD_SET_TIMESTAMP = 176;
        public byte CMD_MAT_AUTHEN_RESULT = 182;
        public byte CMD_READ_FIRMWARE_REV = 197;
        public byte CMD_NEXTFRM_FIRMWARE_BULK = 198;
        public byte CMD_READ_REV = 23;
        public byte CMD_READ_FWVER = 197;//读固件版本
        public byte CMD_Server_AuthenRequst = 213;
        public byte CMD_Server_AuthenACK = 214;
        public byte CMD_RETURN_UUID = 215;

        private string PAUSE = "终止打印";
        /// <summary>
        /// Every message picks its Chinese or English text by comparing this value with zh-CN.
        /// </summary>
        private string Language = "zh-CN";
        private string CLOSE = "关闭";

        /// <summary>
        /// Device handle; INVALID_HANDLE_VALUE (-1) marks it as closed. DoPrint closes any leftover
        /// handle and reopens the device for each job.
        /// </summary>
        nint hdev = INVALID_HANDLE_VALUE;
        /// <summary>
        /// Holds the status decoded from the last successful SendCmd answer; every MSTA_REG and
        /// FSTA_REG test reads from it, so those tests reflect only the most recent query.
        /// </summary>
        PRINTER_FLAG _ptFlag = new PRINTER_FLAG();
        ImgConverter _imgCnvt = new ImgConverter();
        byte[] _btAnswer = new byte[8];
        /// <summary>
        /// Frame buffer reused for every chunk; Transfer overwrites the header and the data it
        /// copies, then sends only the first beforeData bytes.
        /// </summary>
        byte[] _btBuf = new byte[BufLength];

        #endregion


        #region 构造

        /// <summary>
        /// Raised synchronously from SetMsg on the thread that is running the print job.
        /// </summary>
        public event OutputSignalReportHandle? OutputSignalReport;
        public delegate void OutputSignalReportHandle(Vellevia.LP.SDK.PrintResult outputSignal);

        /// <summary>
        /// Only stores the path; the device is opened by DoPrint when a task is added.
        /// </summary>
        public frmPrintCrt(string devicePath)
        {
            DevPath = devicePath;
        }

        #endregion

        #region  功能函数
        /// <summary>
        /// 添加打印任务
        /// </summary>
        public void AddPrintTask(List<Bitmap> bitmaps, List<float> pageLengths, PrintSetting printSetting)
        {
            // Expands the job into one queue entry per copy. With bitmaps A,B and Copy 2, OneByOne
            // gives A,B,A,B and the other mode gives A,A,B,B. With Copy 0 the queue stays empty
            // and DoPrint reports no data. pageLengths must line up with bitmaps index by index.
            PrintSetting = printSetting;
            System.GC.Collect();
            PageLengths.Clear();
            PrintImages.Clear();
            if (this.PrintSetting.OneByOne)
            {
                //一单位打印色Copy份
                for (int i = 0; i < this.PrintSetting.Copy; i++)
                {
                    PrintImages.AddRange(bitmaps);
                    PageLengths.AddRange(pageLengths);
                }
            }
            else
            {
                // 单打印Copy份再切换打印的下一个
                for (int i = 0; i < bitmaps.Count; i++)
                {
                    for (int j = 0; j < PrintSetting.Copy; j++)
                    {
                        PrintImages.Add(bitmaps[i]);
                        PageLengths.Add(pageLengths[i]);
                    }
                }
            }

            // Runs the whole job on the calling thread. DoPrint's return value is dropped, so the
            // outcome reaches callers only through printResult and the reports. The device is
            // closed and the state returned to Waiting whether the job succeeded or failed.
            printResult.ErrorMsg = string.Empty;
            printResult.State = DeviceState.Printting;
            this.DoPrint();
            CloseUsbDev();
            printResult.State = DeviceState.Waiting;
        }
        /// <summary>
        /// 状态输出报告
        /// </summary>
        public void ReportOutputSignal(Vellevia.LP.SDK.PrintResult result)
        {
            // The null-conditional call makes a report with no subscribers a no-op.
            OutputSignalReport?.Invoke(result);
        }
        private bool SendCmd(byte wIndex, ushort wValue)
        {
            // CMD_BUF_FULL is exempt because Transfer sends it while isTransferdata is still set
            // to finish a chunk.
            if (isTransferdata && wIndex != CMD_BUF_FULL)
            {
                SetMsg((Language.Equals("zh-CN") ? "设备忙，稍后再试" : "Printer busy again later"), "");
                return false;
            }
            // Locking on this serializes commands with Transfer, which holds the same lock for its
            // whole frame.
            lock (this)
            {
                if (UsbCtrlFunc.VendorReq(hdev, wIndex, wValue, _btAnswer, 500) < 0)
                {
                    return false;
                }
                // _ptFlag is updated only after a successful request; on failure it keeps the
                // previous status.
                _ptFlag.Refresh(_btAnswer);
                return true;
            }
        }

        private void CloseUsbDev()
        {
            UsbCtrlFunc.CloseDev(ref hdev);
        }

        /// <summary>
        /// 执行打印，通过USB向下位机发送打印数据
        /// </summary>
        /// <returns>返回打印是否成功</returns>
        private bool DoPrint()
        {
            // Closes any handle left over from an earlier job before opening the device again.
            if (hdev != INVALID_HANDLE_VALUE)
            {
                UsbCtrlFunc.CloseDev(ref hdev);
                hdev = INVALID_HANDLE_VALUE;
            }
            hdev = UsbCtrlFunc.OpenByPath(DevPath);
            if (hdev == INVALID_HANDLE_VALUE)
            {
                SetMsg("", (Language.Equals("zh-CN") ? "无可用设备！" : "No printer available"));
                return false;
            }
            // Checked after the device is opened; the handle stays open on this path until
            // AddPrintTask closes it.
            if (this.PrintImages.Count == 0)
            {
                SetMsg("", (Language.Equals("zh-CN") ? "无打印内容！" : "No printer data"));
                return false;
            }
            _bCancelled = false;
            //记录打印页数变量初始化：
            this._nPrintPageTotalCount = this.PrintImages.Count;
            this._nDevPrintedPageCount = 0;
            printResult.PrintPageTotalCount = this._nPrintPageTotalCount;
            printResult.DevPrintedPageCount = this._nDevPrintedPageCount;
            // Cleared so that a flag left set by an aborted Transfer cannot block this job's
            // commands.
            isTransferdata = false;
            //对不同的打印机机型重新设置命令的字节码，并向下位机发送打印机状态查询命令，根据状态进行判断
            if (UsbCtrlFunc.IsLP(UsbCtrlFunc.GetDevType(this.DevPath)))
            {
                // Command bytes are remapped for this device type before any command is sent;
                // devices that are not LP types skip the whole job and get "No printer available".
                CMD_BUF_FULL = 16;
                CMD_INQUIRY_STA = 17;
                CMD_STATR_PRINT = 19;
                CMD_STOP_PRINT = 20;
                CMD_CHECK_DEVICE = 18;
                SetMsg((Language.Equals("zh-CN") ? "正在检测设备..." : "Detecting the printer..."), "");
                // The check command is sent first; WaitComOk then polls status until the device
                // reports that the command has finished executing.
                if (!SendCmd(CMD_CHECK_DEVICE, 0))
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "状态查询命令失败" : "Failed to check!"));
                    return false;
                }
                //LP-210(1组头)最大打印点数对应时间是480像素：80mm=》480像素=80*480/25.4，调整为160像素合适
                this.PrintSetting.MaxDotValue = 160;

                //检测打印机是否正常
                if (!WaitComOk())
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "设备检测命令超时" : "Detect overtime"));
                    return false;
                }

                // Pre-start checks stop at the first status bit that is set. Unlike
                // DevCheckErrMsg, which runs during printing, this list also rejects ComExeSta and
                // sDevBusy, because PrintImage treats those bits as set while a page is still
                // printing.
                if (this._ptFlag.MSTA_REG.LabRwErr != 0)
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "贴纸盒读写错误" : "Label read and write error"));
                    return false;
                }
                if (this._ptFlag.MSTA_REG.LabEnd != 0)
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "贴纸余量为0" : "Label remain amount 0"));
                    return false;
                }
                if (this._ptFlag.MSTA_REG.LabXhErr != 0)
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "贴纸盒型号错" : "Wrong ribbon model"));
                    return false;
                }
                if (this._ptFlag.MSTA_REG.ComExeSta != 0)
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "设备忙" : "Printer busy"));
                    return false;
                }
                if (this._ptFlag.MSTA_REG.SysErr != 0)
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "固件出错" : "Firmware error"));
                    return false;
                }
                if (this._ptFlag.FSTA_REG.CoverOpen != 0)
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "上盖未压紧" : "Cover is open"));
                    return false;
                }
                if (this._ptFlag.FSTA_REG.LabEnd != 0)
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "贴纸用完" : "End of label"));
                    return false;
                }
                if (this._ptFlag.FSTA_REG.sDevBusy != 0)
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "设备忙" : "Printer busy"));
                    return false;
                }
                if (this._ptFlag.FSTA_REG.LabFixErr != 0)
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "贴纸未装好" : "The label is not installed"));
                    return false;
                }
                if (this._ptFlag.FSTA_REG.qCutErr != 0)
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "切刀出错" : "Cutter error"));
                    return false;
                }

                SetMsg((Language.Equals("zh-CN") ? "启动打印..." : "Start printing..."), "");
                //启动打印
                if (!SendCmd(CMD_STATR_PRINT, 0))
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "启动打印失败" : "Failed to start printing"));
                    return false;
                }
                // Waits for the start command to finish before any image data is sent.
                if (!WaitComOk())
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "启动打印命令超时" : "Start printing overtime"));
                    return false;
                }
                // index is never changed, so the loop always prints the queue head and ends when
                // removals have emptied the queue.
                int index = 0;
                //发送数据
                while (this.PrintImages.Count > 0)
                {
                    if (_bCancelled)
                    {
                        SetMsg((Language.Equals("zh-CN") ? "打印被终止！" : "Printing was suspended"), "");
                        return false;
                    }
                    bool bPrintImage = false;
                    try
                    {
                        // An exception from PrintImage is reported through SetMsg and then handled
                        // the same way as a failed page.
                        bPrintImage = PrintImage(this.PrintImages[index], this.PageLengths[index]);
                    }
                    catch (Exception ex)
                    {
                        SetMsg("", ex.Message);
                    }
                    if (!bPrintImage)
                    {
                        if (_bCancelled)
                        {
                            SetMsg((Language.Equals("zh-CN") ? "打印被终止！" : "Printing was suspended"), "");
                        }
                        // StopPrint sends the stop command only if the device still reports that
                        // it is printing; its result is ignored here.
                        StopPrint();
                        return false;
                    }
                    //完成单页打印，删除已打印的数据
                    this.PrintImages.RemoveAt(index);
                    this.PageLengths.RemoveAt(index);
                }
                // Succeeds only if PrintImage counted every queued page.
                if (this._nDevPrintedPageCount == this._nPrintPageTotalCount)
                {
                    SetMsg((Language.Equals("zh-CN") ? "打印已完成" : "Printing completed"), "");
                    return true;
                }
                return false;
            }
            SetMsg("", (Language.Equals("zh-CN") ? "无可用设备！" : "No printer available"));
            return false;
        }

        /// <summary>
        /// 执行单页打印
        /// </summary>
        /// <param name="printImg">要打印的图片</param>
        /// <param name="pageLength">打印图片长度，单位英寸</param>
        private bool PrintImage(Bitmap printImg, float pageLength)
        {
            //准备图像打印数据
            InitImageData(printImg, pageLength);
            // Each pass through the loop sends one status query, then either sends the next chunk,
            // counts the page as sent, or keeps polling.
            SetMsg((Language.Equals("zh-CN") ? "打印中..." : "Printing..."), "");
            while (true)
            {
                if (_bCancelled)
                {
                    return false;
                }
                // The 500 ms pause sets the polling rate, so each chunk waits at least this long.
                Thread.Sleep(500);
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                {
                    SetMsg("", (Language.Equals("zh-CN") ? "状态查询命令失败!" : "Failed to check!"));
                    return false;
                }
                // Any cartridge, cover, label, cutter or firmware error ends the page;
                // DevCheckErrMsg has already reported it.
                if (DevCheckErrMsg(true))
                {
                    return false;
                }
                if (this._nCurrentColumnIndex != this._nColumnTotalCount)
                {
                    // A chunk is sent only when the device reports a free buffer; otherwise the
                    // loop keeps polling.
                    if (_ptFlag.MSTA_REG.BufSta == 0)
                    {
                        if (_bCancelled)
                        {
                            return false;
                        }
                        // Transfer returns 1 on success and 2 on any write, read or command
                        // failure.
                        if (Transfer() != 1)
                        {
                            return false;
                        }
                        if (_ptFlag.FSTA_REG.PrtSta == 1)
                        {
                            SetMsg((Language.Equals("zh-CN") ? "打印中..." : "Printing..."), "");
                        }
                    }
                }
                else
                {
                    // The page counts as printed as soon as its last chunk has been sent, without
                    // waiting for the device to finish. The idle check below is reached only when
                    // the count already equals the total.
                    if (this._nDevPrintedPageCount < this._nPrintPageTotalCount)
                    {
                        this._nDevPrintedPageCount++;
                        printResult.DevPrintedPageCount = this._nDevPrintedPageCount;
                        return true;
                    }
                    else if (_ptFlag.FSTA_REG.sDevBusy == 0
                        && _ptFlag.MSTA_REG.ComExeSta == 0
                        && _ptFlag.MSTA_REG.BufSta == 0
                        && _ptFlag.FSTA_REG.PrtSta == 0)
                    {
                        //所有状态全部为0时，表明页打印已经完成
                        break;
                    }
                }
            }
            return true;
        }

        private int Transfer()
        {
            lock (this)
            {
                // 508 data bytes plus a 4-byte packet header fill each 512-byte bulk packet.
                int nMaxLength = 508;
                // Starts as the header length and grows by the size of the copied column data,
                // ending as the total frame length.
                int beforeData = 14;

                // Bytes per column, one bit per dot. With MaxDotValue 160 this is 20.
                int blocksPerline = PrintSetting.MaxDotValue / 8;
                _btBuf.Initialize();
                // Columns that fit in one chunk. With 20 bytes per column, (16384 - 14) / 20 =
                // 818.
                int currentColumnCount = (BufLength - beforeData) / blocksPerline;
                ushort printColumnCount = 0;
                PAGE_REG_BITS REG = default;
                // PageSt marks the first chunk of a page; Nodu carries PrintSetting.Deepness.
                if (this._nCurrentColumnIndex == 0)
                {
                    REG.PageSt = 1;
                }
                REG.Nodu = PrintSetting.Deepness;
                // CutType values 0, 1 and 2 are copied into Cut; any other value leaves Cut at its
                // default.
                if (PrintSetting.CutType == 1)
                {
                    REG.Cut = 1;
                }
                else if (PrintSetting.CutType == 0)
                {
                    REG.Cut = 0;
                }
                else if (PrintSetting.CutType == 2)
                {
                    REG.Cut = 2;
                }
                // Sends a full chunk while more than a chunk remains; otherwise sends the rest
                // with PageEnd. For a 2000-column page: 818 (1182 left), 818 (364 left), then a
                // final 364 with PageEnd.
                if (this._nColumnLeftCount > currentColumnCount)
                {
                    this._nColumnLeftCount = this._nColumnLeftCount - currentColumnCount;
                    printColumnCount = (ushort)(currentColumnCount);
                    byte[] byteArray = _imgCnvt.GetBytes(240, this._nCurrentColumnIndex, printColumnCount);
                    if (byteArray != null)
                    {
                        // Column data goes straight after the 14-byte header.
                        Array.Copy(byteArray, 0, _btBuf, 14, byteArray.Length);
                        beforeData += byteArray.Length;
                    }
                    this._nCurrentColumnIndex = this._nCurrentColumnIndex + printColumnCount;
                }
                else
                {
                    REG.PageEnd = 1;
                    // The current page is still in the queue, so a Count of 1 or less means this
                    // is the last page, and PrtEnd is also set.
                    if (this.PrintImages.Count <= 1)
                    {
                        REG.PrtEnd = 1;
                    }
                    printColumnCount = (ushort)(this._nColumnLeftCount);
                    byte[] byteArray = _imgCnvt.GetBytes(240, this._nCurrentColumnIndex, printColumnCount);
                    if (byteArray != null)
                    {
                        Array.Copy(byteArray, 0, _btBuf, 14, byteArray.Length);
                        beforeData += byteArray.Length;
                    }
                    this._nCurrentColumnIndex = this._nCurrentColumnIndex + printColumnCount;
                }
                // Header layout: bytes 0-1 checksum, bytes 2-3 page register bits, bytes 4-5
                // column count (low byte first), byte 6 bytes per column, and bytes 8-13 fixed
                // values.
                Array.Copy(REG.ToBtyeArray(), 0, _btBuf, 2, 2);
                _btBuf[4] = (byte)printColumnCount;
                _btBuf[5] = (byte)(printColumnCount >> 8);
                _btBuf[6] = (byte)blocksPerline;
                _btBuf[8] = 1;
                _btBuf[9] = 0;
                _btBuf[10] = 1;
                _btBuf[11] = 0;
                _btBuf[12] = 0;
                _btBuf[13] = 0;
                // Rebuilds the frame length as columns × bytes per column + 14, truncated to 16
                // bits; for 818 columns of 20 bytes that is 16374.
                ushort temp = _btBuf[5];
                temp = (ushort)(temp << 8);
                temp += _btBuf[4];
                temp = (ushort)(temp * _btBuf[6]);
                temp = (ushort)(temp + 14);
                // The checksum sums header bytes 2-13 plus the last byte of each full 256-byte
                // block of the frame, wrapping at 16 bits. For 16374 bytes, cnt is 63, so bytes
                // 255, 511, … 16127 are added. The result is stored low byte first in bytes 0-1.
                ushort datacheck2 = 0;
                for (int t = 2; t < 14; t++)
                {
                    datacheck2 = (ushort)(datacheck2 + _btBuf[t]);
                }
                ushort cnt = (ushort)(temp / 256);
                if (cnt > 0)
                {
                    for (int k = 0; k < cnt; k++)
                    {
                        datacheck2 = (ushort)(datacheck2 + _btBuf[(k + 1) * 256 - 1]);
                    }
                }
                _btBuf[0] = (byte)datacheck2;
                _btBuf[1] = (byte)(datacheck2 >> 8);
                // Packet count rounded up: (16374 + 507) / 508 = 33.
                int packages = (beforeData + nMaxLength - 1) / nMaxLength;
                ushort nIndex = 0;
                byte[] myBuff = new byte[512];
                byte[] sta = new byte[4];
                // Packet layout: byte 0 is 1, byte 1 is the sequence number modulo 64, bytes 2-3
                // are this slice's offset in the frame (low byte first), then up to 508 frame
                // bytes. The last packet is zero-padded to 512.
                myBuff[0] = 1;
                isTransferdata = true;
                for (int i = 0; i < packages; i++)
                {
                    myBuff[1] = (byte)(i % 64);
                    nIndex = (ushort)(nMaxLength * i);
                    myBuff[2] = (byte)(nIndex);
                    myBuff[3] = (byte)(nIndex >> 8);
                    if ((i + 1) * nMaxLength < beforeData)
                    {
                        Array.Copy(_btBuf, nMaxLength * i, myBuff, 4, nMaxLength);
                    }
                    else
                    {
                        int remain = beforeData - i * nMaxLength;
                        Array.Copy(_btBuf, nMaxLength * i, myBuff, 4, remain);
                        remain += 4;
                        for (; remain < 512; remain++)
                        {
                            myBuff[remain] = 0;
                        }
                    }
                    // Each packet is followed by a 4-byte read. Only the return codes are checked,
                    // and any failure clears the busy flag and returns 2.
                    if (UsbCtrlFunc.BulkWrite(hdev, myBuff, 512, 500) < 0)
                    {
                        isTransferdata = false;
                        SetMsg("", (Language.Equals("zh-CN") ? "写错误!" : "Write error!"));
                        return 2;
                    }
                    if (UsbCtrlFunc.BulkRead(hdev, sta, 4, 500) < 0)
                    {
                        isTransferdata = false;
                        SetMsg("", (Language.Equals("zh-CN") ? "读错误!" : "Read error!"));
                        return 2;
                    }
                }
                // After the last packet, CMD_BUF_FULL is sent; it is the one command allowed while
                // the flag is set, and it also refreshes _ptFlag.
                if (!SendCmd(CMD_BUF_FULL, 0))
                {
                    isTransferdata = false;
                    SetMsg("", (Language.Equals("zh-CN") ? "传输数据错误" : "Data transfering error"));
                    return 2;
                }
                isTransferdata = false;
                Thread.Sleep(10);
                return 1;
            }
        }
        /// <summary>
        /// 执行打印准备工作
        /// </summary>
        /// <param name="bmpPrint">打印内容图像</param>
        /// <param name="pageLength">打印图像长度，单位英寸</param>
        private void InitImageData(Bitmap bmpPrint, float pageLength)
        {
            System.GC.Collect();
            SetMsg((Language.Equals("zh-CN") ? "正在收集图像数据... ..." : "Collecting data... ..."), "");
            //用公制总长度获取总列数
            this._nColumnTotalCount = (int)((pageLength * PrintSetting.DPI) + 0.5);
            this._nColumnLeftCount = this._nColumnTotalCount;
            this._nCurrentColumnIndex = 0;
            //landscape 横向打印，画布要做调整
            Bitmap bmpPrinting = new Bitmap(this._nColumnTotalCount, PrintSetting.MaxDotValue, PixelFormat.Format24bppRgb);
            Graphics gPrinting = Graphics.FromImage(bmpPrinting);
            gPrinting.Clear(Color.White);
            // 计算偏移量，偏移量小于0时取0
            var offsetX = (int)((bmpPrinting.Width - bmpPrint.Width) / 2.0F + 0.5 + this.PrintSetting.OffsetH);
            var offsetY = (int)((bmpPrinting.Height - bmpPrint.Height) / 2 + 0.5 + PrintSetting.OffsetV);
            offsetX = offsetX < 0 ? 0 : offsetX;
            offsetY = offsetY < 0 ? 0 : offsetY;
            gPrinting.DrawImage(bmpPrint,
                 new RectangleF(offsetX, offsetY, bmpPrint.Width, bmpPrint.Height),
                 new RectangleF(0, 0, bmpPrint.Width, bmpPrint.Height),
                 GraphicsUnit.Pixel);
            gPrinting.Dispose();
            //保存本地打印bmp
            try
            {
                // Written to the working directory; a failed save is ignored and does not stop the
                // print.
                bmpPrinting.Save("print.bmp");
            }
            catch { }
            // The converter keeps this canvas, and Transfer reads column ranges from it by index.
            this._imgCnvt.SetImg(bmpPrinting);
            System.GC.Collect();
        }

        private void SetMsg(string des, string error)
        {
            try
            {
                // An empty argument leaves that field unchanged, so an earlier error message stays
                // in printResult until AddPrintTask clears it.
                if (!string.IsNullOrEmpty(des))
                {
                    printResult.PrintDes = des;
                }
                if (!string.IsNullOrEmpty(error))
                {
                    printResult.ErrorMsg = error;
                }
                // Exceptions thrown by subscribers are caught and dropped, so a failing handler
                // cannot abort printing.
                ReportOutputSignal(printResult);
            }
            catch
            {

            }
        }

        /// <summary>
        /// 根据状态寄存器的值显示打印机状态
        /// </summary>
        private bool DevCheckErrMsg(bool blnRuning)
        {
            // Reports only the first error bit found and returns true; it returns false when none
            // of these bits is set.
            if (_ptFlag.MSTA_REG.LabRwErr != 0)
            {
                SetMsg("", (Language.Equals("zh-CN") ? "贴纸盒读写错误" : "Label read and write error"));
                return true;
            }
            if (_ptFlag.MSTA_REG.LabEnd != 0)
            {
                SetMsg("", (Language.Equals("zh-CN") ? "贴纸余量为0" : "Label remain amount 0"));
                return true;
            }
            if (_ptFlag.MSTA_REG.LabXhErr != 0)
            {
                SetMsg("", (Language.Equals("zh-CN") ? "贴纸盒型号错" : "Wrong ribbon model"));
                return true;
            }
            if (_ptFlag.MSTA_REG.SysErr != 0)
            {
                SetMsg("", (Language.Equals("zh-CN") ? "固件出错" : "Firmware error"));
                return true;
            }
            if (_ptFlag.FSTA_REG.CoverOpen != 0)
            {
                SetMsg("", (Language.Equals("zh-CN") ? "上盖未压紧" : "Cover is open"));
                return true;
            }
            if (_ptFlag.FSTA_REG.LabEnd != 0)
            {
                SetMsg("", (Language.Equals("zh-CN") ? "贴纸用完" : "End of label"));
                return true;
            }
            if (_ptFlag.FSTA_REG.LabFixErr != 0)
            {
                SetMsg("", (Language.Equals("zh-CN") ? "贴纸未装好" : "The label is not installed"));
                return true;
            }
            if (_ptFlag.FSTA_REG.qCutErr != 0)
            {
                SetMsg("", (Language.Equals("zh-CN") ? "切刀出错" : "Cutter error"));
                return true;
            }
            return false;
        }

        /// <summary>
        /// 等待打印机命令执行完成
        /// </summary>
        private bool WaitComOk()
        {
            // Polls up to 20 times, 500 ms apart (about 10 s), and succeeds once ComExeSta clears.
            // A failed query, cancellation or timeout returns false.
            for (int i = 20; i > 0; i--)
            {
                Thread.Sleep(500);
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                {
                    return false;
                }
                if (_ptFlag.MSTA_REG.ComExeSta == 0)
                {
                    return true;
                }
                if (_bCancelled)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// 结束打印
        /// </summary>
        private bool StopPrint()
        {
            // The stop command is sent only when the device reports that it is printing; otherwise
            // this returns false without sending it.
            if (!SendCmd(CMD_INQUIRY_STA, 0))
            {
                return false;
            }
            //如果设备还在打印，那么就停止打印
            if (this._ptFlag.FSTA_REG.PrtSta == 1)
            {
                if (!SendCmd(CMD_STOP_PRINT, 0))
                {
                    return false;
                }
                // Polls up to 50 times, 120 ms apart (about 6 s). It returns true once an error
                // has been reported or printing has stopped, and false on a failed query or
                // timeout.
                for (int i = 0; i < 50; i++)
                {
                    Thread.Sleep(120);
                    if (!SendCmd(CMD_INQUIRY_STA, 0))
                    {
                        return false;
                    }
                    if (DevCheckErrMsg(true))
                    {
                        return true;
                    }
                    if (_ptFlag.FSTA_REG.PrtSta == 0)
                    {
                        SetMsg((Language.Equals("zh-CN") ? "打印被终止！" : "Printing was suspended"), "");
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion
    }
}
