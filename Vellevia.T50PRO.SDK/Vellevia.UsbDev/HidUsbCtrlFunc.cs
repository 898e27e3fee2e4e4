using System;
using System.Collections.Generic;

namespace Vellevia.UsbDev
{
    /// <summary>
    /// HID 接口打印机通讯(libusb-1.0), 设备路径带 mi_00
    /// </summary>
    public class HidUsbCtrlFunc : UsbCtrlFunc
    {
        /// <summary>
        /// 获取 HID 接口打印机的设备路径
        /// </summary>
        public new static List<string> GetDevPaths()
        {
            // "new" hides the base GetDevPaths, so a call through a UsbCtrlFunc-typed reference
            // still runs the base version.
            return FindDevPaths(true);
        }

        public static void CloseDev(IntPtr hdev)
        {
            CloseHandle(hdev);
        }
    }
}
