/*
 * Holds a snapshot of print progress counters, cut and buffer flags and a device handle. Clone
 * copies it field by field, and FormatMessage turns an error number into text through UsbCtrlFunc.
 */
using System;

namespace Vellevia.UsbDev
{
    public class PrintingControl
    {
        public int CurrentFrame;
        public int FrameTransferred;
        public int FrameLeft;
        public int ColumnLeft;
        public int ErrorCode;
        public bool PrintingStarted;
        public bool HalfCutStarted;
        public bool FullCutStarted;

        public ushort CheckSum;
        public int CurrentBuf;
        public bool Buf1Valid;
        public bool Buf2Valid;
        public bool Buf3Valid;
        public int BufWaitForPrint;

        public int Copy;
        public int SNCount;
        public int PagePrinted;
        public int CurrentPage;
        public int CurrentSubPage;

        /// <summary>
        /// Defaults to -1 rather than 0. Clone copies the value, so a clone holds the same handle.
        /// </summary>
        public nint DevHandle = -1;

        /// <summary>
        /// Passes nError with fixed flags and a language id from UsbCtrlFunc.MAKELANGID(0, 1). The
        /// text comes back through ref msg, which starts empty, so an empty string is returned if
        /// nothing is written.
        /// </summary>
        public static string FormatMessage(int nError)
        {
            string msg = "";
            UsbCtrlFunc.FormatMessage(
                0x1300, 
                IntPtr.Zero, 
                nError,
                UsbCtrlFunc.MAKELANGID(0, 1),
                ref msg, 
                0, 
                0);
            return msg;
        }

        /// <summary>
        /// All twenty fields are value types and each is copied, so the clone shares no state with
        /// the original. A field added to the class must be added here too, or the clone keeps its
        /// default.
        /// </summary>
        public PrintingControl Clone()
        {
            return new()
            {
                Buf1Valid = Buf1Valid,
                Buf2Valid = Buf2Valid,
                Buf3Valid = Buf3Valid,
                BufWaitForPrint = BufWaitForPrint,
                CheckSum = CheckSum,
                ColumnLeft = ColumnLeft,
                Copy = Copy,
                CurrentBuf = CurrentBuf,
                CurrentFrame = CurrentFrame,
                CurrentPage = CurrentPage,
                CurrentSubPage = CurrentSubPage,
                DevHandle = DevHandle,
                ErrorCode = ErrorCode,
                FrameLeft = FrameLeft,
                FrameTransferred = FrameTransferred,
                FullCutStarted = FullCutStarted,
                HalfCutStarted = HalfCutStarted,
                PagePrinted = PagePrinted,
                PrintingStarted = PrintingStarted,
                SNCount = SNCount,
            };
        }
    }

}
