/*
 * Runs one print job on a USB label printer. AddPrintTask expands the bitmaps into a page queue
 * that includes every copy. DoPrint opens the device by path, checks its status and loads media
 * with vendor control requests. For each page, PrintImage renders it onto a fixed-height canvas
 * and Transfer streams it in column chunks over bulk endpoints while status is polled. Every
 * vendor request goes through SendCmd, which stores the 8-byte answer in _btAnswer and refreshes
 * the _TP76ptFlag status flags that the later checks read. Progress and errors are written into
 * printResult and pushed to OutputSignalReport listeners through SetMsg, and the whole job runs
 * synchronously on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Threading;
using Vellevia.TP.SDK;
using Vellevia.TP.SDK.Utils;

namespace Vellevia.UsbDev
{
    /// <summary>
    /// The page queue, column counters, device handle and status flags are instance fields shared
    /// by every method of a job, so one instance runs one AddPrintTask at a time.
    /// </summary>
    public class frmPrintCrt
    {
        #region 数据定义

        /// <summary>
        /// Raised from SetMsg with printResult as it stands after each status or error update.
        /// </summary>
        public delegate void OutputSignalReportHandle(PrintResult outputSignal);
        public event OutputSignalReportHandle OutputSignalReport;
        /// <summary>
        /// Shared job status. AddPrintTask sets State around a job, DoPrint and PrintImage update
        /// the page counts, and SetMsg overwrites PrintDes and ErrorMsg only with non-empty text,
        /// so a message persists until it is replaced.
        /// </summary>
        public PrintResult printResult = new PrintResult()
                                          {
                                              DevPrintedPageCount = 0,
                                              ErrorMsg = String.Empty,
                                              PrintDes = string.Empty,
                                              PrintPageTotalCount = 0,
                                              State = DeviceState.Waiting
                                          };

        //常量定义
        internal const byte CMDUSB_SET_MAT = 0x1A;

        /// <summary>
        /// DoPrint uses this path both to open the handle and to query the device type, so it must
        /// be set before AddPrintTask.
        /// </summary>
        public string DevPath { get; set; } = "";

        #endregion //数据定义

        public frmPrintCrt(string devicePath)
        {
           DevPath = devicePath;
        }

        /// <summary>
        /// Page queue built by AddPrintTask. PrintImages[i] is paired with PageLengths[i], and
        /// DoPrint removes both heads together after each page, so the two lists must stay the same
        /// length.
        /// </summary>
        private List<Bitmap> PrintImages { get; set; } = new List<Bitmap>();
        private List<float> PageLengths { get; set; } = new List<float>();
        /// <summary>
        /// AddPrintTask replaces this with the caller's object, and DoPrint then writes DPI and
        /// MaxDotValue into that same object, so the caller sees the values taken from the device.
        /// </summary>
        private PrintSetting PrintSetting { get; set; } = new PrintSetting();
        
        /// <summary>
        /// 添加打印任务
        /// </summary>
        /// <param name="bitmaps"></param>
        /// <param name="pageLengths"></param>
        /// <param name="printSetting"></param>
        public void AddPrintTask(List<Bitmap> bitmaps, List<float> pageLengths, PrintSetting printSetting)
        {
            PrintSetting = printSetting;
            GC.Collect();

            // Both queues are cleared first, so pages left over from a cancelled or failed job are
            // dropped.
            PageLengths.Clear();
            PrintImages.Clear();

            // OneByOne repeats the whole list Copy times, so pages A,B with Copy 2 give A,B,A,B.
            // Otherwise each page is repeated in place, giving A,A,B,B. A Copy of 0 or less leaves
            // the queue empty, and DoPrint then reports that there is nothing to print. The same
            // Bitmap objects are queued repeatedly rather than cloned.
            if (PrintSetting.OneByOne)
            {
                for (int j = 0; j < PrintSetting.Copy; j++)
                {
                    PrintImages.AddRange(bitmaps);
                    PageLengths.AddRange(pageLengths);
                }
            }
            else
            {
                // pageLengths is indexed by the bitmap index, so it needs at least as many entries
                // as bitmaps or this throws.
                for (int i = 0; i < bitmaps.Count; i++)
                {
                    for (int j = 0; j < PrintSetting.Copy; j++)
                    {
                        PrintImages.Add(bitmaps[i]);
                        PageLengths.Add(pageLengths[i]);
                    }
                }
            }

            // ErrorMsg is cleared before each job so an error from the previous job is not
            // reported again. PrintDes keeps its old text until the first SetMsg.
            printResult.ErrorMsg = String.Empty;
            printResult.State = DeviceState.Printting;
            // DoPrint blocks until the job ends, fails or is cancelled. Callers learn the outcome
            // only through printResult and OutputSignalReport, and the device is closed whether or
            // not the job succeeded.
            DoPrint();
            CloseUsbDev();
            printResult.State = DeviceState.Waiting;
        }

        /// <summary>
        /// 空出信号
        /// </summary>
        /// <param name="result"></param>
        public void ReportOutputSignal(PrintResult result)
        {
            // Handlers run synchronously on the printing thread, and SetMsg swallows any exception
            // they throw.
            OutputSignalReport?.Invoke(result);
        }

        #region "TP76相关定义"

        /// <summary>
        /// Vendor request codes are passed as the wIndex argument of SendCmd. CMD_BUF_FULL is the
        /// only code SendCmd lets through while a bulk transfer is in progress.
        /// </summary>
        public Byte CMD_BUF_FULL = 0x16;
        public Byte CMD_INQUIRY_STA = 0x13;
        public Byte CMD_STATR_PRINT = 0x10;
        public Byte CMD_FINISH_PRINT = 0x11;
        public Byte CMD_STOP_PRINT = 0x12;
        public Byte CMD_CHECK_DEVICE = 0x18;
        public Byte CMD_CHECK_RIB = 0x19;
        public Byte CMD_RESET_PRINT = 0x14;
        public Byte CMD_RD_DEV_NAME = 0x16;
        public byte CMD_STRD_MAT = 0x18;
        public byte CMD_RETURN_MAT = 0x19;
        public byte CMD_RD_DEV_USED = 0x1A;    //获取设备使用记录计数 小于16个字节
        public byte CMD_RD_LAB_USED = 0x1C;    //获取耗材信息 小于16个字节
        public byte CMD_RD_RIB_USED = 0x1E;    //获取碳带耗材记录 小于16个字节
        public byte CMD_RD_LAB_DPI = 0x22; //获取标签DPI值
        public byte CMD_RD_USER_INF = 0x58; //获取U-M8用户文件信息 小于16个字节
        public byte CMD_CLR_USER_INF = 0x59; //设置清空U-M8用户文件信息 无输入输出
        public byte CMD_RD_TIMESTAMP = 0xB1;   //获取时间戳
        public byte CMD_SET_TIMESTAMP = 0xB0;  //设置时间戳
        public byte CMD_MAT_AUTHEN_RESULT = 0xB6;  //设置耗材验证结果
        public byte CMD_READ_FIRMWARE_REV = 0xC5;  //读取固件版本
        public byte CMD_NEXTFRM_FIRMWARE_BULK = 0xC6;  //发送固件数据

        public byte CMD_READ_REV = 0x17;       //读取版本字符串
        public byte CMD_READ_FWVER = 0xC5;
        public byte CMD_Server_AuthenRequst = 0xD5;  //PC向服务器发起授权认证请求
        public byte CMD_Server_AuthenACK = 0xD6;  //服务器应答数据
        public byte CMD_RETURN_UUID = 0xD7; //设备将UUID信息返回给PC端
        private string PAUSE = "终止打印";
        /// <summary>
        /// This field is never reassigned in this class, so every Language.Equals test picks the
        /// first (Chinese) message.
        /// </summary>
        private string Language = "zh-CN";
        private string CLOSE = "关闭";

        /// <summary>
        /// Sentinel meaning no open device. hdev starts at this value, and DoPrint compares against
        /// it after opening.
        /// </summary>
        const int INVALID_HANDLE_VALUE = -1;//无效句柄
        const int BufLength = 0X4000;
        #endregion

        #region 方法集合

        /// <summary>
        /// Filled by every successful vendor request. Byte 4, 6 or 7 of the CHECK_DEVICE answer
        /// supplies the DPI, and _TP76ptFlag takes its status flags from this buffer.
        /// </summary>
        private byte[] _btAnswer = new Byte[8];
        ImgConverter _imgCnvt = new ImgConverter();
        /// <summary>
        /// Staging buffer for one chunk. Bytes 0 to 21 hold the header built in Transfer, and
        /// column data starts at byte 22. The buffer is reused across chunks, so only its first
        /// nCurprotlen bytes are sent.
        /// </summary>
        byte[] _btBuf = new Byte[BufLength];
        /// <summary>
        /// Every status check reads these flags, so each check reflects only the most recent
        /// successful SendCmd.
        /// </summary>
        TP76_PRINTER_FLAG _TP76ptFlag = new TP76_PRINTER_FLAG();
        private IntPtr hdev = new IntPtr(INVALID_HANDLE_VALUE);//设备句柄
        /// <summary>
        /// Set by CancelPrint and reset at the start of DoPrint. It is only polled between steps,
        /// so cancellation never interrupts a chunk that is already being written.
        /// </summary>
        bool _bCancelled;
        /// <summary>
        /// True while Transfer is writing bulk packets. SendCmd then rejects every other command,
        /// so a status query from another thread cannot interleave with the packet stream.
        /// </summary>
        bool isTransferdata = false;

        /// <summary>
        /// Sends one vendor control request with a 500 ms timeout. wValue carries the command
        /// parameter, such as the material and cut word or the deepness in the high byte. On a
        /// negative result it returns false without refreshing the status flags.
        /// </summary>
        private bool SendCmd(Byte wIndex, UInt16 wValue)
        {
            // The busy check sits outside the lock, so a call from another thread during a
            // transfer returns false at once instead of waiting for the transfer to end.
            if (isTransferdata && wIndex != CMD_BUF_FULL)
            {
                SetMsg(Language.Equals("zh-CN") ? "设备忙，稍后再试" : "Printer busy again later", String.Empty);
                return false;
            }
            // Transfer takes the same lock(this). Monitor locks are re-entrant, so Transfer's own
            // CMD_BUF_FULL call does not block here.
            lock (this)
            {
                if (UsbCtrlFunc.VendorReq(hdev, wIndex, wValue, _btAnswer, 500) < 0)
                {
                    return false;
                }
                _TP76ptFlag.Refresh(_btAnswer);
                return true;
            }
        }

        /// <summary>
        /// Called by AddPrintTask after every job, whatever DoPrint returned.
        /// </summary>
        private void CloseUsbDev()
        {
            UsbCtrlFunc.CloseDev(ref hdev);

        }

        /// <summary>
        /// Runs one job: reopen the device, check the queue, detect material and DPI, verify
        /// status, check the ribbon, start printing, then print the queued pages one at a time.
        /// Returns true when every page was counted as printed, and also straight after opening
        /// when the device is not a TP type.
        /// </summary>
        bool DoPrint()
        {
            // A handle left over from an earlier job is closed before reopening, so each job
            // starts with a fresh handle.
            if (hdev != new IntPtr(INVALID_HANDLE_VALUE))
            {
                //指定设备已经打开，关闭设备
                UsbCtrlFunc.CloseDev(ref hdev);
                hdev = new IntPtr(INVALID_HANDLE_VALUE);
            }
            //获取指定序号设备句柄
            hdev = UsbCtrlFunc.OpenByPath(DevPath);
            if (hdev == new IntPtr(INVALID_HANDLE_VALUE))
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "无可用设备！" : "No printer available");
                return false;
            }
            // The device is already open at this point. If the queue is empty, the handle stays
            // open until AddPrintTask closes it.
            if (PrintImages.Count == 0)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "无打印内容！" : "No printer data");
                return false;
            }
            // Counters are reset for each job. _nPrintPageTotalCount includes copies, so 2 bitmaps
            // with Copy 3 give 6.
            _bCancelled = false;
            _nPrintPageTotalCount = PrintImages.Count;
            _nDevPrintedPageCount = 0;
            printResult.PrintPageTotalCount = _nPrintPageTotalCount;
            printResult.DevPrintedPageCount = _nDevPrintedPageCount;
            isTransferdata = false;

            var devType = UsbCtrlFunc.GetDevType(DevPath);
            // For any other device type nothing is sent and the job counts as successful. The
            // queued pages stay in the lists until the next AddPrintTask clears them.
            if (!UsbCtrlFunc.IsTP(devType))
            {
                return true;
            }

            SetMsg(Language.Equals("zh-CN") ? "正在检测设备..." : "Detecting the printer...", String.Empty);
            // Material code goes in the high byte and cut type in the low byte, so MaterialCode 3
            // with CutType 2 gives 0x0302.
            UInt16 cut_style = (UInt16)((PrintSetting.MaterialCode << 8) + PrintSetting.CutType);
            if (!SendCmd(CMD_CHECK_DEVICE, cut_style))
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "自动装入耗材失败" : "Loading consumables failure");
                return false;
            }
            //获取DPI
            if (PrintSetting.MaterialCode <= (byte)Material.热敏白色连续纸)
            {
                // The answer byte holds the resolution in tenths, so 118 becomes 11.8. Which byte
                // is read depends on the material range the code falls in.
                PrintSetting.DPI = _btAnswer[6] / 10.0f;
            }
            else if (PrintSetting.MaterialCode <= (byte)Material.热敏黄色不干胶)
            {
                PrintSetting.DPI = _btAnswer[4] / 10.0f;
            }
            else if (PrintSetting.MaterialCode <= (byte)Material.热敏粉色PVC不干胶)
            {
              PrintSetting.DPI =  _btAnswer[7] / 10.0f;
            }
            else if (PrintSetting.MaterialCode == (byte)Material.热敏银色PET不干胶)
            {
                // The remaining material codes use fixed values instead of a device reading.
                PrintSetting.DPI = 11.606f;
            }
            else
            {
                PrintSetting.DPI = 11.8f;
            }
            // Any resolution outside 11.0 to 12.8 falls back to 11.8, including 0.0 from a zero
            // answer byte.
            if (PrintSetting.DPI < 11.0f || PrintSetting.DPI > 12.8f)
            {
                PrintSetting.DPI = 11.8f;
            }

            // This value sets the canvas height in InitImageData and the bytes per column in
            // Transfer (96 / 8 = 12).
            PrintSetting.MaxDotValue = 96;

            // When this succeeds, the flags checked below come from WaitComOk's last status query.
            if (!WaitComOk())
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "自动装入耗材命令超时" : "Loading consumables overtime");
                return false;
            }
            // Pre-print checks run in a fixed order. The first flag that is set decides the
            // message and aborts the job, leaving the device open for AddPrintTask to close.
            if (_TP76ptFlag.FSTA_REG.CoverOpen)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "上盖异常打开" : "Cover is open");
                return false;
            }
            if (_TP76ptFlag.FSTA_REG.MatIn)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "测不到打印材料" : "No media");
                return false;
            }
            if (_TP76ptFlag.FSTA_REG.RibEnd)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "光电检测不到色带" : "Cannot find ribbon");
                return false;
            }
            if (_TP76ptFlag.FSTA_REG.Prting)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "设备忙" : "Printer busy");
                return false;
            }
            if (_TP76ptFlag.MSTA_REG.RibRdErr)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "色带出错" : "Ribbon error");
                return false;
            }
            if (_TP76ptFlag.MSTA_REG.RibEnd)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "色带用完" : "End of ribbon");
                return false;
            }
            if (_TP76ptFlag.MSTA_REG.LabEnd)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "贴纸用完" : "End of label");
                return false;
            }
            if (_TP76ptFlag.MSTA_REG.LabRdErr)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "贴纸出错" : "Lable error");
                return false;
            }
            // cut_style is reused to carry Deepness in the high byte, and the same word is then
            // sent with the start command.
            cut_style = (UInt16)(PrintSetting.Deepness << 8);
            if (!SendCmd(CMD_CHECK_RIB, cut_style))
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "检测色带失败" : "Failed to detect ribbon");
                return false;
            }
            if (!WaitComOk())
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "检测色带命令超时" : "Detect ribbon failure");
                return false;
            }
            //-----------------------
            // 启动打印
            //------------------
            SetMsg(Language.Equals("zh-CN") ? "启动打印..." : "Start printing...", String.Empty);
            if (!SendCmd(CMD_STATR_PRINT, cut_style))
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "启动打印失败" : "Failed to start printing");
                return false;
            }
            if (!WaitComOk())
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "启动打印命令超时" : "Start printing overtime");
                return false;
            }
            //-----------------------
            // 打印每页图像
            //-----------------------
            int i = 0;
            // The head of the queue (i stays 0) is printed and removed on each pass, so the loop
            // ends when the queue is empty. On failure, the unprinted pages stay queued.
            while (PrintImages.Count>0)
            {
                // Checked before each page. The cancel message goes to PrintDes, not ErrorMsg.
                if (_bCancelled)
                {
                    SetMsg(Language.Equals("zh-CN") ? "打印被终止！" : "Printing was suspended", String.Empty);
                    return false;
                }
                bool blnprt = false;
                try
                {
                    // An exception from rendering or transfer is reported as an error and treated
                    // as a failed page. One example is a page length that yields zero columns, so
                    // the canvas Bitmap cannot be created.
                    blnprt = PrintImage(PrintImages[i], PageLengths[i]);
                }
                catch (Exception ex)
                {
                    SetMsg(String.Empty, ex.Message);
                }
                if (!blnprt)
                {
                    if (_bCancelled)
                    {
                        SetMsg(Language.Equals("zh-CN") ? "打印被终止！" : "Printing was suspended", String.Empty);
                    }
                    // After a failed page, the device is told to stop if it is still printing and
                    // is then reset. The results of both calls do not affect the return, which is
                    // false.
                    StopPrint();
                    Reposition();
                    return false;
                }

                PrintImages.RemoveAt(i);
                PageLengths.RemoveAt(i);
            }

            // PrintImage raises _nDevPrintedPageCount once per page, so after the loop it normally
            // equals the total. Otherwise false is returned.
            if (_nDevPrintedPageCount == _nPrintPageTotalCount)
            {
                SetMsg(Language.Equals("zh-CN") ? "打印已完成" : "Printing completed", String.Empty);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prints one page. It renders the page, then every 500 ms queries status, aborts on a
        /// device error, and sends the next column chunk whenever the device buffer is not full.
        /// When all columns of a non-final page are sent, it returns at once so the next page can
        /// stream. On the final page it waits for the device to drain, then finishes and resets.
        /// Returns false on cancel, a failed query, a device error or a transfer failure.
        /// </summary>
        private bool PrintImage(Bitmap printImg, float pageLength)
        {
            InitImageData(printImg, pageLength);
            SetMsg(Language.Equals("zh-CN") ? "打印中..." : "Printing...", String.Empty);
            while (true)
            {
                if (_bCancelled) return false;
                // The pause comes before each status query, so at most one chunk is sent per half
                // second plus transfer time.
                Thread.Sleep(500);
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                {
                    SetMsg(String.Empty, Language.Equals("zh-CN") ? "状态查询命令失败!" : "Failed to check!");
                    return false;
                }
                //错误判断
                if (DevCheckErrMsg(true))
                {
                    return false;
                }

                //正常打印
                if (_nCurrentColumnIndex != _nColumnTotalCount)
                {
                    // One chunk at most is sent per status poll, and only while the device does
                    // not report BufFull.
                    if (!_TP76ptFlag.MSTA_REG.BufFull)
                    {
                        if (_bCancelled) return false;
                        // Transfer returns 1 on success. It returns 2 on a failed write, read or
                        // CMD_BUF_FULL command, which ends this page.
                        if (Transfer() != 1)
                        {
                            return false;
                        }

                        if (_TP76ptFlag.FSTA_REG.Prting)
                        {
                             SetMsg(Language.Equals("zh-CN") ? "打印中..." : "Printing...", string.Empty);
                        }
                    }
                }
                else
                {
                    // Reached on every poll after the last column is sent. The guard keeps the
                    // count from passing the total while the final page waits for the device to
                    // drain.
                    if (_nDevPrintedPageCount < _nPrintPageTotalCount)
                    {
                        _nDevPrintedPageCount++;
                    }
                    printResult.DevPrintedPageCount = _nDevPrintedPageCount;
                    // Pages other than the last return here without waiting for the device to
                    // finish printing them.
                    if (_nDevPrintedPageCount < _nPrintPageTotalCount)
                    {
                        return true;
                    }

                    // The final page waits until the device reports Ok and all three buffer flags
                    // are clear. This wait has no timeout, so only that state, a device error, a
                    // failed query or cancellation ends it.
                    if (_TP76ptFlag.FSTA_REG.Ok &&
                        !_TP76ptFlag.MSTA_REG.BufFull &&
                        !_TP76ptFlag.MSTA_REG.B1Full &&
                        !_TP76ptFlag.MSTA_REG.B2Full)
                    {
                        break;
                    }
                }
            }
            //停止打印  跳标记
            if (FinishedPrint())
            {
                //复位
                if (Reposition())
                {
                    SetMsg(Language.Equals("zh-CN") ? "打印完成" : "Print completed", String.Empty);
                    return true;
                }
                else
                {
                    return true;
                }
            }
            // The page already counts as printed, so the results of FinishedPrint and Reposition
            // only decide whether the completion message is shown.
            return true;
        }

        /// <summary>
        /// Sends the next chunk of the current page: up to nColumnPerTime columns from
        /// _nCurrentColumnIndex, behind a 22-byte header. The chunk is split into 512-byte bulk
        /// packets, each followed by a 4-byte read, and CMD_BUF_FULL is sent at the end. Advances
        /// _nCurrentColumnIndex and lowers _nColumnLeftCount by the columns sent.
        /// </summary>
        private int Transfer()
        {
            int wTxlen;
            int nTrynum, nCurprotlen;
            int nColumnPerTime;
            ushort wCollen = 0;
            byte[] bytCollen;
            int nTrun;
            UInt16 curadr;
            const int PKTLEN = 512;
            byte[] buf;
            byte[] retbuf;

            lock (this)
            {
                wTxlen = 508;//每包的数据长度
                nCurprotlen = 22;//一包打印数据所需要的长度

                _btBuf.Initialize();
                // With MaxDotValue 96 each column is 12 bytes, so (16384 − 22) / 12 = 1363 columns
                // per chunk. That is 1363 × 12 + 22 = 16378 bytes, which fits in _btBuf.
                nColumnPerTime = (BufLength - 22) / (PrintSetting.MaxDotValue / 8);//每次传输的列声
                wCollen = 0;
                // Full chunks go out while more than one chunk's worth remains, and the last chunk
                // carries the remainder. A 3000-column page is sent as 1363, 1363 and 274.
                if (_nColumnLeftCount > nColumnPerTime)
                {
                    _nColumnLeftCount -= nColumnPerTime;
                    wCollen = (ushort)nColumnPerTime;
                    // If GetBytes returns null, only the header is sent, but the column index
                    // still advances by wCollen.
                    byte[] columnData = _imgCnvt.GetBytes(240, _nCurrentColumnIndex, wCollen);
                    if (columnData != null)
                    {
                        Array.Copy(columnData, 0, _btBuf, 22, columnData.Length);
                        nCurprotlen += columnData.Length;
                    }
                    _nCurrentColumnIndex += wCollen;
                }
                else
                {
                    wCollen = (ushort)_nColumnLeftCount;
                    byte[] columnData = _imgCnvt.GetBytes(240, _nCurrentColumnIndex, wCollen);
                    if (columnData != null)
                    {
                        Array.Copy(columnData, 0, _btBuf, 22, columnData.Length);
                        nCurprotlen += columnData.Length;
                    }
                    _nCurrentColumnIndex += wCollen;
                }
                // The column count goes into header bytes 8 and 9 in BitConverter's host byte
                // order, which puts the low byte first on little-endian machines.
                bytCollen = BitConverter.GetBytes(wCollen);
                _btBuf[8] = bytCollen[0];
                _btBuf[9] = bytCollen[1];

                // These leading header bytes are written the same way for every chunk.
                _btBuf[0] = 0x01;
                _btBuf[1] = 0x00;
                _btBuf[2] = 0x00;
                _btBuf[3] = 0x00;
                _btBuf[4] = 0x01;
                _btBuf[5] = 0x00;
                _btBuf[6] = 0x01;
                _btBuf[7] = 0x00;

                //越位标记检测为切缝
                if (PrintSetting.CutType == 2)
                {
                    //姑且以色带区分卡片和薄膜
                    if (PrintSetting.MaterialCode <= (byte)Material.热敏白色连续纸)
                    {
                        // For CutType 2, header bytes 10 to 21 get a fixed pattern chosen by
                        // material range and height. The cast truncates the height, so 9.5 selects
                        // case 9, and only heights that truncate to 6, 9 or 12 write a pattern in
                        // this range.
                        switch ((int)PrintSetting.MaterialHeightmm)
                        {
                            case 9:
                                _btBuf[10] = 0x00;
                                _btBuf[11] = 0x00;
                                _btBuf[12] = 0xfc;
                                _btBuf[13] = 0xff;
                                _btBuf[14] = 0xff;
                                _btBuf[15] = 0xff;
                                _btBuf[16] = 0xff;
                                _btBuf[17] = 0xff;
                                _btBuf[18] = 0xff;
                                _btBuf[19] = 0x3f;
                                _btBuf[20] = 0x00;
                                _btBuf[21] = 0x00;
                                break;
                            case 6:
                                _btBuf[10] = 0x00;
                                _btBuf[11] = 0x00;
                                _btBuf[12] = 0x00;
                                _btBuf[13] = 0xff;
                                _btBuf[14] = 0xff;
                                _btBuf[15] = 0xff;
                                _btBuf[16] = 0xff;
                                _btBuf[17] = 0xff;
                                _btBuf[18] = 0xff;
                                _btBuf[19] = 0x00;
                                _btBuf[20] = 0x00;
                                _btBuf[21] = 0x00;
                                break;
                            case 12:
                                for (int i = 0; i < 12; i++)
                                {
                                    _btBuf[10 + i] = 0xff;
                                }
                                break;
                        }
                    }
                    else if (PrintSetting.MaterialCode <= (byte)Material.热敏黄色不干胶)
                    {
                        // Thresholds are tested from the top, so any height of 9 or more takes the
                        // first pattern. Heights below 5 get the same pattern as heights from 5 to
                        // under 7.
                        if (PrintSetting.MaterialHeightmm >= 9)
                        {
                            _btBuf[10] = 0x00;
                            _btBuf[11] = 0xc0;
                            _btBuf[12] = 0xff;
                            _btBuf[13] = 0xff;
                            _btBuf[14] = 0xff;
                            _btBuf[15] = 0xff;
                            _btBuf[16] = 0xff;
                            _btBuf[17] = 0xff;
                            _btBuf[18] = 0xff;
                            _btBuf[19] = 0xff;
                            _btBuf[20] = 0xff;
                            _btBuf[21] = 0xff;
                        }
                        else if (PrintSetting.MaterialHeightmm >= 7)
                        {
                            _btBuf[10] = 0x00;
                            _btBuf[11] = 0x00;
                            _btBuf[12] = 0x00;
                            _btBuf[13] = 0x00;
                            _btBuf[14] = 0xe0;
                            _btBuf[15] = 0xff;
                            _btBuf[16] = 0xff;
                            _btBuf[17] = 0xff;
                            _btBuf[18] = 0xff;
                            _btBuf[19] = 0xff;
                            _btBuf[20] = 0xff;
                            _btBuf[21] = 0xff;
                        }
                        else if (PrintSetting.MaterialHeightmm >= 5)
                        {
                            _btBuf[10] = 0x00;
                            _btBuf[11] = 0x00;
                            _btBuf[12] = 0x00;
                            _btBuf[13] = 0x00;
                            _btBuf[14] = 0x00;
                            _btBuf[15] = 0x00;
                            _btBuf[16] = 0x00;
                            _btBuf[17] = 0xe0;
                            _btBuf[18] = 0xff;
                            _btBuf[19] = 0xff;
                            _btBuf[20] = 0xff;
                            _btBuf[21] = 0xff;
                        }
                        else
                        {
                            _btBuf[10] = 0x00;
                            _btBuf[11] = 0x00;
                            _btBuf[12] = 0x00;
                            _btBuf[13] = 0x00;
                            _btBuf[14] = 0x00;
                            _btBuf[15] = 0x00;
                            _btBuf[16] = 0x00;
                            _btBuf[17] = 0xe0;
                            _btBuf[18] = 0xff;
                            _btBuf[19] = 0xff;
                            _btBuf[20] = 0xff;
                            _btBuf[21] = 0xff;
                        }
                    }
                    else
                    {
                        // Material codes above the second threshold get all twelve bytes set to
                        // 0xff.
                        for (int i = 0; i < 12; i++)
                        {
                            _btBuf[10 + i] = 0xff;
                        }
                    }
                }
                else
                {
                    // Any cut type other than 2 clears bytes 10 to 21.
                    for (int i = 10; i < 22; i++)
                    {
                        _btBuf[i] = 0;
                    }
                }

                // Number of 508-byte payloads, rounded up. A 16378-byte chunk needs 33 packets,
                // with the last one carrying 16378 − 32 × 508 = 122 bytes.
                nTrynum = (nCurprotlen + wTxlen - 1) / wTxlen;

                curadr = 0;

                buf = new Byte[PKTLEN];

                retbuf = new Byte[4];

                //=========传输数据
                buf[0] = 0x01;
                isTransferdata = true;
                // Each packet is 512 bytes: the marker 0x01, a sequence number modulo 64, the
                // 16-bit payload offset low byte first, then 508 payload bytes.
                for (nTrun = 0; nTrun < nTrynum; nTrun++) //512为从设备读数据的端点长度，可以修改
                {
                    //传输序号
                    buf[1] = (byte)(nTrun % 64);
                    //传输数据偏移
                    curadr = (UInt16)(wTxlen * nTrun);
                    //传输的数据
                    buf[2] = (byte)curadr;
                    // Offsets fit in 16 bits, since the largest, 32 × 508 = 16256, is below 65536.
                    buf[3] = (byte)(curadr >> 8);

                    // Because the test is a strict <, an exactly full final payload goes through
                    // the else branch, which copies all 508 bytes and pads nothing.
                    if ((nTrun + 1) * wTxlen < nCurprotlen)
                    {
                        Array.Copy(_btBuf, wTxlen * nTrun, buf, 4, wTxlen);
                    }
                    else
                    {
                        // index starts as the remaining payload length. The rest of the packet is
                        // zero-filled so bytes from the previous packet are not sent again.
                        int index = nCurprotlen - (nTrun * wTxlen);

                        Array.Copy(_btBuf, wTxlen * nTrun, buf, 4, index);
                        index += 4;
                        for (; index < PKTLEN; index++)
                        {
                            buf[index] = 0x00;
                        }
                    }
                    // Both the write and the 4-byte read use 500 ms timeouts. Only their success
                    // is checked, not the content read back.
                    if (UsbCtrlFunc.BulkWrite(hdev, buf, PKTLEN, 500) < 0)
                    {
                        isTransferdata = false;
                        SetMsg(String.Empty, Language.Equals("zh-CN") ? "写错误!" : "Write error!");
                        return 2;
                    }
                    if (UsbCtrlFunc.BulkRead(hdev, retbuf, 4, 500) < 0)
                    {
                        isTransferdata = false;
                        SetMsg(String.Empty, Language.Equals("zh-CN") ? "读错误!" : "Read error!");
                        return 2;
                    }
                }
                // This is the one command SendCmd allows while isTransferdata is still true. Its
                // answer refreshes the flags used by the next poll.
                if (!SendCmd(CMD_BUF_FULL, 0))
                {
                    isTransferdata = false;
                    SetMsg(string.Empty, Language.Equals("zh-CN") ? "传输数据错误" : "Data transfering error");
                    return 2;
                }
                // isTransferdata is cleared on every exit path so status commands work again.
                isTransferdata = false;

                Thread.Sleep(10);

                return 1;
            }
        }
        #endregion

        #region 图像打印相关成员
        /// <summary>
        /// Per-page column progress, set by InitImageData and advanced by Transfer. PrintImage
        /// treats the page as fully sent once _nCurrentColumnIndex reaches _nColumnTotalCount.
        /// </summary>
        private int _nCurrentColumnIndex;
        private int _nColumnLeftCount;
        private int _nColumnTotalCount;
        private int _nDevPrintedPageCount;      //打印机已打印纸张数
        private int _nPrintPageTotalCount;      //应打印纸张数
        private int _nPrintedPageCount;         //已提交打印机纸张数
        #endregion

        /// <summary>
        /// 图像生成打印数据
        /// </summary>
        private void InitImageData(Bitmap bmpPrint, float pageLength)
        {
            //打印图形参数
            GC.Collect();
            SetMsg(Language.Equals("zh-CN") ? "正在收集图像数据... ..." : "Collecting data... ...", String.Empty);
            // Canvas width in columns is pageLength × DPI rounded half up, so 50 × 11.8 = 590.0
            // gives 590.
            _nColumnTotalCount = (int)((pageLength * PrintSetting.DPI) + 0.5f);
            _nColumnLeftCount = _nColumnTotalCount;
            _nCurrentColumnIndex = 0;
            // The canvas is always MaxDotValue pixels tall and starts white. The page image is
            // drawn onto it at 1:1 pixel scale.
            Bitmap bmpPage = new Bitmap(_nColumnTotalCount, PrintSetting.MaxDotValue, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            Graphics grPage = Graphics.FromImage(bmpPage);
            grPage.Clear(Color.White);
            //创建标签画布并绘制偏移

            int h = (int)(((bmpPage.Width - bmpPrint.Width) / 2.0f) + 0.5f + PrintSetting.OffsetH);
            // Centering example with zero offsets on a 590 × 96 canvas: a 500-wide image gives h =
            // 45.0 + 0.5, truncated to 45. An 81-high image gives v = 15 / 2 = 7 by integer
            // division, then 7.5, truncated to 7.
            int v = (int)(((bmpPage.Height - bmpPrint.Height)) / 2 + 0.5f + PrintSetting.OffsetV);
            // Material codes strictly between the two thresholds are bottom-aligned instead, so an
            // 80-high image gives v = 96 − 80 + OffsetV.
            if (PrintSetting.MaterialCode > (byte)Material.热敏白色连续纸 && PrintSetting.MaterialCode < (byte)Material.热敏银色PET不干胶)
            {
                v = bmpPage.Height - bmpPrint.Height +  PrintSetting.OffsetV;
            }
            // Negative offsets are clamped to 0, so an image larger than the canvas is drawn from
            // the top-left corner and the overflow is clipped.
            if (h < 0)
            {
                h = 0;
            }
            if (v < 0)
            {
                v = 0;
            }
            grPage.DrawImage(bmpPrint, new RectangleF(h, v, bmpPrint.Width, bmpPrint.Height), new RectangleF(0, 0, bmpPrint.Width, bmpPrint.Height), GraphicsUnit.Pixel);
            grPage.Dispose();
            // Transfer's GetBytes calls then read this page's column data from _imgCnvt.
            _imgCnvt.SetImg(bmpPage);
            GC.Collect();
        }

        /// <summary>
        /// Only non-empty arguments overwrite the stored text, so passing String.Empty for one
        /// field keeps its previous value. The event is raised on every call, and any exception
        /// from it is swallowed.
        /// </summary>
        private void SetMsg(String des, String error)
        {
            try
            {
                if (!String.IsNullOrEmpty(des))
                {
                    printResult.PrintDes = des;
                }
                if (!String.IsNullOrEmpty(error))
                {
                    printResult.ErrorMsg = error;
                }
                ReportOutputSignal(printResult);
            }
            catch { }
        }

        /// <summary>
        /// 机器错误信息处理
        /// </summary>
        /// <returns>处理成功返回为 true, 否则为false. </returns>
        private bool DevCheckErrMsg(bool blnRuning)
        {
            // Returns true on the first flag found set. Unlike DoPrint's pre-checks, this also
            // tests RibBreak and does not treat Prting as an error, since it runs while printing.
            if (_TP76ptFlag.FSTA_REG.CoverOpen)
            {

                SetMsg(String.Empty, Language.Equals("zh-CN") ? "上盖异常打开" : "Cover is open");
                return true;
            }
            if (_TP76ptFlag.FSTA_REG.MatIn)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "测不到打印材料" : "No media");
                return true;
            }
            if (_TP76ptFlag.FSTA_REG.RibEnd)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "光电检测不到色带" : "Cannot find ribbon");
                return true;
            }
            if (_TP76ptFlag.FSTA_REG.RibBreak)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "色带出错" : "Ribbon error");
                return true;
            }
            if (_TP76ptFlag.MSTA_REG.RibRdErr)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "色带出错" : "Ribbon error");
                return true;
            }
            if (_TP76ptFlag.MSTA_REG.RibEnd)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "色带用完" : "End of ribbon");
                return true;
            }
            if (_TP76ptFlag.MSTA_REG.LabEnd)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "贴纸用完" : "End of label");
                return true;
            }
            if (_TP76ptFlag.MSTA_REG.LabRdErr)
            {
                SetMsg(String.Empty, Language.Equals("zh-CN") ? "贴纸出错" : "Label error");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Polls status up to 20 times at 500 ms intervals, about 10 s, and succeeds when
        /// MSTA_REG.Ok is set. A failed query, cancellation or timeout returns false. Ok is tested
        /// before the cancel flag, so an Ok status wins on that poll.
        /// </summary>
        private bool WaitComOk()
        {
            for (int i = 20; i > 0; --i)
            {
                System.Threading.Thread.Sleep(500);
                if (!SendCmd(CMD_INQUIRY_STA, 0)) return false;
                if (_TP76ptFlag.MSTA_REG.Ok) return true;
                if (_bCancelled) return false;
            }
            return false;
        }

        /// <summary>
        /// Sends CMD_STOP_PRINT only if the device reports Prting, then polls up to 50 times at 120
        /// ms, about 6 s. Returns true when a device error is found or printing stops. Returns
        /// false if the device was not printing, a command failed or the wait timed out.
        /// </summary>
        private bool StopPrint()
        {
            if (!SendCmd(CMD_INQUIRY_STA, 0))
            {
                return false;
            }
            if (_TP76ptFlag.FSTA_REG.Prting)
            {
                if (!SendCmd(CMD_STOP_PRINT, 0))
                {
                    return false;
                }

                for (int i = 0; i < 50; ++i)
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

                    if (!_TP76ptFlag.FSTA_REG.Prting)
                    {
                        SetMsg(Language.Equals("zh-CN") ? "打印被终止！" : "Printing was suspended", String.Empty);
                        return true;
                    }
                }
            }
            return false;
        }

        private bool FinishedPrint()
        {
            //-----------------------
            // 结束打印
            //-----------------------
            if (!SendCmd(CMD_FINISH_PRINT, 0))
            {
                return false;
            }
            // The first test uses the flags from the FINISH command's own answer. After that it
            // polls every 500 ms, up to 50 times or about 25 s, until Ok is set and Prting is
            // clear.
            for (int i = 0; !_TP76ptFlag.FSTA_REG.Ok || _TP76ptFlag.FSTA_REG.Prting; i++)//运行状态是RUNNING 且未成功完成任务
            {
                if (i >= 50)//超无法退出时强制退出
                {
                    break;
                }
                Thread.Sleep(500);
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                {
                    return false;
                }
                
            }
            // Success depends only on Prting being clear, so a timeout with Ok still unset still
            // returns true if Prting is clear.
            if (!_TP76ptFlag.FSTA_REG.Prting)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Resets the device only when status is not Ok or HeadPush is set, then polls up to 10
        /// times at 500 ms, about 5 s. Returns true if no reset was needed or the state cleared in
        /// time.
        /// </summary>
        private bool Reposition()
        {
            //-----------------------
            //  复位
            //-----------------------
            if (!SendCmd(CMD_INQUIRY_STA, 0))
            {
                return false;
            }
            if (!_TP76ptFlag.FSTA_REG.Ok || _TP76ptFlag.FSTA_REG.HeadPush)
            {
                if (!SendCmd(CMD_RESET_PRINT, 0))
                {
                    return false;
                }

                int i;
                for (i = 0; !_TP76ptFlag.FSTA_REG.Ok || _TP76ptFlag.FSTA_REG.HeadPush; i++)
                {
                    if (i >= 10)
                    {
                        break;
                    }

                    System.Threading.Thread.Sleep(500);
                    if (!SendCmd(CMD_INQUIRY_STA, 0))
                    {
                        return false;
                    }
                }
                // i reaches 10 only when the loop stopped on its limit with the condition still
                // true.
                if (i >= 10)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only sets the flag. The job stops at the next check in DoPrint, PrintImage or WaitComOk.
        /// Because AddPrintTask blocks, this has to be called from another thread or from an
        /// OutputSignalReport handler. Always returns true.
        /// </summary>
        public bool CancelPrint()
        {
            _bCancelled = true;
            return true;
        }


    }
}
