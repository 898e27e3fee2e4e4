/*
 * Drives a USB label printer through one print job: it expands the caller's bitmaps into a queue
 * of pages, opens the device by path, runs a check, set-material and start-print handshake, then
 * streams each page as column chunks over bulk transfers while polling a status register. Every
 * step reports progress or errors by updating the shared printResult and raising
 * OutputSignalReport through SetMsg. SendCmd is the single path for vendor requests and refreshes
 * _SPptFlag after each one, so every status test reads the answer to the latest request. Column
 * counters, the image converter and the transfer buffer are per-page state reset by InitImageData.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZXing;
using System.Drawing;
using Vellevia.SP.SDK;

namespace Vellevia.UsbDev
{
  public class frmPrintCrt
  {
      public string DevPath { get; set; } = "";
      public event OutputSignalReportHandle? OutputSignalReport;
      /// <summary>
      /// One PrintResult instance is reused for the whole lifetime of the object and passed by
      /// reference to every event handler, so subscribers see it change as printing continues.
      /// </summary>
      public PrintResult printResult = new PrintResult
      {
          DevPrintedPageCount = 0,
          ErrorMsg = string.Empty,
          PrintDes = string.Empty,
          PrintPageTotalCount = 0,
          State = DeviceState.Waiting
      };

      private List<Bitmap> PrintImages { get; set; } = new List<Bitmap>();
      private List<float> PageLengths { get; set; } = new List<float>();
      private PrintSetting PrintSetting { get; set; } = new PrintSetting();


      public frmPrintCrt(string devicePath)
      {
          DevPath = devicePath;
      }

      /// <summary>
      /// Runs the job synchronously on the caller's thread. With OneByOne each full set is repeated
      /// Copy times (pages A,B with Copy=2 give A,B,A,B); otherwise each page is repeated in place
      /// (A,A,B,B). pageLengths is read in parallel with bitmaps, so it needs an entry for each
      /// bitmap. If Copy is zero or less, both queues end up empty.
      /// </summary>
      public void AddPrintTask(List<Bitmap> bitmaps, List<float> pageLengths, PrintSetting printSetting)
      {
          PrintSetting = printSetting;
          GC.Collect();
          PageLengths.Clear();
          PrintImages.Clear();
          if (PrintSetting.OneByOne)
          {
              for (int copyIndex = 0; copyIndex < PrintSetting.Copy; copyIndex++)
              {
                  PrintImages.AddRange(bitmaps);
                  PageLengths.AddRange(pageLengths);
              }
          }
          else
          {
              for (int i = 0; i < bitmaps.Count; i++)
              {
                  for (int copyIndex = 0; copyIndex < PrintSetting.Copy; copyIndex++)
                  {
                      PrintImages.Add(bitmaps[i]);
                      PageLengths.Add(pageLengths[i]);
                  }
              }
          }

          // Clears the previous job's error, since SetMsg only overwrites ErrorMsg with non-empty
          // text.
          this.printResult.ErrorMsg = string.Empty;
          this.printResult.State = DeviceState.Printting;
          DoPrint();
          // The handle is closed whatever DoPrint returned, including after an early failure.
          CloseUsbDev();
          this.printResult.State = DeviceState.Waiting;
      }


      public void ReportOutputSignal(PrintResult result)
      {
          OutputSignalReport?.Invoke(result);
      }
      private string PAUSE = "终止打印";
      internal const byte CMDUSB_SET_MAT = 26;
      public delegate void OutputSignalReportHandle(PrintResult outputSignal);

      public byte CMD_BUF_FULL = 0x16,
                CMD_INQUIRY_STA = 0x13,
                CMD_STATR_PRINT = 0x10,
                CMD_FINISH_PRINT = 0x11,
                CMD_STOP_PRINT = 0x12,
                CMD_CHECK_DEVICE = 0x18,
                CMD_CHECK_RIB = 0x19,
                CMD_RESET_PRINT = 0x14,
                CMD_RD_DEV_NAME = 0x16,
                CMD_STRD_MAT = 0x18,
                CMD_RETURN_MAT = 0x19,
                CMD_RD_DEV_USED = 0x1A,
                CMD_RD_LAB_USED = 0x1C,
                CMD_RD_RIB_USED = 0x1E,
                CMD_RD_LAB_DPI = 0x22,
                CMD_RD_USER_INF = 0x58,
                CMD_CLR_USER_INF = 0x59,
                CMD_RD_TIMESTAMP = 0xB1,
                CMD_SET_TIMESTAMP = 0xB0,
                CMD_MAT_AUTHEN_RESULT = 0xB6,
                CMD_READ_FIRMWARE_REV = 0xC5,
                CMD_NEXTFRM_FIRMWARE_BULK = 0xC6,
                CMD_READ_REV = 0x17,
                CMD_READ_FWVER = 0xC5,
                CMD_Server_AuthenRequst = 0xD5,
                CMD_Server_AuthenACK = 0xD6,
                CMD_RETURN_UUID = 0xD7;

      /// <summary>
      /// Value that marks hdev as not open; it is compared against the result of OpenByPath.
      /// </summary>
      private const int INVALID_HANDLE_VALUE = (-1);

      private SP_PRINTER_FLAG _SPptFlag = new SP_PRINTER_FLAG();
      private ImgConverter _imgCnvt = new ImgConverter();
      /// <summary>
      /// Reused 8-byte reply buffer for every vendor request; its contents are parsed into
      /// _SPptFlag.
      /// </summary>
      private byte[] _btAnswer = new byte[8];
      private const int BufLength = 16384;
      /// <summary>
      /// Holds one chunk of 14 header bytes followed by column data; it is cleared before each
      /// chunk, so unused bytes are zero and still enter the checksum.
      /// </summary>
      private byte[] _btBuf = new byte[BufLength];
      private bool _bCancelled = false;

      private string state = "";
      private string error = "";

      nint hdev = INVALID_HANDLE_VALUE;
      private bool isTransferdata = false;
      /// <summary>
      /// _nCurrentColumnIndex is the next column to send, and _nColumnLeftCount is how many remain.
      /// They always add up to _nColumnTotalCount for the current page.
      /// </summary>
      private int _nCurrentColumnIndex = 0;
      private int _nColumnLeftCount = 0;
      private int _nColumnTotalCount = 0;


      private bool HasBarCode = false;
      private int _nDevPrintedPageCount = 0;
      private int _nPrintPageTotalCount = 0;

      /// <summary>
      /// Sends a vendor control request with a 500 ms timeout and returns false on a negative
      /// result. On success it parses the 8-byte answer into _SPptFlag. lock(this) is re-entrant,
      /// so Transfer can call this while it already holds the same lock.
      /// </summary>
      private bool SendCmd(byte wIndex, ushort wValue)
      {
          // While isTransferdata is set, only CMD_BUF_FULL gets through.
          if (isTransferdata && wIndex != CMD_BUF_FULL)
          {
              SetMsg("设备忙，稍后再试", string.Empty);
              return false;
          }
          lock (this)
          {
              if (UsbCtrlFunc.VendorReq(hdev, wIndex, wValue, _btAnswer, 500) < 0)
              {
                  return false;
              }
              _SPptFlag.Refresh(_btAnswer);
              return true;
          }
      }

      private void CloseUsbDev()
      {
          UsbCtrlFunc.CloseDev(ref hdev);
      }

      /// <summary>
      /// Returns true only when the device reports at least as many printed pages as were queued. A
      /// device whose type is not recognized by IsSP falls through to the final "no device"
      /// message, even though the handle opened.
      /// </summary>
      private bool DoPrint()
      {
          // Drops any handle left over from an earlier call before reopening by DevPath.
          if (hdev != INVALID_HANDLE_VALUE)
          {
              UsbCtrlFunc.CloseDev(ref hdev);
              hdev = INVALID_HANDLE_VALUE;
          }

          hdev = UsbCtrlFunc.OpenByPath(this.DevPath);
          if (hdev == INVALID_HANDLE_VALUE)
          {
              SetMsg(string.Empty, "无可用设备！");
              return false;
          }
          if (PrintImages.Count == 0)
          {
              SetMsg(string.Empty, "无打印内容！");
              return false;
          }
          this._bCancelled = false;
          this._nPrintPageTotalCount = PrintImages.Count;
          this._nDevPrintedPageCount = 0;
          this.printResult.PrintPageTotalCount = this._nPrintPageTotalCount;
          this.printResult.DevPrintedPageCount = this._nDevPrintedPageCount;
          this.isTransferdata = false;


          // The command fields are instance fields, so this remapping stays in effect for every
          // later job run on this object.
          if (HidUsbCtrlFunc.IsSP(HidUsbCtrlFunc.GetDevType(this.DevPath)))
          {
              this.CMD_BUF_FULL = 0x10;
              this.CMD_INQUIRY_STA = 0x12;
              this.CMD_STATR_PRINT = 0x13;
              this.CMD_STOP_PRINT = 0x14;
              this.CMD_CHECK_DEVICE = 0x18;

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
              // Stops before configuring material if the status already shows a ribbon, label,
              // cover or system problem.
              if (this.DevCheckErrMsg(false)) return false;

              if (_SPptFlag.mStaReg.QjgNeedClr)
              {
                  SetMsg("清洁辊需要清洁", string.Empty);
                  return false;
              }
              // Fixes the canvas height that InitImageData uses for every page on this device
              // type.
              this.PrintSetting.MaxDotValue = 672;
              if (!SendCmd(CMDUSB_SET_MAT, (ushort)PrintSetting.MaterialCode))
              {
                  SetMsg(string.Empty, "设置材料失败！");
                  return false;
              }

              SetMsg("启动打印...", string.Empty);
              if (!SendCmd(CMD_STATR_PRINT, (ushort)PrintSetting.MaterialCode))
              {
                  SetMsg(string.Empty, "启动打印失败");
                  return false;
              }
              if (!WaitComOk())
              {
                  SetMsg(string.Empty, _bCancelled ? "打印被终止！" : "启动打印命令超时");
                  return false;
              }

              // Always works on the head of the queue: the increment clause removes the first
              // image and its length only after that page has been sent. On a failed or cancelled
              // page, the remaining pages stay queued until the next AddPrintTask clears them.
              for (int i = 0; PrintImages.Count > 0; PrintImages.RemoveAt(i), PageLengths.RemoveAt(i))
              {
                  if (!PrintImage(PrintImages[i], PageLengths[i]) || _bCancelled)
                  {
                      if (this._bCancelled)
                      {
                          StopPrint();
                          SetMsg("打印被终止！" , string.Empty);
                          return false;
                      }
                      return false;
                  }
              }

              // PrintImage returns once data is sent, not once it is printed. This loop polls with
              // no delay until the print-state bit drops, keeping the device's printed-page
              // counter up to date.
              while (true)
              {
                  if (!this.SendCmd(CMD_INQUIRY_STA, 0))
                  {
                      SetMsg(string.Empty, "状态查询命令失败!");
                      return false;
                  }

                  if (this.DevCheckErrMsg(true))
                  {
                      return false;
                  }
                  _nDevPrintedPageCount = this._SPptFlag.pPageCnt;
                  this.printResult.DevPrintedPageCount = this._nDevPrintedPageCount;
                  SetMsg("打印中...", string.Empty);
                  if (!this._SPptFlag.fStaReg.PrtSta)
                  {
                      break;
                  }
              }
              // Example: 3 pages queued but the device counter stops at 2, so the job is reported
              // as terminated rather than completed.
              if (this._nDevPrintedPageCount >= this._nPrintPageTotalCount)
              {
                  SetMsg("打印已完成", string.Empty);
                  return true;
              }
              else
              {
                  SetMsg("打印被终止！" , string.Empty);
                  return false;
              }
          }
          SetMsg(string.Empty, "无可用设备！");
          return false;
      }

      /// <summary>
      /// Sends one page and returns true once all its columns are transferred. It returns false on
      /// cancellation, a failed status query, a device error or a failed chunk.
      /// </summary>
      private bool PrintImage(Bitmap printImg, float pageLength)
      {
          try
          {
              this.HasBarCode = false;
              BarcodeReader barreader = new BarcodeReader();
              barreader.Options.CharacterSet = "UTF-8";
              // Barcode detection runs on a copy whose source is the image minus a 20-pixel border
              // on each side, stretched back to full size. Any decoder or drawing exception is
              // swallowed, so HasBarCode then stays false and Transfer does not set the barcode
              // flag.
              using (Bitmap bmpBlank = new Bitmap(printImg.Width, printImg.Height))
              {
                  Graphics g = Graphics.FromImage(bmpBlank);
                  g.Clear(Color.White);
                  g.DrawImage(printImg, new RectangleF(0, 0, bmpBlank.Width, bmpBlank.Height),
                      new Rectangle(20, 20, printImg.Width - 20 * 2, printImg.Height - 20 * 2),
                      GraphicsUnit.Pixel);
                  g.Dispose();
                  Result result = barreader.Decode(bmpBlank);
                  if (result != null)
                  {
                      if (!string.IsNullOrEmpty(result.Text))
                      {
                          this.HasBarCode = true;
                      }
                  }
              }
          }
          catch
          {
          }

          this.InitImageData(printImg, pageLength);
          // Polls every 20 ms and pushes the next chunk only when the device reports its buffer is
          // not full. The completion check comes first, so no empty chunk is sent after the last
          // column.
          while (true)
          {
              Thread.Sleep(20);
              if (this._bCancelled) return false;
              if (!this.SendCmd(CMD_INQUIRY_STA, 0))
              {
                  SetMsg(string.Empty, "状态查询命令失败!");
                  return false;
              }
              if (this.DevCheckErrMsg(true))
              {
                  return false;
              }
              if (_SPptFlag.fStaReg.PrtSta)
              {
                  SetMsg("打印中...", string.Empty);
              }

              if (this._nCurrentColumnIndex == this._nColumnTotalCount)
              {
                  return true;
              }
              else if (!this._SPptFlag.mStaReg.BufFull)
              {
                  if (this._bCancelled) return false;
                  if (this.Transfer() != 1)
                  {
                      return false;
                  }
              }

          }
      }

      /// <summary>
      /// Renders the page onto a fresh white canvas whose width is the printable column count and
      /// whose height is MaxDotValue. It then hands the canvas to _imgCnvt and resets the column
      /// counters for Transfer.
      /// </summary>
      private void InitImageData(Bitmap bmpPrint, float pageLength)
      {
          GC.Collect();
          SetMsg("正在收集图像数据... ...", string.Empty);

          // Example: width 50, margins 2 and 2, DPI 8 gives (46*8+0.5) truncated = 368 columns.
          // The +0.5 rounds to the nearest column.
          _nColumnTotalCount = (int)((PrintSetting.MaterialWidthmm - PrintSetting.MarginLeft - PrintSetting.MarginRight) * PrintSetting.DPI + 0.5f);
          _nColumnLeftCount = _nColumnTotalCount;
          _nCurrentColumnIndex = 0;

          Bitmap bitImg = new Bitmap(this._nColumnTotalCount, PrintSetting.MaxDotValue, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
          Graphics graph = Graphics.FromImage(bitImg);
          graph.Clear(Color.White);
          int OffsetH = this.PrintSetting.OffsetH;
          // Centres the page vertically and then applies OffsetV. Example: height 672, image 600,
          // OffsetV 0 gives (72/2+0.5) truncated = 36 pixels from the top.
          int OffsetV = (int)((bitImg.Height - bmpPrint.Height) / 2.0f + 0.5f + this.PrintSetting.OffsetV);  //垂直方向居中打印
          // The source rectangle starts MarginLeft*DPI pixels into the image, so the left margin
          // is cropped from the bitmap. OffsetH shifts the result on the canvas.
          graph.DrawImage(bmpPrint, new RectangleF(OffsetH, OffsetV, bitImg.Width, bmpPrint.Height),
              new RectangleF((int)(this.PrintSetting.MarginLeft * this.PrintSetting.DPI), 0, bitImg.Width, bmpPrint.Height), GraphicsUnit.Pixel);
          graph.Dispose();

          _imgCnvt.SetImg(bitImg);
          bitImg.Dispose();
          GC.Collect(0);
      }

      /// <summary>
      /// Sends one chunk of at most nMax columns and returns 1 on success or 2 on any write, read
      /// or command failure. Holding the lock keeps other SendCmd calls on this object from
      /// interleaving with the bulk packets.
      /// </summary>
      private int Transfer()
      {
          lock (this)
          {
              int BulkBytes = 508;
              int nSendLen = 14;
              int nMax = 194;
              int nBoundary = 84;

              byte[] btHeader = new byte[14];
              btHeader[0] = 0;
              btHeader[1] = 0;

              // Header byte 2 is a flag set: bit 0 means a barcode was found, bit 1 marks a page's
              // first chunk, bit 2 its last chunk, and bit 3 the last chunk of the last queued
              // page.
              if (this.HasBarCode)
              { //有条码
                  btHeader[2] |= (1 << 0);
              }

              if (_nCurrentColumnIndex == 0)
              {
                  btHeader[2] |= (1 << 1);
              }
              ushort wType = (ushort)PrintSetting.MaterialCode;
              // High nibble carries the material code and low nibble the deepness. Values beyond 4
              // bits spill into the other nibble or are cut off by the byte cast.
              btHeader[3] |= (byte)(wType << 4);
              btHeader[3] |= (byte)PrintSetting.Deepness;

              // Example: 500 columns go out as 194, 194, then 112, and only the 112-column chunk
              // gets bit 2.
              if (_nColumnLeftCount > nMax)
              {
                  btHeader[4] = (byte)nMax;
              }
              else
              {
                  btHeader[4] = (byte)_nColumnLeftCount;
                  btHeader[2] |= (1 << 2);
                  // PrintImages still holds the current page at this point, because DoPrint
                  // removes it only after PrintImage returns. A count of 1 therefore means this is
                  // the final page.
                  if (!(this.PrintImages.Count > 1))
                  {
                      btHeader[2] |= (1 << 3);
                  }
              }
              btHeader[5] = 0;
              btHeader[6] = (byte)nBoundary;
              btHeader[7] = 0;
              // The left skip and the right padding go only in the first chunk, as 16-bit
              // little-endian values clamped at zero. The byte casts keep only the low 16 bits.
              if (_nCurrentColumnIndex == 0)
              {
                  int skip = (int)((this.PrintSetting.MarginLeft - this.PrintSetting.HoleWidth-1) * this.PrintSetting.DPI + 0.5f);
                  skip = Math.Max(skip, 0);
                  btHeader[8] = (byte)skip;
                  btHeader[9] = (byte)(skip >> 8);

                  int dummy = (int)(this.PrintSetting.MarginRight * this.PrintSetting.DPI + 0.5f);
                  dummy = Math.Max(dummy, 0);
                  btHeader[10] = (byte)dummy;
                  btHeader[11] = (byte)(dummy >> 8);
              }
              btHeader[12] = 0;
              btHeader[13] = 0;

              Array.Clear(_btBuf, 0, _btBuf.Length);
              Array.Copy(btHeader, _btBuf, 14);

              ushort nColumn = 0;
              if (_nColumnLeftCount > nMax)
              {
                  _nColumnLeftCount -= nMax;
                  nColumn = (ushort)nMax;
                  // Asks the converter for nColumn columns starting at the current index. If it
                  // returns null, the chunk goes out with a header only, yet the index still
                  // advances.
                  byte[] bt = _imgCnvt.GetBytes(240, _nCurrentColumnIndex, nColumn);
                  if (bt != null)
                  {
                      Array.Copy(bt, 0, _btBuf, 14, bt.Length);
                      nSendLen += bt.Length;
                  }
                  _nCurrentColumnIndex += nColumn;
              }
              else
              {
                  nColumn = (ushort)_nColumnLeftCount;
                  byte[] bt = _imgCnvt.GetBytes(240, _nCurrentColumnIndex, nColumn);
                  if (bt != null)
                  {
                      Array.Copy(bt, 0, _btBuf, 14, bt.Length);
                      nSendLen += bt.Length;
                  }
                  _nCurrentColumnIndex += nColumn;
              }

              // The checksum adds header bytes 2 to 13 plus the last byte of each 256-byte block
              // of the whole 16384-byte buffer (offsets 255, 511 … 16383). It stores the low 16
              // bits little-endian in bytes 0 and 1.
              int sum = 0;
              for (int i = 2; i < 14; i++)
              {
                  sum += _btBuf[i];
              }
              for (int i = 0; i < 64; i++)
              {
                  sum += _btBuf[(i + 1) * 256 - 1];
              }
              _btBuf[0] = (byte)sum;
              _btBuf[1] = (byte)(sum >> 8);

              SetMsg("正在传送数据... ...", string.Empty);

              // The number of 508-byte payload slices is rounded up. Example: 14 header bytes plus
              // 1000 data bytes = 1014 gives (1014+507)/508 = 2 packets.
              int nByteValidFlag = (nSendLen + BulkBytes - 1) / BulkBytes;
              byte[] btSend = new byte[8 * 64] ;
              byte[] btRecv = new byte[4];
              for (int i = 0; i < nByteValidFlag; i++)
              {
                  Array.Clear(btSend, 0, btSend.Length);
                  
                  // Each 512-byte packet holds a 4-byte prefix: byte 0 is 1, byte 1 is 0x80 plus
                  // the slice index, and bytes 2–3 are the slice's byte offset in _btBuf,
                  // little-endian. The 508 payload bytes follow.
                  btSend[0] = 1 << 0;
                  btSend[1] = (byte)(((1 << 7)) + (i % nByteValidFlag));

                  ushort wPackIndex = (ushort)(BulkBytes * i);
                  btSend[2] = (byte)(wPackIndex & 0x00ff);
                  btSend[3] = (byte)((wPackIndex & 0xff00) >> 8);
                  // The final slice of a full buffer is cut at BufLength so the copy stays within
                  // _btBuf.
                  if ((((i + 1) * BulkBytes)) < BufLength)
                  {
                      Array.Copy(_btBuf, BulkBytes * i, btSend, 4, BulkBytes);
                  }
                  else
                  {
                      int inTempLength = BufLength - i * BulkBytes;
                      Array.Copy(_btBuf, BulkBytes * i, btSend, 4, inTempLength);
                  }
                  if (UsbCtrlFunc.BulkWrite(hdev, btSend, 8 * 64, 500) < 0)
                  {
                      SetMsg(string.Empty, "写错误!");
                      return 2;
                  }
                  // Each packet's 4-byte reply must be read before the next packet is written;
                  // only a read failure is checked, not the reply's contents.
                  if (UsbCtrlFunc.BulkRead(hdev, btRecv, 4, 500) < 0)
                  {
                      SetMsg(string.Empty, "读错误!");
                      return 2;
                  }
              }
              Thread.Sleep(50);
              // The buffer query goes through SendCmd, which refreshes _SPptFlag so the polling
              // loop in PrintImage sees the latest BufFull state.
              if (!SendCmd(CMD_BUF_FULL, 0))
              {
                  return 2;
              }
              Thread.Sleep(10);
              return 1;
          }
      }

      /// <summary>
      /// Polls up to 20 times, 500 ms apart (about 10 s), until the command-executing bit clears.
      /// Cancellation is checked only after each status read.
      /// </summary>
      private bool WaitComOk()
      {
          int times = 20;
          while (times > 0)
          {
              Thread.Sleep(500);
              if (!SendCmd(CMD_INQUIRY_STA, 0)) return false;
              if (!_SPptFlag.mStaReg.ComExeSta)
              { //命令成功
                  return true;
              }
              if (_bCancelled)
              {
                  return false;
              }
              times--;
          }
          return false;
      }

      /// <summary>
      /// Returns true if the printer is already idle or stops within 50 polls 120 ms apart (about 6
      /// s). It returns false if a request fails or the wait runs out.
      /// </summary>
      private bool StopPrint()
      {
          if (!SendCmd(CMD_INQUIRY_STA, 0)) return false;
          if (_SPptFlag.fStaReg.PrtSta)
          {
              if (!SendCmd(CMD_STOP_PRINT, 0))
              {
                  return false;
              }
              int times = 0;
              while (times < 50)
              {
                  Thread.Sleep(120);
                  if (!SendCmd(CMD_INQUIRY_STA, 0)) return false;
                  if (DevCheckErrMsg(true))
                  {
                      // state and error are empty here, and SetMsg ignores empty text, so this
                      // only re-raises the event with the error DevCheckErrMsg just set.
                      SetMsg(state , error);
                      return true;
                  }
                  if (!_SPptFlag.fStaReg.PrtSta)
                  {
                      SetMsg("打印被终止！", string.Empty);
                      return true;
                  }
                  times++;
              }
          }
          else
          {
              return true;
          }
          return false;
      }

      /// <summary>
      /// Returns true and reports exactly one message, for the first set flag in this fixed order.
      /// mStaReg flags are checked before fStaReg flags, so a ribbon-end in either register gives
      /// the same text.
      /// </summary>
      private bool DevCheckErrMsg(bool blnRuning)
      {
          if ((_SPptFlag.mStaReg.RibEnd))
          {
              SetMsg(string.Empty, "色带用完");
          }
          else if ((!_SPptFlag.mStaReg.ChkMatOk))
          {
              SetMsg(string.Empty, "色带出错");
          }
          else if ((_SPptFlag.mStaReg.RibRwErr))
          {
              SetMsg(string.Empty, "色带出错");
          }
          else if ((_SPptFlag.mStaReg.RibXhErr))
          {
              SetMsg(string.Empty, "色带出错");
          }
          else if ((_SPptFlag.mStaReg.SysErr))
          {
              SetMsg(string.Empty, "系统内部出错");
          }
          else if ((_SPptFlag.mStaReg.DMAErr))
          {
              SetMsg(string.Empty, "系统内部出错");
          }
          else if ((_SPptFlag.fStaReg.CoverOpen))
          {
              SetMsg(string.Empty, "上盖打开");
          }
          else if ((_SPptFlag.fStaReg.RibEnd))
          {
              SetMsg(string.Empty, "色带用完");
          }
          else if ((_SPptFlag.fStaReg.LabEnd))
          {
              SetMsg(string.Empty, "贴纸用完");
          }
          else if ((_SPptFlag.fStaReg.HeadGz))
          {
              SetMsg(string.Empty, "打印头故障");
          }
          else if ((_SPptFlag.fStaReg.QjgGz))
          {
              SetMsg(string.Empty, "清洁装置故障");
          }
          else
          {
              return false;
          }

          return true;
      }

      /// <summary>
      /// Only non-empty arguments overwrite the stored text, so an error message stays visible
      /// while later progress messages arrive. Exceptions thrown by event handlers are swallowed so
      /// they cannot abort printing.
      /// </summary>
      private void SetMsg(string des, string error)
      {
          try
          {
              if (!string.IsNullOrEmpty(des)) this.printResult.PrintDes = des;
              if (!string.IsNullOrEmpty(error)) this.printResult.ErrorMsg = error;
              ReportOutputSignal(printResult);
          }
          catch { }
      }
  }
}
