/*
 * Drives a label printer over USB. AddPrintTask expands the caller's images by the copy count into
 * a queue. DoPrint then opens the device by path, checks its status, sets the material and starts
 * a job. For each queued image, InitImageData renders a column bitmap, and PrintImage feeds it to
 * the device through Transfer in compressed chunks while the device buffer has room. SendCmd sends
 * every vendor request, and each successful reply refreshes the shared printer flags that the
 * wait, stop and error-check helpers read. Progress and errors flow out through SetMsg, which
 * updates the shared printResult and raises OutputSignalReport.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using Vellevia.SP.SDK;

namespace Vellevia.UsbDev
{
    /// <summary>
    /// Keeps all job state in instance fields, such as the queue, the column cursor and the device
    /// handle, so calls on one instance must not overlap.
    /// </summary>
    public class frmLibUsbPrintCrt
    {
        #region 打印
        /// <summary>
        /// 根据图片数组打印到标签机
        /// </summary>
        /// <param name="bitmaps">图片数组</param>
        public void AddPrintTask(List<Bitmap> bitmaps, List<float> pageLengths, PrintSetting printSetting)
        {
            // DoPrint and Transfer read material, margins and DPI from these settings, and DoPrint
            // also overwrites MaxDotValue and DPI on this same object.
            PrintSetting = printSetting;
            GC.Collect();
            // Clearing both queues drops any pages left over from an earlier job, for example one
            // that stopped on an error.
            PageLengths.Clear();
            PrintImages.Clear();

            // OneByOne repeats the whole set per copy, so images A,B with Copy 2 give A,B,A,B;
            // otherwise each image is repeated in place, giving A,A,B,B. PageLengths is built in
            // the same order, so both lists stay paired by index.
            if (PrintSetting.OneByOne == true)
            {
                for (int p = 0; p < PrintSetting.Copy; p++)
                {
                    PrintImages.AddRange(bitmaps);
                    PageLengths.AddRange(pageLengths);
                }
            }
            else
            {
                // Here pageLengths is indexed per image, so it must have at least as many entries
                // as bitmaps.
                for (int i = 0; i < bitmaps.Count; i++)
                {
                    for (int c = 0; c < PrintSetting.Copy; c++)
                    {
                        PrintImages.Add(bitmaps[i]);
                        PageLengths.Add(pageLengths[i]);
                    }
                }
            }

            // The call runs synchronously, so State reads Printting only while DoPrint runs. The
            // outcome is left in printResult because DoPrint's return value is not used.
            printResult.ErrorMsg = string.Empty;
            printResult.State = DeviceState.Printting;
            DoPrint();
            // The handle is closed whether DoPrint succeeded or returned early.
            HidUsbCtrlFunc.CloseDev(ref hdev);
            printResult.State = DeviceState.Waiting;
        }

        public event OutputSignalReportHandle OutputSignalReport;

        public delegate void OutputSignalReportHandle(PrintResult outputSignal);

        /// <summary>
        /// SetMsg passes the shared printResult here, so handlers receive one object that later
        /// calls keep changing.
        /// </summary>
        public void ReportOutputSignal(PrintResult result)
        {
            if (OutputSignalReport != null)
                OutputSignalReport(result);
        }

        /// <summary>
        /// 向设备端发送命令
        /// </summary>
        /// <param name="wIndex"></param>
        /// <param name="wValue"></param>
        /// <returns></returns>
        public bool SendCmd(short wIndex, ushort wValue)
        {
            // While a transfer is flagged, only the buffer-full command may pass; every other
            // command is refused with a busy message.
            if ((isTransferdata == true) && (wIndex != CMD_BUF_FULL))
            {
                SetMsg("设备忙，稍后再试", string.Empty);
                return false;
            }

            // A positive return from the vendor request counts as success. The reply lands in the
            // 8-byte _btAnswer and is parsed into _SPptFlag, whose status bits callers read right
            // after this call.
            if (HidUsbCtrlFunc.VendorReq(hdev, (byte)wIndex, wValue, _btAnswer, 200) > 0)
            {
                _SPptFlag.Refresh(_btAnswer);
                // The printed-page counter is taken only from status inquiries made while the
                // device reports printing.
                if ((_SPptFlag.fStaReg.PrtSta) && (wIndex == CMD_INQUIRY_STA))
                {
                    _nDevPrintedPageCount = _SPptFlag.pPageCnt;
                    printResult.DevPrintedPageCount = _nDevPrintedPageCount;
                }
                return true;
            }
            else
                return false;
        }

        internal const byte CMDUSB_SET_MAT = 0x1A;

        /// <summary>
        /// These command codes are public and mutable, and DoPrint rewrites several for SP devices.
        /// For example, CMD_INQUIRY_STA changes from 0x11 to 0x12, which also changes the
        /// comparison in SendCmd. Some names share a value, such as CMD_STOP_PRINT and
        /// CMD_RESET_PRINT.
        /// </summary>
        public byte CMD_BUF_FULL = 0x10;
        public byte CMD_INQUIRY_STA = 0x11;
        public byte CMD_STATR_PRINT = 0x13;
        public byte CMD_FINISH_PRINT = 0x11;
        public byte CMD_STOP_PRINT = 0x14;
        public byte CMD_CHECK_DEVICE = 0x12;
        public byte CMD_CHECK_RIB = 0x19;
        public byte CMD_RESET_PRINT = 0x14;
        public byte CMD_RD_DEV_NAME = 0x16;
        public byte CMD_STRD_MAT = 0x18;
        public byte CMD_RETURN_MAT = 0x19;
        public byte CMD_RD_DEV_USED = 0x1a;
        public byte CMD_RD_LAB_USED = 0x1c;
        public byte CMD_RD_RIB_USED = 0x1e;
        public byte CMD_RD_LAB_DPI = 0x22;
        public byte CMD_RD_USER_INF = 0x58;
        public byte CMD_CLR_USER_INF = 0x59;
        public byte CMD_RD_TIMESTAMP = 0xB1;
        public byte CMD_SET_TIMESTAMP = 0xB0;
        public byte CMD_MAT_AUTHEN_RESULT = 0xB6;

        public byte CMD_READ_FIRMWARE_REV = 0xC5;
        public byte CMD_NEXTFRM_FIRMWARE_BULK = 0xC6;

        public byte CMD_READ_REV = 0x17;
        public byte CMD_READ_FWVER = 0xC5;

        public byte CMD_Server_AuthenRequst = 0xD5;
        public byte CMD_Server_AuthenACK = 0xD6;
        public byte CMD_RETURN_UUID = 0xD7;

        /// <summary>
        /// ~0 is -1, the value hdev holds whenever no device is open.
        /// </summary>
        private const int INVALID_HANDLE_VALUE = ~0;

        /// <summary>
        /// The checksum in Transfer samples the last byte of each of 64 blocks of 256 bytes, so it
        /// depends on this buffer being 16384 bytes.
        /// </summary>
        private const int BufLength = 16384;

        public string DevPath { get; set; } = "";

        string PAUSE = "终止打印";
        string state = "";
        string error = "";
        IntPtr hdev = (IntPtr)INVALID_HANDLE_VALUE;
        SP_PRINTER_FLAG _SPptFlag = new SP_PRINTER_FLAG();
        ImgConverter _imgCnvt = new ImgConverter();
        /// <summary>
        /// Receives each vendor-request reply for _SPptFlag.Refresh.
        /// </summary>
        byte[] _btAnswer = new byte[8];

        /// <summary>
        /// SetMsg and the page counters update this object in place, and it is handed to every
        /// OutputSignalReport handler.
        /// </summary>
        public PrintResult printResult = new PrintResult { DevPrintedPageCount = 0, ErrorMsg = string.Empty, PrintDes = string.Empty, PrintPageTotalCount = 0, State = DeviceState.Waiting };

        /// <summary>
        /// Queue of pages still to print, which DoPrint consumes from the front together with
        /// PageLengths.
        /// </summary>
        private List<Bitmap> PrintImages { get; set; } = new List<Bitmap>();


        private List<float> PageLengths { get; set; } = new List<float>();

        private PrintSetting PrintSetting { get; set; } = new PrintSetting();

        bool _bCancelled = false;
        /// <summary>
        /// 传递数据
        /// </summary>
        bool isTransferdata = false;
        /// <summary>
        /// Column cursor for the current page: Transfer advances _nCurrentColumnIndex and reduces
        /// _nColumnLeftCount by each chunk until the index reaches _nColumnTotalCount.
        /// </summary>
        int _nCurrentColumnIndex = 0;
        int _nColumnLeftCount = 0;
        int _nColumnTotalCount = 0;
        byte[] _btBuf = new byte[BufLength];
        /// <summary>
        /// PrintImage sets this per page when a barcode is decoded, and Transfer turns it into
        /// header bit 0x01.
        /// </summary>
        bool HasBarCode = false;
        /// <summary>
        /// 已打印成功的页数
        /// </summary>
        int _nDevPrintedPageCount = 0;
        /// <summary>
        /// 打印总页数
        /// </summary>
        int _nPrintPageTotalCount = 0;
    

        public frmLibUsbPrintCrt(string devicePath)
        {
            DevPath = devicePath;
        }


        /// <summary>
        /// Returns true only when the device reports at least as many printed pages as were queued;
        /// every early return leaves its reason in printResult.
        /// </summary>
        bool DoPrint()
        {
            // Any handle left open is closed first, so the device is reopened fresh by path.
            if (hdev != (IntPtr)INVALID_HANDLE_VALUE)
            {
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
            _bCancelled = false;
            _nPrintPageTotalCount = PrintImages.Count;
            _nDevPrintedPageCount = 0;
            printResult.PrintPageTotalCount = _nPrintPageTotalCount;
            printResult.DevPrintedPageCount = _nDevPrintedPageCount;
            isTransferdata = false;
            // Only device types that IsSP accepts are printed to; other types fall through to the
            // no-device message at the end.
            if (HidUsbCtrlFunc.IsSP(HidUsbCtrlFunc.GetDevType(DevPath)))
            {
                CMD_BUF_FULL = 0x10;
                CMD_INQUIRY_STA = 0x12;
                CMD_STATR_PRINT = 0x13;
                CMD_STOP_PRINT = 0x14;
                CMD_CHECK_DEVICE = 0x18;

                SetMsg("正在检测设备...", string.Empty);
                // The device check and the wait for it to finish must come before reading the
                // error and cleaning flags, because those bits come from the status reads made
                // during the wait.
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
                if (DevCheckErrMsg(false))
                    return false;
                if (_SPptFlag.mStaReg.QjgNeedClr)
                {
                    SetMsg("清洁辊需要清洁", string.Empty);
                    return false;
                }

                // DPI is derived from the reply to request 0x24: with SendData 570, 672 / 57 ≈
                // 11.79, which is kept, while results outside 11 to 12 fall back to 11.8. If the
                // request fails, DPI stays as supplied. MaxDotValue also sets the canvas height in
                // InitImageData.
                PrintSetting.MaxDotValue = 672;
                if (SendCmd(0x24, 0))
                {
                    PrintSetting.DPI = (PrintSetting.MaxDotValue / (_SPptFlag.SendData / 10f));
                    if ((PrintSetting.DPI > 12) || (PrintSetting.DPI < 11))
                        PrintSetting.DPI = 11.8f;
                }

                // The same material code is sent to set the material and again as the argument of
                // the start command.
                ushort codeMaterial = (ushort)PrintSetting.MaterialCode;
                if (SendCmd(CMDUSB_SET_MAT, codeMaterial) == false)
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
                    SetMsg(string.Empty, _bCancelled ? "打印被终止！" : "启动打印命令超时");
                    return false;
                }

                // nIndex stays 0 and each finished page is removed from the front of both lists,
                // so Transfer's PageLengths.Count <= 1 test marks the last page.
                int nIndex = 0;
                while (PrintImages.Count > 0)
                {
                    // Cancellation is checked after each page; when it is set, StopPrint asks the
                    // device to halt before the message is reported.
                    if (!PrintImage(PrintImages[nIndex], PageLengths[nIndex]) || _bCancelled)
                    {
                        if (_bCancelled)
                        {
                            StopPrint();
                            SetMsg("打印被终止！", string.Empty);
                            return false;
                        }
                        else
                            return false;
                    }
                    PrintImages.RemoveAt(0);
                    PageLengths.RemoveAt(0);
                }

                // After all data is sent the device may still be printing, so this loop polls
                // status without delay until the printing bit clears, tracking the page count.
                while (true)
                {
                    if (!SendCmd(CMD_INQUIRY_STA, 0))
                    {
                        SetMsg(string.Empty, "状态查询命令失败!");
                        return false;
                    }
                    if (DevCheckErrMsg(true))
                    {
                        return false;
                    }
                    _nDevPrintedPageCount = _SPptFlag.pPageCnt;
                    printResult.DevPrintedPageCount = _nDevPrintedPageCount;
                    SetMsg("打印中...", string.Empty);
                    if (_SPptFlag.fStaReg.PrtSta == false)
                        break;
                }
                // Fewer counted pages than queued means the device stopped early, and this is
                // reported as terminated.
                if (_nDevPrintedPageCount >= _nPrintPageTotalCount)
                {
                    SetMsg("打印已完成", string.Empty);
                    return true;
                }
                else
                {
                    SetMsg("打印被终止！", string.Empty);
                    return false;
                }
            }
            SetMsg(string.Empty, "无可用设备！");
            return false;
        }


        /// <summary>
        /// 打印
        /// </summary>
        /// <param name="printImg"></param>
        /// <returns></returns>
        bool PrintImage(Bitmap printImg, float pageLength)
        {
            // For barcode detection, the image is cropped by 20 pixels on each side, stretched
            // back to full size on white and decoded; any text found marks the page. Any exception
            // is swallowed, which leaves HasBarCode false.
            try
            {
                HasBarCode = false;
                var reader = new ZXing.BarcodeReader();
                reader.Options.CharacterSet = "UTF-8";

                using (var bitmap = new Bitmap(printImg.Width, printImg.Height))
                {
                    var g = Graphics.FromImage(bitmap);
                    g.Clear(Color.White);
                    g.DrawImage(printImg, (new RectangleF(0, 0, bitmap.Width, bitmap.Height)), new Rectangle(20, 20, printImg.Width - 40, printImg.Height - 40), GraphicsUnit.Pixel);
                    g.Dispose();
                    var result = reader.Decode(bitmap);
                    if (result != null)
                    {
                        if (!string.IsNullOrEmpty(result.Text))
                        {
                            HasBarCode = true;
                        }
                    }
                }

            }
            catch
            {

            }

            // The page is rendered into the converter before the loop, and each pass of the loop
            // then waits about 20 ms.
            InitImageData(printImg, pageLength);
            while (true)
            {

                Thread.Sleep(20);
                if (_bCancelled)
                {
                    return false;
                }
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                {
                    SetMsg(string.Empty, "状态查询命令失败!");
                    return false;
                }
                if (DevCheckErrMsg(true))
                {
                    return false;
                }
                if (_SPptFlag.fStaReg.PrtSta)
                {
                    SetMsg("打印中...", string.Empty);
                }
                // Completion is tested after the status read, so the pass after the last chunk
                // returns true.
                if (_nCurrentColumnIndex == _nColumnTotalCount)
                    return true;
                // Data is sent only while the device buffer has room; when it is full, the loop
                // just keeps polling.
                if (_SPptFlag.mStaReg.BufFull == false)
                {
                    if (_bCancelled)
                        return false;
                    // Transfer returns 1 on success and 2 on any send failure, which ends the
                    // page.
                    if (Transfer() != 1)
                        return false;
                }
            }
        }

        void InitImageData(Bitmap bmpPrint, float pageLength)
        {
            GC.Collect();
            SetMsg("正在收集图像数据... ...", string.Empty);
            // DPI acts as dots per millimetre here: width 50, margins 2 and 2, and DPI 11.8 give
            // 46 × 11.8 + 0.5 = 543.3, so 543 columns.
            _nColumnTotalCount = (int)((PrintSetting.MaterialWidthmm - PrintSetting.MarginLeft - PrintSetting.MarginRight) * PrintSetting.DPI + 0.5f);
            _nColumnLeftCount = _nColumnTotalCount;
            _nCurrentColumnIndex = 0;
            // The canvas is that many columns wide and MaxDotValue tall. The page is centred
            // vertically plus OffsetV and shifted horizontally by OffsetH.
            Bitmap bmp = new Bitmap(_nColumnTotalCount, PrintSetting.MaxDotValue, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            Graphics gra = Graphics.FromImage(bmp);
            gra.Clear(Color.White);
            int left = PrintSetting.OffsetH;
            int top = (int)((bmp.Height - bmpPrint.Height) / 2f + 0.5f + PrintSetting.OffsetV);

            // The source rectangle starts at the left margin converted to pixels, so the margin
            // strip of the page image is skipped rather than drawn.
            gra.DrawImage(bmpPrint, new RectangleF(left, top, bmp.Width, bmpPrint.Height), new RectangleF((int)(PrintSetting.MarginLeft * PrintSetting.DPI), 0, bmp.Width, bmpPrint.Height), GraphicsUnit.Pixel);

            gra.Dispose();
            // Transfer later reads columns through _imgCnvt.GetBytes, not from this bitmap, which
            // is disposed right after.
            _imgCnvt.SetImg(bmp);
            bmp.Dispose();
            GC.Collect(0);
        }

        int Transfer()
        {
            lock (this)
            {
                // Each chunk is a 14-byte header followed by up to 194 columns of image data in
                // the 16384-byte buffer, and the whole buffer is then compressed.
                const int nHeaderLen = 14;
                int nLen = nHeaderLen;
                int nDataBufByteLength = 194;
                int perPageDpiCount = 84;

                #region 头部数据
                byte[] btInf = new byte[nHeaderLen];

                btInf[0] = 0x00;
                btInf[1] = 0x00;
                // Header byte 2 holds flags: 0x01 for a barcode found, 0x02 for the first chunk of
                // the page, 0x04 for the last chunk, and 0x08 for the last chunk of the last
                // queued page.
                if (HasBarCode)
                    btInf[2] |= 0x01;//是否巡边
                if (_nCurrentColumnIndex == 0)
                    btInf[2] |= 0x02;//是否第一列数据
                // Byte 3 packs the material into the high nibble and Deepness into the low one:
                // material 2 with Deepness 5 gives 0x25. Only the low four bits of the material
                // survive the shift.
                ushort codeMaterial = (ushort)PrintSetting.MaterialCode;
                btInf[3] |= (byte)(codeMaterial << 4);//材料
                btInf[3] |= (byte)PrintSetting.Deepness;
                // For example, 500 columns go out as chunks of 194, 194 and finally 112, and the
                // last one is flagged 0x04.
                if (_nColumnLeftCount > nDataBufByteLength)
                    btInf[4] = (byte)nDataBufByteLength;//数据字节数
                else
                {
                    btInf[4] = (byte)_nColumnLeftCount;
                    btInf[2] |= 0x04;//是否是最后一列
                    if (PageLengths.Count <= 1)
                    {
                        btInf[2] |= 0x08;//当前页是否打印结束
                    }
                }
                btInf[5] = 0;
                btInf[6] = (byte)perPageDpiCount;
                btInf[7] = 0;
                // Extra margins go only in the first chunk, as little-endian 16-bit dot counts.
                // MarginLeft 3, HoleWidth 1 and DPI 11.8 give (3-1-1)×11.8+0.5 = 12.3, so 12, and
                // negative results are clamped to 0.
                if (_nCurrentColumnIndex == 0)
                {
                    int nMarginLeft = (int)((PrintSetting.MarginLeft - PrintSetting.HoleWidth - 1) * PrintSetting.DPI + 0.5f);
                    nMarginLeft = Math.Max(nMarginLeft, 0);
                    btInf[8] = (byte)nMarginLeft;//左边额外空白
                    btInf[9] = (byte)(nMarginLeft >> 8);
                    int nMarginRight = (int)(PrintSetting.MarginRight * PrintSetting.DPI + 0.5f);
                    nMarginRight = Math.Max(nMarginRight, 0);
                    btInf[10] = (byte)nMarginRight;//右边额外空白
                    btInf[11] = (byte)(nMarginRight >> 8);
                }
                btInf[12] = 0x00;//checksum
                btInf[13] = 0x00;
                #endregion
                // The buffer is cleared each time, so bytes past the data are zero, as is the
                // whole data area when GetBytes returns null.
                Array.Clear(_btBuf, 0, _btBuf.Length);
                Array.Copy(btInf, _btBuf, nHeaderLen);
                ushort nColumn = 0;
                if (_nColumnLeftCount > nDataBufByteLength)
                {
                    _nColumnLeftCount -= nDataBufByteLength;
                    nColumn = (ushort)nDataBufByteLength;
                    byte[] fileData = _imgCnvt.GetBytes(240, _nCurrentColumnIndex, nColumn);
                    if (fileData != null)
                    {
                        Array.Copy(fileData, 0, _btBuf, nHeaderLen, fileData.Length);//添加数据
                        nLen += fileData.Length;
                    }
                    _nCurrentColumnIndex += nColumn;
                }
                else
                {
                    nColumn = (ushort)_nColumnLeftCount;
                    byte[] fileData = _imgCnvt.GetBytes(240, _nCurrentColumnIndex, nColumn);
                    if (fileData != null)
                    {
                        Array.Copy(fileData, 0, _btBuf, nHeaderLen, fileData.Length);//添加数据
                        nLen += fileData.Length;
                    }
                    _nCurrentColumnIndex += nColumn;
                }

                // The checksum sums header bytes 2 to 13 plus the last byte of every 256-byte
                // block (offsets 255, 511, … 16383). It is stored little-endian in bytes 0 and 1,
                // truncated to 16 bits.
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


                #region 发送数据

                // Send sequence: announce the compressed length with request 0x5C, bulk-write the
                // data, read a 4-byte reply, then send CMD_BUF_FULL, with short pauses after the
                // read and the final command.
                byte[] authenInf = new byte[4];

                byte cmdAuthen = 0x5C;

                byte[] lzmaData = LzmaCompress(_btBuf);
                // The compressed length is cast to ushort and used as both the request value and
                // the write length.
                ushort currByteCnt = (ushort)(lzmaData.Length);

                if (!SendCmd(cmdAuthen, currByteCnt))
                {
                    return 2;
                }

                if (HidUsbCtrlFunc.BulkWrite(hdev, lzmaData, currByteCnt, 500) < 0)
                {
                    SetMsg(string.Empty, "批量写错误!");
                    return 2;
                }
                if (HidUsbCtrlFunc.BulkRead(hdev, authenInf, 4, 500) < 0)
                {
                    SetMsg(string.Empty, "批量读错误!");
                    return 2;
                }
                Thread.Sleep(50);
                if (!SendCmd(CMD_BUF_FULL, 0))
                {
                    return 2;
                }
                Thread.Sleep(10);

                #endregion
                return 1;
            }
        }

        /// <summary>
        /// Produces LZMA data laid out as 5 property bytes from WriteCoderProperties, then the
        /// input length as 8 little-endian bytes (16384 for Transfer's buffer), then the encoded
        /// stream with no end marker.
        /// </summary>
        byte[] LzmaCompress(byte[] inpbuf)
        {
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

            object[] properties = new object[] { 8192, 2, 3, 0, 2, 128, "bt4", false };

            SevenZip.Compression.LZMA.Encoder encoder = new SevenZip.Compression.LZMA.Encoder();

            encoder.SetCoderProperties(propIDs, properties);

            MemoryStream mStream = new MemoryStream(inpbuf);
            MemoryStream outStream = new MemoryStream();
            encoder.WriteCoderProperties(outStream);
            long fileSize = mStream.Length;
            for (int i = 0; i < 8; i++)
                outStream.WriteByte((Byte)(fileSize >> (8 * i)));
            encoder.Code(mStream, outStream, -1, -1, null);
            return outStream.ToArray();
        }

        /// <summary>
        /// Polls status up to 20 times at 500 ms, about 10 seconds, and succeeds as soon as the
        /// command-executing bit clears. A failed inquiry, cancellation or timeout gives false.
        /// </summary>
        bool WaitComOk()
        {
            int nSec = 20;
            while (nSec > 0)
            {
                Thread.Sleep(500);
                if (!SendCmd(CMD_INQUIRY_STA, 0))
                    return false;
                if (!_SPptFlag.mStaReg.ComExeSta)
                {
                    return true;
                }
                if (_bCancelled)
                {
                    return false;
                }
                nSec--;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the device is not printing, when it stops within 50 polls of 120 ms
        /// (about 6 seconds), or when an error state appears; a failed command or a timeout gives
        /// false.
        /// </summary>
        bool StopPrint()
        {
            if (!SendCmd(CMD_INQUIRY_STA, 0))
                return false;
            if (_SPptFlag.fStaReg.PrtSta)
            {
                if (!SendCmd(CMD_STOP_PRINT, 0))
                    return false;
                int nSec = 0;
                while (nSec < 50)
                {
                    Thread.Sleep(120);
                    if (!SendCmd(CMD_INQUIRY_STA, 0))
                        return false;
                    if (DevCheckErrMsg(true))
                    {
                        // SetMsg ignores empty strings, so with state and error empty this
                        // re-raises the report carrying the error DevCheckErrMsg just set.
                        SetMsg(state, error);
                        return true;
                    }
                    if (_SPptFlag.fStaReg.PrtSta == false)
                    {
                        SetMsg("打印被终止！", string.Empty);
                        return true;
                    }
                    nSec++;
                }
            }
            else
                return true;
            return false;
        }
        /// <summary>
        /// Checks status bits in a fixed order, reports only the first one set and returns true;
        /// false means no listed error. The bits come from the last successful SendCmd, so callers
        /// refresh status first.
        /// </summary>
        bool DevCheckErrMsg(bool blnRuning)
        {
            if (_SPptFlag.mStaReg.RibEnd)
            {
                SetMsg(string.Empty, "色带用完");
                return true;
            }
            if (!_SPptFlag.mStaReg.ChkMatOk)
            {
                SetMsg(string.Empty, "色带出错");
                return true;
            }
            if (_SPptFlag.mStaReg.RibRwErr)
            {
                SetMsg(string.Empty, "色带出错");
                return true;
            }
            if (_SPptFlag.mStaReg.RibXhErr)
            {
                SetMsg(string.Empty, "色带出错");
                return true;
            }
            if (_SPptFlag.mStaReg.SysErr)
            {
                SetMsg(string.Empty, "系统内部出错");
                return true;
            }
            if (_SPptFlag.mStaReg.DMAErr)
            {
                SetMsg(string.Empty, "系统内部出错");
                return true;
            }
            if (_SPptFlag.fStaReg.CoverOpen)
            {
                SetMsg(string.Empty, "上盖打开");
                return true;
            }
            if (_SPptFlag.fStaReg.RibEnd)
            {
                SetMsg(string.Empty, "色带用完");
                return true;
            }
            if (_SPptFlag.fStaReg.LabEnd)
            {
                SetMsg(string.Empty, "贴纸用完");
                return true;
            }
            if (_SPptFlag.fStaReg.HeadGz)
            {
                SetMsg(string.Empty, "打印头故障");
                return true;
            }
            if (_SPptFlag.fStaReg.QjgGz)
            {
                SetMsg(string.Empty, "清洁装置故障");
                return true;
            }
            return false;
        }

        /// <summary>
        /// An empty argument keeps the earlier text in printResult, and exceptions from event
        /// handlers are swallowed so a failing subscriber does not interrupt the print loop.
        /// </summary>
        private void SetMsg(string des, string error)
        {
            try
            {
                if (!string.IsNullOrEmpty(des))
                    printResult.PrintDes = des;
                if (!string.IsNullOrEmpty(error))
                    printResult.ErrorMsg = error;

                ReportOutputSignal(printResult);

            }
            catch
            {

            }
        }

        #endregion
    }
}
