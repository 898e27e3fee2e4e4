/*
 * Drives a USB thermal label printer through one print job. AddPrintTask expands the bitmaps by
 * copy count into a page queue and calls DoPrint. DoPrint opens the device by path and, depending
 * on the product ID, either streams each page as column packets or hands off to TP86ADoPrint,
 * which builds every packet first and sends them LZMA-compressed in merged groups. Every device
 * exchange goes through SendCmd, which refreshes the shared status flags in _P76ptFlag from the
 * answer bytes; the polling loops then read those flags. Progress and errors go out through SetMsg
 * into the shared printResult and the OutputSignalReport event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Vellevia.TP.SDK;
using SevenZip.Compression.LZMA;
using Vellevia.TP.SDK.Utils;

namespace Vellevia.UsbDev
{
    /// <summary>
    /// Holds per-job state in fields (column cursors, packet list, last device answer), so one
    /// instance runs one job at a time. AddPrintTask blocks its caller until the job ends.
    /// printResult is a single object changed in place and handed to every report, so handlers
    /// always see its latest values rather than a snapshot.
    /// </summary>
    public class frmLibUsbPrintCrt
    {
        //打印结果
        public PrintResult printResult = new PrintResult()
        {
            DevPrintedPageCount = 0,
            ErrorMsg = string.Empty,
            PrintDes = string.Empty,
            PrintPageTotalCount = 0,
            State = DeviceState.Waiting,
        };

        internal const byte CMDUSB_SET_MAT = 0x1A;     // 设置打印材料类型

        #region TH76
        /// <summary>
        /// Command codes are public mutable bytes rather than constants, and TP86ADoPrint assigns
        /// several of them again at the start of each TP86 job. Some share a code: 0x11 for status
        /// inquiry and finish, 0x14 for stop and reset, and 0x19 for ribbon check and material
        /// return.
        /// </summary>
        public byte CMD_BUF_FULL = 0x10;            //判满
        public byte CMD_INQUIRY_STA = 0x11;         //查询状态
        public byte CMD_STATR_PRINT = 0x13;         //启动打印			
        public byte CMD_FINISH_PRINT = 0x11;        //结束打印			
        public byte CMD_STOP_PRINT = 0x14;          //废止打印			
        public byte CMD_CHECK_DEVICE = 0x12;        //检查设备			
        public byte CMD_CHECK_RIB = 0x19;           //检测色带			
        public byte CMD_RESET_PRINT = 0x14;         //复位设备			
        public byte CMD_RD_DEV_NAME = 0x16;         //读取设备名称		
        public byte CMD_STRD_MAT = 0x18;            //设置材料类型		
        public byte CMD_RETURN_MAT = 0x19;          //退回材料			
        public byte CMD_RD_DEV_USED = 0x1A;         //读设备使用时间		
        public byte CMD_RD_LAB_USED = 0x1C;         //读材料使用统计		
        public byte CMD_RD_RIB_USED = 0x1E;         //读色带使用统计		
        public byte CMD_RD_LAB_DPI = 0x22;          //读标签行分辨率		
        public byte CMD_RD_USER_INF = 0x58;         //读用于客户信息		
        public byte CMD_CLR_USER_INF = 0x59;        //清除用户信息		
        public byte CMD_RD_TIMESTAMP = 0xB1;        //读设备日期时间		
        public byte CMD_SET_TIMESTAMP = 0xB0;       //设置设备日期时间	
        public byte CMD_MAT_AUTHEN_RESULT = 0xB6;   //打印材料认证结果	
        public byte CMD_READ_FIRMWARE_REV = 0xC5;   //读取固件版本号		
        public byte CMD_NEXTFRM_FIRMWARE_BULK = 0xC6; //更新固件			
        #region 清理打印头命令
        public byte CMD_READ_REV = 0x17;            //2016-06-06 读取固件版本号(TH86)    
        public byte CMD_READ_FWVER = 0xC5;          //2016-06-06读取固件版本号指令（TH86）
        public byte CMD_Server_AuthenRequst = 0xD5; //请求认证
        public byte CMD_Server_AuthenACK = 0xD6;    //认证回应
        public byte CMD_RETURN_UUID = 0xD7;         //监狱项目返回物品UUID
        #endregion
        #endregion

        /// <summary>
        /// Marks "no open device". hdev starts at this value, and DoPrint compares against it both
        /// before reopening and after OpenByPath.
        /// </summary>
        private const int INVALID_HANDLE_VALUE = (-1);
        private string PAUSE = "终止打印";
        /// <summary>
        /// Nothing shown changes this value. Every message pair picks the Chinese text when it
        /// equals "zh-CN" and the English text otherwise.
        /// </summary>
        private string Language = "zh-CN";

        /// <summary>
        /// Set by CancelPrint and cleared by DoPrint when a job starts. The waiting and transfer
        /// loops poll it, so a cancellation takes effect at their next check.
        /// </summary>
        private bool _bCancelled;
        /// <summary>
        /// Only StopPrint reads state and error, passing them to SetMsg. While they hold empty
        /// strings, SetMsg leaves printResult unchanged and only reports it again.
        /// </summary>
        private string state = "";
        private string error = "";
        /// <summary>
        /// Holds the handle from HidUsbCtrlFunc.OpenByPath. DoPrint opens it for each job, and
        /// AddPrintTask closes it once DoPrint returns.
        /// </summary>
        private IntPtr hdev = (IntPtr)INVALID_HANDLE_VALUE;
        /// <summary>
        /// Decoded device status. SendCmd refreshes it from _btAnswer after each successful vendor
        /// request, and every status test in this class reads the most recent refresh.
        /// </summary>
        private P76_PRINTER_FLAG _P76ptFlag = new P76_PRINTER_FLAG();
        /// <summary>
        /// Receives the page canvas built by InitImageData. Transfer and TP86AGenerateBufferList
        /// pull column bytes from it through GetBytes.
        /// </summary>
        private ImgConverter _imgCnvt = new ImgConverter();

        /// <summary>
        /// True only between the bulk write and the following buffer-full command in Transfer.
        /// While it is set, SendCmd turns away every other command.
        /// </summary>
        private bool isTransferdata = false;
        /// <summary>
        /// InitImageData resets these column counters. Transfer then advances the index and lowers
        /// the left count by the same amount per packet, and PrintImage stops once the index equals
        /// the total.
        /// </summary>
        private int _nCurrentColumnIndex;//当前打印到的列索引
        private int _nColumnLeftCount;//剩余未打印列
        private int _nColumnTotalCount;//列总数
        /// <summary>
        /// Holds the printed-page count reported by the device. It is compared with
        /// _nPrintPageTotalCount to decide between "completed" and "suspended".
        /// </summary>
        private int _nDevPrintedPageCount;
        private int _nPrintPageTotalCount;//总印张数

        /// <summary>
        /// Answer buffer for every vendor request. Besides the status flags, the two print paths
        /// read DPI words straight from it after CMD_RD_LAB_DPI.
        /// </summary>
        byte[] _btAnswer = new byte[8];
        /// <summary>
        /// Size limit for compressed TP86 transfers. TP86ADoPrint sets it to BufLength, and a merge
        /// that compresses larger than this is retried with one packet fewer.
        /// </summary>
        private int _bufLength = 40000;//数据传输长度

        /// <summary>
        /// Size of one packet including its 14-byte header. Transfer derives how many columns fit
        /// in a packet from this value.
        /// </summary>
        const int BufLength = 4096;
        /// <summary>
        /// Packet scratch array. Transfer reuses it for each packet, while TP86AGenerateBufferList
        /// allocates a new one per packet because every packet stays in bufferList until it is
        /// sent.
        /// </summary>
        byte[] _btBuf = new byte[BufLength];


        #region TP76-89x
        /// <summary>
        /// Number of packets built for the whole TP86 job. The send loop runs until
        /// bufferTransferCount reaches this value.
        /// </summary>
        private int bufferTotalCount = 0;//总包数
        private int bufferTransferCount = 0;//传输包数目
        private int bufferCountImage = 0;//当前图片打印列数
        /// <summary>
        /// Uncompressed packets waiting to be sent, in print order. Sent packets are removed from
        /// the front, so index 0 is always the next one to go.
        /// </summary>
        private List<byte[]> bufferList = new List<byte[]>();
        /// <summary>
        /// Upper bound on how many packets are merged into one compressed transfer. It is reset to
        /// 8 at the start of each TP86 job.
        /// </summary>
        private int bufferMAXCount = 8;
        private int _nColumnTotalCnt;//TP86列数
        #endregion

        /// <summary>
        /// 硬件路径
        /// </summary>
        public string DevPath { get; set; } = "";
        /// <summary>
        /// 待打印图像
        /// </summary>
        List<Bitmap> PrintImages { get; set; } = new List<Bitmap>();
        /// <summary>
        /// 待打印图像高度
        /// </summary>
        List<float> PageLengths { get; set; } = new List<float>();
        /// <summary>
        /// 打印设置
        /// </summary>
        PrintSetting PrintSetting { get; set; } = new PrintSetting();

        /// <summary>
        /// Handlers receive the shared printResult each time SetMsg runs.
        /// </summary>
        public delegate void OutputSignalReportHandle(PrintResult outputSignal);
        // 报告打印状态
        public event OutputSignalReportHandle OutputSignalReport;


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="devicePath">设备路径</param>
        public frmLibUsbPrintCrt(string devicePath)
        {
            // Only stores the path; the device is first opened in DoPrint.
            DevPath = devicePath;
        }

        /// <summary>
        /// 添加打印任务
        /// </summary>
        /// <param name="bitmaps"></param>
        /// <param name="pageLengths"></param>
        /// <param name="printSetting"></param>
        /// <returns></returns>
        public void AddPrintTask(List<Bitmap> bitmaps, List<float> pageLengths, PrintSetting printSetting)
        {
            // Replaces any earlier job: both queues are cleared before being refilled. PageLengths
            // is filled in step with PrintImages, so index i of each list describes the same page.
            // The two input lists are expected to have equal length.
            PrintSetting = printSetting;
            GC.Collect();
            PageLengths.Clear();
            PrintImages.Clear();
            // Collated order repeats the whole set Copy times, so pages A,B with Copy 2 give
            // A,B,A,B. The other branch repeats each page in place, giving A,A,B,B. A Copy of 0
            // leaves the queue empty, and DoPrint then reports no print data.
            if (PrintSetting.OneByOne)//逐张打印
            {
                for (int j = 0; j < PrintSetting.Copy; j++)
                {
                    PrintImages.AddRange(bitmaps);
                    PageLengths.AddRange(pageLengths);
                }
            }
            else
            {
                for (int i = 0; i < bitmaps.Count; i++)
                {
                    for (int j = 0; j < PrintSetting.Copy; j++)
                    {
                        PrintImages.Add(bitmaps[i]);
                        PageLengths.Add(pageLengths[i]);
                    }
                }
            }
            // Clears the previous error before the run. The state stays Printting until DoPrint
            // returns, whatever the outcome.
            printResult.ErrorMsg = string.Empty;
            printResult.State = Vellevia.TP.SDK.DeviceState.Printting;
            // The boolean result is not kept. Callers learn the outcome only from printResult and
            // the reported messages.
            DoPrint();
            // Closes the handle DoPrint opened, including after DoPrint's early failure returns.
            HidUsbCtrlFunc.CloseDev(ref hdev);
            printResult.State = Vellevia.TP.SDK.DeviceState.Waiting;
        }


        /// <summary>
        /// 报告输出
        /// </summary>
        /// <param name="result"></param>
        public void ReportOutputSignal(PrintResult result)
        {
            // Handlers run synchronously on the printing thread. An exception thrown by a handler
            // propagates here, and SetMsg then swallows it.
            if (OutputSignalReport != null)
            {
                OutputSignalReport(result);
            }
        }

        /// <summary>
        /// 取消打印
        /// </summary>
        /// <returns></returns>
        public bool CancelPrint()
        {
            // Only raises the flag that the loops poll, so it has an effect only when called from
            // another thread while AddPrintTask is running. DoPrint clears the flag at job start,
            // which discards a cancel made before the job. The method returns true whether or not
            // a job is active.
            _bCancelled = true;
            return true;
        }


        /// <summary>
        /// 发送指令
        /// </summary>
        /// <param name="wIndex">指令</param>
        /// <param name="wValue">值</param>
        /// <returns></returns>
        public bool SendCmd(short wIndex, ushort wValue)
        {
            // While a bulk write is in progress, only the buffer-full command gets through. The
            // refusal is reported as a description, not as an error, and returns false.
            if (isTransferdata && wIndex != CMD_BUF_FULL)
            {
                SetMsg(Language.Equals("zh-CN") ? "设备忙，稍后再试" : "Printer is busy ,Try again later", string.Empty);
                return false;
            }
            // Any positive return counts as success. When the request fails, the status flags are
            // not refreshed and keep the previous answer's values.
            if (HidUsbCtrlFunc.VendorReq(hdev, (byte)wIndex, wValue, _btAnswer, 200) > 0)
            {
                _P76ptFlag.Refresh(_btAnswer);
                // The page counter is copied only on a status inquiry while the printer reports
                // printing. Answers to other commands are also decoded by Refresh, but they do not
                // overwrite the count.
                if (_P76ptFlag.FSTA_REG.PrtSta && wIndex == CMD_INQUIRY_STA)
                {
                    _nDevPrintedPageCount = _P76ptFlag.pPageCnt;
                    printResult.DevPrintedPageCount = _nDevPrintedPageCount;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// 打印
        /// </summary>
        /// <returns></returns>
        private bool DoPrint()
        {
            //1.打开USB
            if (hdev != (IntPtr)INVALID_HANDLE_VALUE)
            {
                // Closes a handle still held from an earlier run before reopening, so each job
                // starts on a fresh handle.
                HidUsbCtrlFunc.CloseDev(hdev);
                hdev = (IntPtr)INVALID_HANDLE_VALUE;
            }

            // Opens the device by the stored path. A failure is reported as an error message, and
            // DoPrint returns false.
            hdev = HidUsbCtrlFunc.OpenByPath(DevPath);
            if (hdev == (IntPtr)INVALID_HANDLE_VALUE)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "无可用设备！" : "No printer available");
                return false;
            }

            //2.判断图像是否存在
            if (PrintImages.Count <= 0)
            {
                // An empty queue, for example from Copy set to 0, is reported only after the
                // device has already been opened.
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "无打印内容！" : "No printer data");
                return false;
            }


            // This is the only place the cancel flag is reset for a job.
            _bCancelled = false;//重置提取
            // The total is fixed here because the streaming loop below removes pages from
            // PrintImages as each one finishes.
            _nPrintPageTotalCount = PrintImages.Count;
            _nDevPrintedPageCount = 0;
            printResult.PrintPageTotalCount = _nPrintPageTotalCount;
            printResult.DevPrintedPageCount = _nDevPrintedPageCount;
            // Makes sure SendCmd is not held in its busy state by a flag left over from a previous
            // job.
            isTransferdata = false;

            // The product ID read from the device path decides the protocol. For IDs that IsTP
            // does not accept, nothing is sent and DoPrint returns true.
            int productID = HidUsbCtrlFunc.GetDevType(DevPath);
            if (HidUsbCtrlFunc.IsTP(productID))
            {
                // These three IDs use the pre-built, compressed packet path. Every other TP ID
                // streams columns page by page below.
                if (productID == 8239 || productID == 8238 || productID == 8326)
                {
                    return TP86ADoPrint();//86
                }
                else
                {
                    SetMsg(Language.Equals("zh-CN") ? "正在检测设备..." : "Detecting the printer...", string.Empty);
                    //3.检测打印设备
                    ushort wValue = (ushort)((PrintSetting.MaterialCode << 8) + PrintSetting.CutType);
                    // The check command only starts the device check. WaitComOk then polls for up
                    // to about ten seconds (20 × 500 ms) for the command-executing flag to clear,
                    // and DevCheckErrMsg turns any raised fault flag into an error message.
                    if (!SendCmd(CMD_CHECK_DEVICE, wValue))
                    {
                        SetMsg(string.Empty, Language.Equals("zh-CN") ? "检测设备失败" : "Failed to detect printer");
                        return false;
                    }
                    //4.判断回复
                    if (!WaitComOk())
                    {
                        SetMsg(string.Empty, Language.Equals("zh-CN") ? "检测设备超时" : "Detect printer overtime");
                        return false;
                    }
                    //5.判断错误信息
                    if (DevCheckErrMsg(false))
                    {
                        return false;
                    }
                    //6.取得设备实际分辨率
                    SendCmd(CMD_RD_LAB_DPI, 0);
                    // The answer holds little-endian DPI words in hundredths, chosen by material
                    // group: bytes 2–3 for the first group, bytes 0–1 for the second and bytes 4–5
                    // for the third. For example, bytes 0x9C,0x04 give 1180, which becomes 11.8.
                    if (PrintSetting.MaterialCode <= (byte)Material.热敏白色连续纸)
                    {
                        ushort dpi = (ushort)(_btAnswer[2] + (_btAnswer[3] << 8));
                        PrintSetting.DPI = dpi / 100f;
                    }
                    else if (PrintSetting.MaterialCode <= (byte)Material.热敏黄色不干胶)
                    {
                        ushort dpi = (ushort)(_btAnswer[0] + (_btAnswer[1] << 8));
                        PrintSetting.DPI = dpi / 100f;
                    }
                    else if (PrintSetting.MaterialCode <= (byte)Material.热敏粉色PVC不干胶)
                    {
                        ushort dpi = (ushort)(_btAnswer[4] + (_btAnswer[5] << 8));
                        PrintSetting.DPI = dpi / 100f;
                    }
                    else if (PrintSetting.MaterialCode == (byte)Material.热敏银色PET不干胶)
                    {
                        // The material compared by equality here uses the fixed value 11.606
                        // instead of a device reading. Any code above it defaults to 11.8.
                        PrintSetting.DPI = 11.606f;
                    }
                    else
                    {
                        PrintSetting.DPI = 11.8f;
                    }

                    // Any reading outside 11.0–12.8 falls back to 11.8, including a zero word.
                    if (PrintSetting.DPI < 11.0f || PrintSetting.DPI > 12.8f)
                    {
                        PrintSetting.DPI = 11.8f;
                    }

                    //7.设置打印浓度
                    wValue = (ushort)(PrintSetting.Deepness << 8);

                    //8.启动打印
                    StopPrint();//关闭上一次打印
                    // Density goes in the high byte of the start command's value; Deepness 5 gives
                    // 0x0500. StopPrint, run just before this, aborts any job the device is still
                    // printing, and only sends a status inquiry when the device is idle.
                    SetMsg(Language.Equals("zh-CN") ? "启动打印..." : "Start printing...", string.Empty);
                    if (!SendCmd(CMD_STATR_PRINT, wValue))
                    {
                        SetMsg(string.Empty, Language.Equals("zh-CN") ? "启动打印失败" : "Failed to start printing");
                        return false;
                    }
                    // Start is confirmed by the printing flag turning on, again within 20 polls
                    // 500 ms apart.
                    if (!WaitRun())
                    {
                        if (_bCancelled)
                        {
                            StopPrint();
                            SetMsg(Language.Equals("zh-CN") ? "打印被终止！" : "Printing was suspended", string.Empty);
                            return false;
                        }
                        SetMsg(string.Empty, _bCancelled ? (Language.Equals("zh-CN") ? "启动打印命令超时！" : "Printing was suspended") : (Language.Equals("zh-CN") ? "启动打印命令超时" : "Start printing overtime"));
                        return false;
                    }

                    #region 开始打印
                    // nImageIndex stays 0 throughout. Each finished page is removed from the front
                    // of both lists, so the loop always prints the head page until the queue is
                    // empty.
                    int nImageIndex = 0;
                    while (PrintImages.Count > 0)
                    {
                        if (!PrintImage(PrintImages[nImageIndex], PageLengths[nImageIndex]) || _bCancelled)
                        {
                            if (_bCancelled)
                            {
                                StopPrint();
                                SetMsg(Language.Equals("zh-CN") ? "打印被终止！" : "Printing was suspended", string.Empty);
                                return false;
                            }
                            return false;
                        }
                        else
                        {
                            // Removal must happen only after PrintImage returns. Transfer marks
                            // the print-end bit when at most one page is left in the queue, and
                            // that test relies on finished pages already being gone.
                            PrintImages.RemoveAt(nImageIndex);
                            PageLengths.RemoveAt(nImageIndex);
                        }
                    }
                    #endregion

                    #region 等待打印完成
                    // After the last packet, the loop polls with no delay until the printing flag
                    // clears. Cancellation is honoured only while the flag is still set.
                    while (true)
                    {
                        if (!SendCmd(CMD_INQUIRY_STA, 0))
                        {
                            SetMsg(string.Empty, Language.Equals("zh-CN") ? "状态查询命令失败!" : "Failed to check!"); return false;
                        }
                        //查询打印机状态,并返回相关错误信息
                        if (DevCheckErrMsg(true))
                        {
                            return false;
                        }

                        // The final count comes from the last status answer, including the answer
                        // whose cleared printing flag ends the loop.
                        _nDevPrintedPageCount = _P76ptFlag.pPageCnt;
                        printResult.DevPrintedPageCount = _nDevPrintedPageCount;
                        SetMsg(Language.Equals("zh-CN") ? "打印中..." : "Printing...", string.Empty);

                        if (_P76ptFlag.FSTA_REG.PrtSta)
                        {
                            if (_bCancelled)
                            {
                                StopPrint();
                                SetMsg(Language.Equals("zh-CN") ? "打印被终止！" : "Printing was suspended", string.Empty);
                                return false;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    #endregion

                    // A device count short of the queued total, for example 3 of 4 pages, is
                    // reported as suspended and returns false.
                    if (_nDevPrintedPageCount >= _nPrintPageTotalCount)
                    {
                        SetMsg(Language.Equals("zh-CN") ? "打印已完成" : "Printing completed", string.Empty);
                        return true;
                    }
                    else
                    {
                        SetMsg(Language.Equals("zh-CN") ? "打印被终止！" : "Printing was suspended", string.Empty);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 打印图像
        /// </summary>
        /// <param name="printImg"></param>
        /// <param name="pageLength"></param>
        /// <returns></returns>
        private bool PrintImage(Bitmap printImg, float pageLength)
        {
            // Renders the page into the converter and resets the column cursors that this loop and
            // Transfer share.
            InitImageData(printImg, pageLength);
            //循环传送数据
            while (true)
            {
                // Each pass sleeps 20 ms, polls status and raises any fault. It sends one packet
                // only when the device buffer is not full; when the buffer is full, the pass just
                // polls again.
                Thread.Sleep(20);
                if (_bCancelled)
                {
                    return false;
                }
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                {
                    SetMsg(string.Empty, Language.Equals("zh-CN") ? "状态查询命令失败!" : "Failed to check!");
                    return false;
                }
                //查询打印机状态,并返回相关错误信息
                if (DevCheckErrMsg(true))
                {
                    return false;
                }

                if (_P76ptFlag.FSTA_REG.PrtSta)
                {
                    SetMsg(Language.Equals("zh-CN") ? "打印中..." : "Printing...", string.Empty);
                }

                // The exit test runs before the buffer test, so once the final packet has gone, no
                // further empty packet is sent.
                if (_nCurrentColumnIndex == _nColumnTotalCount)//所有列已传送完毕
                {
                    break;
                }
                else
                {
                    if (!_P76ptFlag.MSTA_REG.BufFull)
                    {
                        if (_bCancelled)
                        {
                            return false;
                        }
                        //向打印机传送数据
                        if (Transfer() != 1)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 初始化图像数据
        /// </summary>
        /// <param name="bmpPrint"></param>
        /// <param name="pageLength"></param>
        private void InitImageData(Bitmap bmpPrint, float pageLength)
        {
            GC.Collect();
            SetMsg(Language.Equals("zh-CN") ? "正在收集图像数据... ..." : "Collecting data... ...", string.Empty);
            // Columns run along the page length; for example, pageLength 50 at DPI 11.8 gives 590
            // + 0.5, truncated to 590 columns. The canvas is that many columns wide and
            // MaxDotValue pixels high.
            _nColumnTotalCount = (int)(pageLength * PrintSetting.DPI + 0.5f);//计算实际需要打印的列数
            _nColumnLeftCount = _nColumnTotalCount;
            _nCurrentColumnIndex = 0;
            Bitmap bmp = new Bitmap(_nColumnTotalCount, PrintSetting.MaxDotValue, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            Graphics g = Graphics.FromImage(bmp);//调整位置
            // Clearing the canvas to white keeps every area around the drawn image white.
            g.Clear(Color.White);//整张图片为白色
            // Centres the image along the canvas width, rounds, then adds OffsetH. For example, a
            // 590-wide canvas and a 500-wide image give 45 with no offset.
            int ptrPrintW = (int)((bmp.Width - bmpPrint.Width) / 2f + 0.5f + PrintSetting.OffsetH);
            // This bottom-aligned value is overwritten in both branches below.
            int ptrPrintH = bmp.Height - bmpPrint.Height;
            if (PrintSetting.MaterialCode == (byte)Material.热敏银色PET不干胶)
            {
                // The band chain below assigns percent in every case, so the extra shift depends
                // only on the integer part of MaterialHeightmm: up to 4 gives 44, 5–9 gives 16,
                // 10–11 gives 6, and anything larger gives 0.
                int percent = PrintSetting.MaxDotValue - (int)(PrintSetting.MaterialHeightmm * PrintSetting.DPI + 0.5f);
                if ((int)PrintSetting.MaterialHeightmm <= 4)
                {
                    percent = 44;
                }
                else if ((int)PrintSetting.MaterialHeightmm > 4 && (int)PrintSetting.MaterialHeightmm <= 9)
                {
                    percent = 16;
                }
                else if ((int)PrintSetting.MaterialHeightmm > 9 && (int)PrintSetting.MaterialHeightmm < 12)//10到12mm
                        {
                    percent = 6;
                }
                else
                {
                    percent = 0;
                }
                // The image is centred vertically, then shifted by OffsetV plus the band value.
                // For example, a 144-high canvas, a 100-high image and height 6 give 22 + OffsetV
                // + 16.
                ptrPrintH = (bmp.Height - bmpPrint.Height) / 2 + PrintSetting.OffsetV + percent;
            }
            else
            {
                // Other materials are centred vertically, moved 12 pixels toward the top for
                // material codes 7, 8 and 9, then shifted by OffsetV. The integer halving happens
                // before the 0.5 is added.
                ptrPrintH = (int)((bmp.Height - bmpPrint.Height) / 2 + (PrintSetting.MaterialCode == 7 || PrintSetting.MaterialCode == 8 || PrintSetting.MaterialCode == 9 ? -12 : 0) + 0.5f + PrintSetting.OffsetV);
            }
            // Draws at the source's own pixel size, so nothing is scaled. Any part that falls
            // outside the canvas is clipped.
            g.DrawImage(bmpPrint, new RectangleF(ptrPrintW, ptrPrintH, bmpPrint.Width, bmpPrint.Height), new RectangleF(0, 0, bmpPrint.Width, bmpPrint.Height), GraphicsUnit.Pixel);
            g.Dispose();
            // The canvas is disposed right after this call, so later GetBytes calls rely on what
            // SetImg kept from it.
            _imgCnvt.SetImg(bmp);
            bmp.Dispose();
            GC.Collect(0);
        }
        /// <summary>
        /// 传输数据
        /// </summary>
        /// <returns>1:成功；2：失败</returns>
        private int Transfer()
        {
            // Builds one packet in _btBuf, announces it with command 0x5A and the byte count,
            // bulk-writes it, then sends the buffer-full command. Returns 1 on success and 2 on
            // any failure.
            lock (this)
            {
                SetMsg(Language.Equals("zh-CN") ? "正在传输数据..." : "Data transfering ...", string.Empty);
                // Packet layout: bytes 0–1 checksum, 2–3 page flags, 4–5 column count
                // (little-endian), 6 bytes per column, 8–13 fixed header values, and pixel data
                // from byte 14.
                int nDataOffset = 14;//数据偏移位
                // With MaxDotValue 144 this is 18 bytes per column, which gives (4096 − 14) / 18 =
                // 226 columns per packet.
                int nBytesPerColumn = PrintSetting.MaxDotValue / 8;//单位列字节数
                _btBuf.Initialize();
                PAGE_REG_BITS data = new PAGE_REG_BITS();
                // The page-start bit goes only on the first packet of a page, because
                // InitImageData resets the column index for each page.
                if (_nCurrentColumnIndex == 0)
                {
                    data.PageSt = 1;
                }
                data.Nodu = PrintSetting.Deepness;
                // Maps the three material groups to 0, 6 and 7, and every code above them to 8,
                // using the same thresholds as the DPI selection.
                data.Mat = PrintSetting.MaterialCode <= (byte)Material.热敏白色连续纸 ? 0 : (PrintSetting.MaterialCode <= (byte)Material.热敏黄色不干胶 ? 6 : (PrintSetting.MaterialCode <= (byte)Material.热敏粉色PVC不干胶 ? 7 : 8));
                data.Cut = PrintSetting.CutType;
                int nColumnPerTime = (BufLength - nDataOffset) / nBytesPerColumn;//每次传送的列数
                // Sends full packets while more columns remain than fit in one. The remainder,
                // which can be an entire short page, goes as the last packet with page-end set.
                // For example, 590 columns at 226 per packet go as 226, 226, then 138.
                if (_nColumnLeftCount > nColumnPerTime)//本包传送的列数
                {
                    _nColumnLeftCount -= nColumnPerTime;
                    _btBuf[4] = (byte)nColumnPerTime;
                    _btBuf[5] = (byte)(nColumnPerTime >> 8);
                    byte[] columnData = _imgCnvt.GetBytes(240, _nCurrentColumnIndex, nColumnPerTime);
                    Array.Copy(columnData, 0, _btBuf, nDataOffset, columnData.Length);
                    // nDataOffset advances by the length GetBytes actually returned, so that
                    // length sets how many bytes are sent.
                    nDataOffset += columnData.Length;
                    _nCurrentColumnIndex += nColumnPerTime;
                }
                else
                {
                    data.PageEnd = 1;
                    // The last page is recognised by at most one page remaining in the queue,
                    // because DoPrint removes each page only after it completes.
                    if (PrintImages.Count <= 1) data.PrtEnd = 1;
                    _btBuf[4] = (byte)_nColumnLeftCount;
                    _btBuf[5] = (byte)(_nColumnLeftCount >> 8);
                    byte[] columnData = _imgCnvt.GetBytes(240, _nCurrentColumnIndex, _nColumnLeftCount);
                    Array.Copy(columnData, 0, _btBuf, nDataOffset, columnData.Length);
                    nDataOffset += columnData.Length;
                    _nCurrentColumnIndex += _nColumnLeftCount;
                }
                // Only the first two bytes of the page-flag conversion are placed in the header.
                Array.Copy(data.ToBtyeArray(), 0, _btBuf, 2, 2);
                _btBuf[6] = (byte)nBytesPerColumn;
                _btBuf[8] = 1;
                _btBuf[9] = 0;
                _btBuf[10] = 1;
                _btBuf[11] = 0;
                _btBuf[12] = 0;
                _btBuf[13] = 0;
                //为数据包赋值
                UInt16 usLenCalc14 = _btBuf[5];
                // The declared length is columns × bytes per column + 14; for example, 226 × 18 +
                // 14 = 4082. The arithmetic is 16-bit and wraps above 65535.
                usLenCalc14 <<= 8;
                usLenCalc14 += _btBuf[4];
                usLenCalc14 *= _btBuf[6];
                usLenCalc14 += 14;//计算出数据总长度

                // The checksum adds header bytes 2–13 plus the last byte of each full 256-byte
                // block within the declared length. For example, 4082 bytes give 15 blocks, adding
                // bytes 255, 511 and so on up to 3839. The 16-bit sum is stored little-endian in
                // bytes 0–1.
                UInt16 usCheckSum = 0;
                for (int i = 2; i < 14; i++)//前面两个字节不计算											
                {
                    usCheckSum += _btBuf[i];
                }
                UInt16 checkCount = (UInt16)(usLenCalc14 / 256);
                if (checkCount > 0)
                {
                    for (int i = 0; i < checkCount; i++)
                    {
                        usCheckSum += _btBuf[(i + 1) * 256 - 1];
                    }
                }
                _btBuf[0] = (byte)usCheckSum;
                _btBuf[1] = (byte)(usCheckSum >> 8);
                //发送指令
                byte[] btReturnData;
                // Only the filled prefix of the buffer is sent. The announced value and the
                // bulk-write length are both nDataOffset.
                ushort value = (ushort)nDataOffset;//传送字节数
                btReturnData = new byte[nDataOffset];
                Array.Copy(_btBuf, 0, btReturnData, 0, value);

                // The announce command is sent before isTransferdata is set, so SendCmd lets it
                // through.
                if (!SendCmd(0X5A, (ushort)nDataOffset))
                {
                    SetMsg(string.Empty, Language.Equals("zh-CN") ? "传输数据错误" : "Data transfering error");
                    return 2;
                }
                //传送数据
                isTransferdata = true;
                // Only a negative result counts as a write failure here, whereas TP86ATransfer
                // also treats zero as failure.
                if (HidUsbCtrlFunc.BulkWrite(hdev, btReturnData, value, 500) < 0)
                {
                    isTransferdata = false;
                    SetMsg(string.Empty, Language.Equals("zh-CN") ? "批量写错误!" : "Write error!");
                    return 2;
                }
                //判断打印
                if (!SendCmd(CMD_BUF_FULL, 0))
                {
                    isTransferdata = false;
                    SetMsg(string.Empty, Language.Equals("zh-CN") ? "传输数据错误" : "Data transfering error");
                    return 2;
                }
                // The busy flag is cleared on every exit after the bulk write, so status polls are
                // accepted again. The page count is taken from flags refreshed by the buffer-full
                // answer.
                isTransferdata = false;
                _nDevPrintedPageCount = _P76ptFlag.pPageCnt;
                printResult.DevPrintedPageCount = _nDevPrintedPageCount;
                Thread.Sleep(10);
                return 1;
            }
        }

        /// <summary>
        /// 等待命令执行完成
        /// </summary>
        /// <returns></returns>
        private bool WaitComOk()
        {
            // Polls up to 20 times, 500 ms apart (about 10 s), and succeeds when the
            // command-executing flag clears. A failed inquiry or a cancellation ends the wait
            // early with false, and callers report that as a timeout unless they check _bCancelled
            // themselves.
            for (int i = 20; i > 0; i--)
            {
                Thread.Sleep(500);
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                {
                    return false;
                }
                if (!_P76ptFlag.MSTA_REG.ComExeSta)
                {
                    return true;
                }
                else if (_bCancelled)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// 等待打印机开始打印
        /// </summary>
        /// <returns></returns>
        private bool WaitRun()
        {
            // Uses the same timing as WaitComOk but waits for the printing flag to turn on. The
            // TP86 path confirms start with WaitComOk instead.
            for (int i = 20; i > 0; i--)
            {
                Thread.Sleep(500);
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                {
                    return false;
                }
                if (_P76ptFlag.FSTA_REG.PrtSta)
                {
                    return true;
                }
                else if (_bCancelled)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// 终止打印
        /// </summary>
        /// <returns></returns>
        private bool StopPrint()
        {
            // Returns false when the printer was idle, when the abort command or an inquiry fails,
            // or when the printing flag is still set after 50 polls of 120 ms (about 6 s). Returns
            // true once the device stops or reports a fault.
            if (!SendCmd(CMD_INQUIRY_STA, 0))
            {
                return false;
            }

            if (_P76ptFlag.FSTA_REG.PrtSta)
            {
                if (!SendCmd(CMD_STOP_PRINT, 0))//在打印中则废止打印
                {
                    return false;
                }
                for (int i = 0; i < 50; i++)
                {
                    Thread.Sleep(120);
                    if (!SendCmd(CMD_INQUIRY_STA, 0))
                    {
                        return false;
                    }
                    //查询打印机状态,并返回相关错误信息
                    if (DevCheckErrMsg(true))
                    {
                        // A fault raised while stopping counts as stopped. DevCheckErrMsg has
                        // already stored its message, and this call only reports printResult
                        // again.
                        SetMsg(state, error);
                        return true;
                    }
                    else if (!_P76ptFlag.FSTA_REG.PrtSta)//停止打印
                    {
                        SetMsg(Language.Equals("zh-CN") ? "打印被终止！" : "Printing was suspended!", string.Empty);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 检查错误
        /// </summary>
        /// <param name="blnRuning"></param>
        /// <returns></returns>
        private bool DevCheckErrMsg(bool blnRuning)
        {
            // Reports only the first raised flag, in this fixed order from cover open to
            // authentication, so a single call never lists several faults. It returns true after
            // storing that message as ErrorMsg, and false when no listed flag is set.
            if (_P76ptFlag.FSTA_REG.CoverOpen)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "上盖没盖好" : "Cover is open"); return true;
            }
            else if (_P76ptFlag.FSTA_REG.RibEnd)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "光电检测不到色带" : "Cannot find ribbon"); return true;
            }
            else if (_P76ptFlag.FSTA_REG.LabEnd)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "贴纸用完" : "End of label"); return true;
            }
            else if (_P76ptFlag.FSTA_REG.LabRwErr)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "贴纸读取错误" : "Read label error"); return true;
            }
            else if (_P76ptFlag.FSTA_REG.qCutErr)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "切刀出错" : "Cutter error"); return true;
            }
            else if (_P76ptFlag.FSTA_REG.MatOut)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "出口检测不到材料" : "No media"); return true;
            }
            else if (_P76ptFlag.MSTA_REG.RibRdErr)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "色带出错" : "Ribbon error"); return true;
            }
            else if (_P76ptFlag.MSTA_REG.MatIn)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "入口检测不到材料" : "No media"); return true;
            }
            else if (_P76ptFlag.MSTA_REG.LabRdErr)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "贴纸读取错误" : "Read label error"); return true;
            }
            else if (_P76ptFlag.MSTA_REG.RibBreak)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "色带断带" : "Ribbon error"); return true;
            }
            else if (_P76ptFlag.MSTA_REG.RibOver)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "色带用完" : "End of ribbon"); return true;
            }
            else if (_P76ptFlag.MSTA_REG.LabOver)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "贴纸用完" : "End of label"); return true;
            }
            else if (_P76ptFlag.FSTA_REG.NeedAuthen)
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "请联网认证" : "Please connect for authentication"); return true;
            }
            return false;
        }
        /// <summary>
        /// 输出报告
        /// </summary>
        /// <param name="des"></param>
        /// <param name="error"></param>
        private void SetMsg(string des, string error)
        {
            // An empty string leaves its field unchanged, so a progress update keeps the last
            // error and an error keeps the last description. Exceptions from handlers are
            // swallowed, so reporting never interrupts printing.
            try
            {
                if (!string.IsNullOrEmpty(des))
                {
                    printResult.PrintDes = des;
                }
                if (!string.IsNullOrEmpty(error))
                {
                    printResult.ErrorMsg = error;
                }
                ReportOutputSignal(printResult);
            }
            catch
            {
            }
        }

        /// <summary>
        /// TP8.6打印处理
        /// </summary>
        /// <returns></returns>
        private bool TP86ADoPrint()
        {
            //初始化数据
            bufferTotalCount = 0;
            // Resets the packet counters for this job. The command codes reassigned below are the
            // same values the fields start with.
            bufferTransferCount = 0;
            bufferMAXCount = 8;
            bufferCountImage = 0;
            CMD_BUF_FULL = 0x10;
            CMD_INQUIRY_STA = 0x11;
            CMD_STATR_PRINT = 0x13;
            CMD_FINISH_PRINT = 0x11;
            CMD_STOP_PRINT = 0x14;
            CMD_CHECK_DEVICE = 0x12;
            CMD_CHECK_RIB = 0x19;
            CMD_RESET_PRINT = 0x14;


            //取得设备实际分辨率
            SendCmd(CMD_RD_LAB_DPI, 0);
            // Uses the same DPI selection and clamp as the streaming path. After it, the print
            // height is fixed at 144 pixels.
            if (PrintSetting.MaterialCode <= (byte)Material.热敏白色连续纸)
            {
                ushort dpi = (ushort)(_btAnswer[2] + (_btAnswer[3] << 8));
                PrintSetting.DPI = dpi / 100f;
            }
            else if (PrintSetting.MaterialCode <= (byte)Material.热敏黄色不干胶)
            {
                ushort dpi = (ushort)(_btAnswer[0] + (_btAnswer[1] << 8));
                PrintSetting.DPI = dpi / 100f;
            }
            else if (PrintSetting.MaterialCode <= (byte)Material.热敏粉色PVC不干胶)
            {
                ushort dpi = (ushort)(_btAnswer[4] + (_btAnswer[5] << 8));
                PrintSetting.DPI = dpi / 100f;
            }
            else if (PrintSetting.MaterialCode == (byte)Material.热敏银色PET不干胶)
            {
                PrintSetting.DPI = 11.606f;
            }
            else
            {
                PrintSetting.DPI = 11.8f;
            }

            if (PrintSetting.DPI < 11.0f || PrintSetting.DPI > 12.8f)
            {
                PrintSetting.DPI = 11.8f;
            }
            // MaxDotValue must be set before the packet list is generated, because InitImageData
            // sizes every canvas from it.
            PrintSetting.MaxDotValue = 144;


            _bufLength = BufLength;
            _btBuf = new byte[_bufLength];
            // All pages are rendered and cut into packets before the device check. A cancellation
            // during this step leaves a shorter list.
            TP86AGenerateBufferList();//生成传输列表

            //打印设置
            ushort usValue = (ushort)((GetTPMaterialTypeCode() << 8) + PrintSetting.CutType);
            // The check uses the remapped material code from GetTPMaterialTypeCode; for example,
            // material 6 becomes 5.
            if (!SendCmd(CMD_CHECK_DEVICE, usValue))
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "检测设备失败" : "Failed to detect printer");
                return false;
            }
            if (!WaitComOk())
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "检测设备超时" : "Detect printer overtime");
                return false;
            }
            if (DevCheckErrMsg(false))
            {
                return false;
            }
            usValue = (ushort)(PrintSetting.Deepness << 8);
            // Aborts any job the device is still printing before this one starts.
            StopPrint();//关闭上一次打印

            //8.启动打印
            SetMsg(Language.Equals("zh-CN") ? "启动打印..." : "Start printing...", string.Empty);
            if (!SendCmd(CMD_STATR_PRINT, usValue))
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "启动打印失败" : "Failed to start printing");
                return false;
            }
            // Start is confirmed by the command-executing flag clearing, not by the printing flag
            // turning on.
            if (!WaitComOk())
            {
                StopPrint();
                SetMsg(string.Empty, _bCancelled ? (Language.Equals("zh-CN") ? "打印被终止" : "Printing was suspended") : (Language.Equals("zh-CN") ? "启动打印命令超时" : "Start printing overtime"));
                return false;
            }
            ushort speed = 60;

            //传输数据
            while (bufferTransferCount < bufferTotalCount && bufferList.Count > 0)
            {
                // Sends merged packets while any remain. A cancellation stops the device and falls
                // through to the completion wait below instead of returning at once.
                if (_bCancelled)
                {
                    StopPrint();
                    break;
                }
                if (SendCmd(CMD_INQUIRY_STA, 0))
                {
                    if (!_P76ptFlag.MSTA_REG.BufFull)
                    {
                        try
                        {
                            byte[] dataFinal = null;
                            // Merges up to eight pending packets, compresses them together, and
                            // drops one packet from the merge each time the result exceeds
                            // _bufLength. The count is lowered after every compression, so it ends
                            // one below the number actually compressed; the +1 below makes up for
                            // that. Example: 8 packets compress to 5000 bytes, 7 compress to 3900,
                            // and 7 = 6 + 1 are sent. A single packet is sent even if its
                            // compressed form is still too large.
                            int nMergeCount = Math.Min(bufferMAXCount, bufferList.Count);
                            do
                            {
                                bool blnRefresh = false;
                                List<byte> dataSrc2Compress = new List<byte>();
                                for (int i = 0; i < nMergeCount; i++)
                                {
                                    // A null entry makes the pass sleep 10 ms and retry the same
                                    // merge.
                                    if (bufferList[i] == null)//还没准备好数据
                                    {
                                        Thread.Sleep(10);
                                        blnRefresh = true;
                                        break;//跳出for
                                    }
                                    else
                                    {
                                        dataSrc2Compress.AddRange(bufferList[i]);
                                    }
                                }
                                if (!blnRefresh)
                                {
                                    //压缩数据
                                    dataFinal = LzmaCompress(dataSrc2Compress.ToArray());
                                    nMergeCount--;
                                }
                            } while (dataFinal == null || dataFinal.Length > _bufLength && nMergeCount > 0);

                            if (TP86ATransfer(dataFinal, speed) == 1)
                            {
                                // Counts the packets that went into dataFinal and removes exactly
                                // those packets from the front of the list.
                                bufferTransferCount += nMergeCount + 1;
                                bufferList.RemoveRange(0, nMergeCount + 1);
                            }
                            else
                            {
                                return false;
                            }

                        }
                        catch (Exception ex)
                        {
                            // Any exception thrown while merging or sending, for example from
                            // compression, ends the job with its message as the error.
                            SetMsg(string.Empty, ex.Message);
                            return false;
                        }
                        finally
                        {
                            GC.Collect();
                        }
                    }
                    else
                    {
                        // When the buffer is full, a second inquiry after 5 ms checks for faults.
                        // If the printer has stopped printing while packets remain, the job is
                        // treated as suspended.
                        Thread.Sleep(5);
                        if (!SendCmd(CMD_INQUIRY_STA, 0))
                        {
                            SetMsg(string.Empty, Language.Equals("zh-CN") ? "状态查询命令失败" : "Failed to check!"); return false;
                        }
                        //查询打印机状态,并返回相关错误信息
                        if (DevCheckErrMsg(true))
                        {
                            return false;
                        }
                        if (_P76ptFlag.FSTA_REG.PrtSta)
                        {
                            SetMsg(Language.Equals("zh-CN") ? "打印中..." : "Printing...", string.Empty);
                        }
                        else
                        {
                            SetMsg(Language.Equals("zh-CN") ? "打印被终止" : "Printing was suspended", string.Empty); return false;
                        }
                    }
                }
                else
                {
                    SetMsg(string.Empty, Language.Equals("zh-CN") ? "状态查询命令失败" : "Failed to check!"); return false;
                }
            }

            //等待打印完成
            while (true)
            {
                // Mirrors the streaming path's completion wait, but without a cancellation check.
                // It ends only when the printing flag clears, a fault appears or an inquiry fails.
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                {
                    SetMsg(string.Empty, Language.Equals("zh-CN") ? "状态查询命令失败" : "Failed to check"); return false;
                }
                //查询打印机状态,并返回相关错误信息
                if (DevCheckErrMsg(true))
                {
                    return false;
                }
                _nDevPrintedPageCount = _P76ptFlag.pPageCnt;
                printResult.DevPrintedPageCount = _nDevPrintedPageCount;
                if (!_P76ptFlag.FSTA_REG.PrtSta)
                {
                    break;
                }
                else
                {
                    SetMsg(Language.Equals("zh-CN") ? "打印中..." : "Printing...", string.Empty);
                }
            }
            // A page count short of the total returns false without a message, unlike the
            // streaming path.
            if (_nDevPrintedPageCount >= _nPrintPageTotalCount)
            {
                SetMsg(Language.Equals("zh-CN") ? "打印已完成" : "Printing completed", string.Empty);
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// TP8.6生成缓冲区
        /// </summary>
        private void TP86AGenerateBufferList()
        {
            // Renders each queued page in turn and cuts it into packets with the same 14-byte
            // header and checksum rules as Transfer. Each packet gets its own array because the
            // list keeps all of them until they are sent.
            bufferList.Clear();
            bufferTotalCount = 0;
            for (int imgIndx = 0; imgIndx < PrintImages.Count; imgIndx++)
            {
                if (_bCancelled)
                {
                    return;
                }
                InitImageData(PrintImages[imgIndx], PageLengths[imgIndx]);
                // The header's bytes-per-column value comes from the rendered image width, rounded
                // up to whole bytes.
                int maxX = (_imgCnvt.ImageSize.Width + 7) / 8;

                int bufferColumnCount = 0;
                // IsEnabled selects 226 or 909 columns per packet. For example, 590 columns at 226
                // give (590 + 225) / 226 = 3 packets.
                if (HidUsbCtrlFunc.IsEnabled)
                {
                    bufferColumnCount = 226;
                }
                else
                {
                    bufferColumnCount = 909;
                }
                bufferCountImage = (_nColumnTotalCount + bufferColumnCount - 1) / bufferColumnCount;
                bufferTotalCount += bufferCountImage;
                for (int bagindex = 0; bagindex < bufferCountImage; bagindex++)
                {
                    if (_bCancelled)
                    {
                        return;
                    }
                    PAGE_REG_BITS data = new PAGE_REG_BITS();
                    data.Nodu = PrintSetting.Deepness;
                    data.Mat = GetTPMaterialTypeCode();
                    // CutType 0 gives cut field 1 and CutType 1 gives 2. Any other value leaves
                    // the field as constructed.
                    if (PrintSetting.CutType == 0)
                    {
                        data.Cut = 1;
                    }
                    else if (PrintSetting.CutType == 0)
                    {
                        data.Cut = 0;
                    }
                    else if (PrintSetting.CutType == 1)
                    {
                        data.Cut = 2;
                    }

                    // With an Interval n above 1, the cut is cleared except on every n-th queued
                    // page, copies included. Interval 3 cuts after imgIndx 2, 5 and 8. Interval
                    // must not be 0, because the modulo would throw.
                    if (PrintSetting.Interval != 1 && ((imgIndx + 1) % PrintSetting.Interval) != 0)//第几张切一次间隔
                    {
                        data.Cut = 0;
                    }
                    int nColumnPerBag = 0;
                    // Page-start goes on a page's first packet and page-end on its last. Print-end
                    // is set only on the last packet of the last page.
                    if (bagindex == 0) data.PageSt = 1;
                    if (bagindex == bufferCountImage - 1)
                    {
                        data.PageEnd = 1;
                        if (imgIndx == PrintImages.Count - 1)
                        {
                            data.PrtEnd = 1;
                        }
                        // The last packet takes the remainder: 590 − 226 × 2 = 138 columns.
                        nColumnPerBag = _nColumnTotalCount - (bufferColumnCount * bagindex);
                    }
                    else
                    {
                        nColumnPerBag = bufferColumnCount;
                    }

                    _btBuf = new byte[_bufLength];
                    _btBuf[4] = (byte)nColumnPerBag;
                    _btBuf[5] = (byte)(nColumnPerBag >> 8);

                    // Columns are read from the page's running offset, bufferColumnCount ×
                    // bagindex.
                    byte[] dataRow = _imgCnvt.GetBytes(240, bufferColumnCount * bagindex, nColumnPerBag);
                    Array.Copy(dataRow, 0, _btBuf, 14, dataRow.Length);
                    Array.Copy(data.ToBtyeArray(), 0, _btBuf, 2, 2);
                    _btBuf[6] = (byte)maxX;
                    _btBuf[8] = 1;
                    _btBuf[9] = 0;
                    _btBuf[10] = 1;
                    _btBuf[11] = 0;
                    _btBuf[12] = 0;
                    _btBuf[13] = 0;
                    // Length and checksum are computed as in Transfer, but byte 6 holds maxX.
                    UInt16 usLenCalc14 = _btBuf[5];
                    usLenCalc14 <<= 8;
                    usLenCalc14 += _btBuf[4];
                    usLenCalc14 *= _btBuf[6];
                    usLenCalc14 += 14;

                    UInt16 usCheckSum = 0;
                    for (int j = 2; j < 14; j++)
                    {
                        usCheckSum += _btBuf[j];
                    }
                    UInt16 usCheckCount = (UInt16)(usLenCalc14 / 256);
                    if (usCheckCount > 0)
                    {
                        for (int j = 0; j < usCheckCount; j++)
                        {
                            usCheckSum += _btBuf[(j + 1) * 256 - 1];
                        }
                    }
                    _btBuf[0] = (byte)usCheckSum;
                    _btBuf[1] = (byte)(usCheckSum >> 8);
                    //缓冲列表
                    bufferList.Add(_btBuf);
                }
            }
        }

        /// <summary>
        /// TP8.6传输数据
        /// </summary>
        /// <param name="dataSend"></param>
        /// <param name="speed"></param>
        /// <returns></returns>
        private int TP86ATransfer(byte[] dataSend, ushort speed = 60)
        {
            // A null input returns the failure code 2 without contacting the device.
            if (dataSend == null)
            {
                return 2;
            }
            SetMsg(Language.Equals("zh-CN") ? "正在传送数据... ..." : "Data transfering .....", string.Empty);

            // 0x5C announces the compressed byte count before the bulk write, much as 0x5A does
            // for uncompressed packets.
            byte index = 0x5C;
            // The length is cut to 16 bits, so a payload must stay below 65536 bytes. The merge
            // loop keeps payloads within _bufLength except for a lone oversized packet.
            ushort value = (ushort)dataSend.Length;

            if (!SendCmd(index, value))
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "传输数据错误" : "Data transfering error");
                return 2;
            }
            //传送数据
            if (HidUsbCtrlFunc.BulkWrite(hdev, dataSend, value, 500) <= 0)
            {
                // A zero-byte write counts as failure here as well as a negative result.
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "批量写错误" : "Write error!");
                return 2;
            }
            // Waits 100 ms before the buffer-full command, which here carries the sent length as
            // its value.
            Thread.Sleep(100);
            //判断打印
            if (!SendCmd(CMD_BUF_FULL, value))
            {
                SetMsg(string.Empty, Language.Equals("zh-CN") ? "传输数据错误" : "Data transfering error");
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// 材料code转换成实际值
        /// </summary>
        /// <returns></returns>
        private int GetTPMaterialTypeCode()
        {
            // Codes 1–3, 7, 8 and 9 map to themselves, 6 maps to 5, and any other value up to 5
            // maps to 4. Anything above 9 falls back to 1.
            if (PrintSetting.MaterialCode == 1) return 1;
            else if (PrintSetting.MaterialCode == 2) return 2;
            else if (PrintSetting.MaterialCode == 3) return 3;
            else if (PrintSetting.MaterialCode <= 5) return 4;
            else if (PrintSetting.MaterialCode == 6) return 5;
            else if (PrintSetting.MaterialCode == 7) return 7;
            else if (PrintSetting.MaterialCode == 8) return 8;
            else if (PrintSetting.MaterialCode == 9) return 9;
            return 1;
        }

        /// <summary>
        /// 压缩数据
        /// </summary>
        /// <param name="inpbuf"></param>
        /// <returns></returns>
        private byte[] LzmaCompress(byte[] inpbuf)
        {
            // Produces the LZMA-alone layout: property bytes, then the 8-byte uncompressed length,
            // then the compressed stream. The settings include an 8 KiB dictionary (1 << 13), 128
            // fast bytes, the bt4 match finder and no end marker.
            SevenZip.CoderPropID[] propIDs = new SevenZip.CoderPropID[]
                {
                    SevenZip.CoderPropID.DictionarySize,
                    SevenZip.CoderPropID.PosStateBits,
                    SevenZip.CoderPropID.LitContextBits,
                    SevenZip.CoderPropID.LitPosBits,
                    SevenZip.CoderPropID.Algorithm,
                    SevenZip.CoderPropID.NumFastBytes,
                    SevenZip.CoderPropID.MatchFinder,
                    SevenZip.CoderPropID.EndMarker
                };
            object[] properties = new object[]
                {
                    1 << 13,
                    2,
                    3,
                    0,
                    2,
                    128,
                    "bt4",
                    false
                };

            SevenZip.Compression.LZMA.Encoder encoder = new SevenZip.Compression.LZMA.Encoder();
            encoder.SetCoderProperties(propIDs, properties);

            System.IO.MemoryStream instr = new System.IO.MemoryStream(inpbuf);
            System.IO.MemoryStream outstr = new System.IO.MemoryStream();

            encoder.WriteCoderProperties(outstr);

            // The length is written least significant byte first; for example, 4082 becomes F2 0F
            // 00 00 00 00 00 00.
            Int64 length = instr.Length;
            for (int i = 0; i < 8; i++)
                outstr.WriteByte((Byte)(length >> (8 * i)));

            // Sizes of -1 make the encoder read the whole input stream. Because no end marker is
            // written, the stored length is what marks where the data ends.
            encoder.Code(instr, outstr, -1, -1, null);
            return outstr.ToArray();
        }
    }
}
