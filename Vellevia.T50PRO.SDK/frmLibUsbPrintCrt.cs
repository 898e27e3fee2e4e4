/*
 * Prints a queue of bitmaps on a T50 Pro over libusb. AddPrintTask expands copies into PrintImages
 * and runs DoPrint, which opens DevPath, checks the device, sets material, starts the job, sends
 * each image and polls until printing stops. InitImageData redraws each image onto a canvas
 * MaxDotValue dots tall. Transfer sends it in blocks of at most 194 columns, each announced by a
 * length request and followed by a status request. SendCmd sends every vendor request and
 * refreshes _ptFlag from the 8-byte answer, and later checks read those flags. Progress, counts
 * and errors are written into printResult.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Vellevia.UsbDev;

namespace Vellevia.T50PRO.SDK
{
    /// <summary>
    /// T50 Pro 打印控制(HID)
    /// </summary>
    public class frmLibUsbPrintCrt
    {
        /// <summary>
        /// Request codes that SendCmd passes as its request byte; the consts and the public fields
        /// are used alike.
        /// </summary>
        internal const byte CMDUSB_SET_MAT = 0x1A;
        internal const byte CMD_SEND_DATA = 0x5A;   //传送数据(不压缩)

        public byte CMD_BUF_FULL = 0x10;
        public byte CMD_INQUIRY_STA = 0x12;
        public byte CMD_STATR_PRINT = 0x13;
        public byte CMD_CHECK_DEVICE = 0x18;

        private const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// 64 slices of 256 bytes, which Transfer's checksum walks end to end.
        /// </summary>
        private const int BufLength = 16384;

        public string DevPath { get; set; } = "";

        /// <summary>
        /// 设备序列号(设备路径的最后一段)
        /// </summary>
        public string DevSn
        {
            // "usb#vid_3e75&pid_1a2b#T50P0001" gives "T50P0001"; a path with no '#' is returned
            // whole.
            get { return DevPath.Substring(DevPath.LastIndexOf('#') + 1); }
        }

        /// <summary>
        /// SetMsg writes PrintDes and ErrorMsg, DoPrint writes the page counts, and AddPrintTask
        /// writes State.
        /// </summary>
        public PrintResult printResult = new PrintResult { DevPrintedPageCount = 0, ErrorMsg = string.Empty, PrintDes = string.Empty, PrintPageTotalCount = 0, State = DeviceState.Waiting };

        /// <summary>
        /// Open libusb handle or -1; DoPrint opens it, and AddPrintTask closes it after every run,
        /// failed ones included.
        /// </summary>
        IntPtr hdev = (IntPtr)INVALID_HANDLE_VALUE;
        T5080_PRINTER_FLAG _ptFlag = new T5080_PRINTER_FLAG();
        ImgConverter _imgCnvt = new ImgConverter();
        /// <summary>
        /// Only SendCmd writes this answer buffer, which is reused for every request.
        /// </summary>
        byte[] _btAnswer = new byte[8];
        byte[] _btBuf = new byte[BufLength];

        private List<Bitmap> PrintImages { get; set; } = new List<Bitmap>();
        private PrintSetting PrintSetting { get; set; } = new PrintSetting();

        /// <summary>
        /// Column cursor for the image being sent: next column, columns still unsent, and width.
        /// InitImageData sets it and Transfer advances it.
        /// </summary>
        int _nCurrentColumnIndex = 0;
        int _nColumnLeftCount = 0;
        int _nColumnTotalCount = 0;
        int _nDevPrintedPageCount = 0;
        int _nPrintPageTotalCount = 0;

        public frmLibUsbPrintCrt(string devicePath)
        {
            DevPath = devicePath;
        }

        /// <summary>
        /// 根据图片数组打印到标签机
        /// </summary>
        public void AddPrintTask(List<Bitmap> bitmaps, PrintSetting printSetting)
        {
            PrintSetting = printSetting;
            GC.Collect();
            PrintImages.Clear();
            // Pages A,B with Copy 2 give A,B,A,B when OneByOne is set and A,A,B,B when it is not.
            if (PrintSetting.OneByOne)
            {
                for (int p = 0; p < PrintSetting.Copy; p++)
                {
                    PrintImages.AddRange(bitmaps);
                }
            }
            else
            {
                foreach (var bitmap in bitmaps)
                {
                    for (int c = 0; c < PrintSetting.Copy; c++)
                    {
                        PrintImages.Add(bitmap);
                    }
                }
            }

            printResult.ErrorMsg = string.Empty;
            printResult.State = DeviceState.Printting;
            // Runs on the caller's thread; DoPrint's result is dropped, so success shows only in
            // printResult.PrintDes.
            DoPrint();
            // Closes the handle and sets State back to Waiting whatever DoPrint returned, so State
            // never stays Printting after a run.
            HidUsbCtrlFunc.CloseDev(ref hdev);
            printResult.State = DeviceState.Waiting;
        }

        bool SendCmd(byte wIndex, ushort wValue)
        {
            // A reply of zero bytes counts as failure, like a negative libusb error, and only a
            // reply with data refreshes the flags.
            if (HidUsbCtrlFunc.VendorReq(hdev, wIndex, wValue, _btAnswer, 200) > 0)
            {
                _ptFlag.Refresh(_btAnswer);
                return true;
            }
            return false;
        }

        bool DoPrint()
        {
            if (hdev != (IntPtr)INVALID_HANDLE_VALUE)
            {
                // HidUsbCtrlFunc.CloseDev(IntPtr) leaves the variable unchanged, so the next line
                // resets it.
                HidUsbCtrlFunc.CloseDev(hdev);
                hdev = (IntPtr)INVALID_HANDLE_VALUE;
            }

            hdev = HidUsbCtrlFunc.OpenByPath(DevPath);
            if (hdev == (IntPtr)INVALID_HANDLE_VALUE)
            {
                SetMsg(string.Empty, "无可用设备！");
                return false;
            }
            if (PrintImages.Count == 0)
            {
                SetMsg(string.Empty, "无打印内容！");
                return false;
            }
            // Counts are set only once a device opens and pages exist; earlier failures keep the
            // previous run's counts.
            _nPrintPageTotalCount = PrintImages.Count;
            _nDevPrintedPageCount = 0;
            printResult.PrintPageTotalCount = _nPrintPageTotalCount;
            printResult.DevPrintedPageCount = _nDevPrintedPageCount;

            // The order is fixed: check device, wait while busy, read error flags, set material,
            // start printing, wait again, then send pages.
            SetMsg("正在检测设备...", string.Empty);
            if (!SendCmd(CMD_CHECK_DEVICE, 0))
            {
                SetMsg(string.Empty, "状态查询命令失败!");
                return false;
            }
            if (!WaitComOk())
            {
                SetMsg(string.Empty, "设备检测命令超时");
                return false;
            }
            if (DevCheckErrMsg())
            {
                return false;
            }

            ushort codeMaterial = (ushort)PrintSetting.PaperType;
            if (!SendCmd(CMDUSB_SET_MAT, codeMaterial))
            {
                SetMsg(string.Empty, "设置材料失败！");
                return false;
            }
            SetMsg("启动打印...", string.Empty);
            if (!SendCmd(CMD_STATR_PRINT, codeMaterial))
            {
                SetMsg(string.Empty, "启动打印失败");
                return false;
            }
            if (!WaitComOk())
            {
                SetMsg(string.Empty, "启动打印命令超时");
                return false;
            }

            // The page being sent stays at index 0 until it finishes, so Transfer's
            // PrintImages.Count <= 1 test is true only for the last page.
            while (PrintImages.Count > 0)
            {
                if (!PrintImage(PrintImages[0]))
                {
                    return false;
                }
                PrintImages.RemoveAt(0);
            }

            // Polls every 20 ms with no time limit until the printing flag clears, copying the
            // device's printed-page count each time.
            while (true)
            {
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                {
                    SetMsg(string.Empty, "状态查询命令失败!");
                    return false;
                }
                if (DevCheckErrMsg())
                {
                    return false;
                }
                _nDevPrintedPageCount = _ptFlag.pPageCnt;
                printResult.DevPrintedPageCount = _nDevPrintedPageCount;
                if (!_ptFlag.printingStation)
                {
                    break;
                }
                SetMsg("打印中...", string.Empty);
                Thread.Sleep(20);
            }
            // E.g. with 4 pages queued, pPageCnt 4 means done, while 3 after printing stops means
            // the job was cut short.
            if (_nDevPrintedPageCount >= _nPrintPageTotalCount)
            {
                SetMsg("打印已完成", string.Empty);
                return true;
            }
            SetMsg("打印被终止！", string.Empty);
            return false;
        }

        /// <summary>
        /// Every 20 ms this queries status, stops on a device error, and returns once all columns
        /// are sent. It sends the next block only while buffer-full is clear. A zero-width image
        /// returns after one query without sending a block.
        /// </summary>
        bool PrintImage(Bitmap printImg)
        {
            InitImageData(printImg);
            while (true)
            {
                Thread.Sleep(20);
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                {
                    SetMsg(string.Empty, "状态查询命令失败!");
                    return false;
                }
                if (DevCheckErrMsg())
                {
                    return false;
                }
                if (_ptFlag.printingStation)
                {
                    SetMsg("打印中...", string.Empty);
                }
                if (_nCurrentColumnIndex == _nColumnTotalCount)
                {
                    return true;
                }
                if (!_ptFlag.BufFull && Transfer() != 1)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 图片宽度为打印列数, 打印头方向垂直居中
        /// </summary>
        void InitImageData(Bitmap bmpPrint)
        {
            SetMsg("正在收集图像数据... ...", string.Empty);
            // The image's width sets the column count, and each column is MaxDotValue dots tall.
            _nColumnTotalCount = bmpPrint.Width;
            _nColumnLeftCount = _nColumnTotalCount;
            _nCurrentColumnIndex = 0;
            Bitmap bmp = new Bitmap(_nColumnTotalCount, PrintSetting.MaxDotValue, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // Centres the image, rounds, then adds OffsetV. Canvas 240 with image 200 gives
                // 20.5, cast to 20. An image taller than the canvas gives a negative top, which
                // the cast truncates toward zero, e.g. -29.5 becomes -29.
                int top = (int)((bmp.Height - bmpPrint.Height) / 2f + 0.5f + PrintSetting.OffsetV);
                // Drawn at pixel size, shifted right by OffsetH; parts off the canvas are clipped
                // and nothing is scaled.
                g.DrawImage(bmpPrint, new RectangleF(PrintSetting.OffsetH, top, bmpPrint.Width, bmpPrint.Height), new RectangleF(0, 0, bmpPrint.Width, bmpPrint.Height), GraphicsUnit.Pixel);
            }
            _imgCnvt.SetImg(bmp);
        }

        /// <summary>
        /// 传送一块数据: 14字节头 + 列数据
        /// </summary>
        /// <returns>1:成功；2：失败</returns>
        int Transfer()
        {
            const int nHeaderLen = 14;
            const int nMaxColumn = 194;
            // A 400-column image goes out as 194, 194 and 12 columns.
            int nColumn = Math.Min(_nColumnLeftCount, nMaxColumn);

            // Clearing the whole buffer keeps bytes past this block's data at zero for the
            // checksum.
            Array.Clear(_btBuf, 0, _btBuf.Length);
            if (_nCurrentColumnIndex == 0)
            {
                // Flags in byte 2: 0x02 marks a page's first block, 0x04 its last, and 0x08 the
                // last block of the last page.
                _btBuf[2] |= 0x02;//是否第一列数据
            }
            if (nColumn == _nColumnLeftCount)
            {
                _btBuf[2] |= 0x04;//是否是最后一列
                if (PrintImages.Count <= 1)
                {
                    _btBuf[2] |= 0x08;//当前页是否打印结束
                }
            }
            // Paper type 2 with deepness 7 gives 0x27; a deepness above 15 would overlap the paper
            // bits.
            _btBuf[3] = (byte)((PrintSetting.PaperType << 4) | PrintSetting.Deepness);//材料, 浓度
            _btBuf[4] = (byte)nColumn;
            // Bytes per column, e.g. MaxDotValue 240 gives 30.
            _btBuf[6] = (byte)(PrintSetting.MaxDotValue / 8);

            // The returned data must fit after the 14-byte header, or Array.Copy throws.
            byte[] data = _imgCnvt.GetBytes(240, _nCurrentColumnIndex, nColumn);
            Array.Copy(data, 0, _btBuf, nHeaderLen, data.Length);
            // The cursor moves before sending; if the send fails, PrintImage returns false and the
            // job stops.
            _nCurrentColumnIndex += nColumn;
            _nColumnLeftCount -= nColumn;

            // Adds header bytes 2-13 and the last byte of each 256-byte slice (255, 511, …,
            // 16383), keeping the low 16 bits little-endian in bytes 0-1.
            int checksum = 0;
            for (int p = 2; p < nHeaderLen; p++)
            {
                checksum += _btBuf[p];
            }
            for (int p = 0; p < 64; p++)
            {
                checksum += _btBuf[(p + 1) * 256 - 1];
            }
            _btBuf[0] = (byte)checksum;
            _btBuf[1] = (byte)(checksum >> 8);

            SetMsg("正在传送数据... ...", string.Empty);
            int nLen = nHeaderLen + data.Length;
            // Sends the block length as the request value, then that many bytes by bulk write,
            // then a status request that refreshes the buffer-full flag.
            if (!SendCmd(CMD_SEND_DATA, (ushort)nLen))
            {
                // PrintImage treats any value other than 1 as failure.
                return 2;
            }
            if (HidUsbCtrlFunc.BulkWrite(hdev, _btBuf, nLen, 500) < 0)
            {
                SetMsg(string.Empty, "批量写错误!");
                return 2;
            }
            if (!SendCmd(CMD_BUF_FULL, 0))
            {
                return 2;
            }
            return 1;
        }

        bool WaitComOk()
        {
            // Up to 20 polls 500 ms apart, so this waits at least 0.5 s and at most about 10 s.
            for (int i = 20; i > 0; i--)
            {
                Thread.Sleep(500);
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                {
                    return false;
                }
                if (!_ptFlag.deviceBusy)
                {
                    return true;
                }
            }
            return false;
        }

        bool DevCheckErrMsg()
        {
            // Only the first set flag in this order is reported, so an open cover plus no labels
            // shows only the cover message.
            string error = _ptFlag.loamCakeOpen ? "上盖打开"
                : _ptFlag.labelNoMore ? "贴纸用完"
                : _ptFlag.labelNotInstalled ? "贴纸未装好"
                : _ptFlag.labelReadWriteError ? "贴纸读写错误"
                : _ptFlag.labelModeError ? "贴纸型号错"
                : _ptFlag.labelTECOError ? "贴纸出错"
                : _ptFlag.headTempHigh ? "打印头温度过高"
                : null;
            if (error == null)
            {
                return false;
            }
            SetMsg(string.Empty, error);
            return true;
        }

        private void SetMsg(string des, string error)
        {
            // Empty text leaves a field unchanged, so a progress message never clears an earlier
            // error; only AddPrintTask resets ErrorMsg.
            if (!string.IsNullOrEmpty(des))
            {
                printResult.PrintDes = des;
            }
            if (!string.IsNullOrEmpty(error))
            {
                printResult.ErrorMsg = error;
            }
        }
    }
}
