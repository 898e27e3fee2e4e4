/*
 * Finds Vellevia USB devices through libusb-1.0, names each by a path string, and opens, controls,
 * reads and writes them by handle. ForEachDevice is the single walk over the bus. It initialises
 * the shared libusb context through IsEnabled on first use. It builds each device's path from
 * vendor ID, product ID, whether its first interface is HID, and its ASCII serial. It then hands
 * path and device to a callback that can stop the walk. FindDevPaths and OpenByPath are both such
 * callbacks, so a listed path matches the exact string OpenByPath compares against. The returned
 * handle feeds VendorReq, BulkWrite and BulkRead until CloseHandle or CloseDev releases it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Vellevia.UsbDev
{
    /// <summary>
    /// USB 打印机通讯(libusb-1.0)
    /// 设备路径: usb#vid_XXXX&amp;pid_XXXX#序列号, HID 接口的设备路径带 &amp;mi_00
    /// </summary>
    public class UsbCtrlFunc
    {
        /// <summary>
        /// Vellevia 厂商ID
        /// </summary>
        public const ushort VendorId = 0x3E75;
        /// <summary>
        /// Bulk endpoint 1 in both directions; per USB, the high bit 0x80 marks the IN endpoint.
        /// </summary>
        const byte EP_OUT = 0x01;
        const byte EP_IN = 0x81;
        /// <summary>
        /// bmRequestType for a device-to-host, vendor, device-recipient control transfer, as USB
        /// encodes it.
        /// </summary>
        const byte REQ_VENDOR_IN = 0xC0;
        /// <summary>
        /// USB interface class code for HID, compared with the first interface's bInterfaceClass.
        /// </summary>
        const byte CLASS_HID = 3;
        /// <summary>
        /// OpenByPath returns this when no device opens, and CloseHandle checks it, so -1 is never
        /// passed to libusb_close.
        /// </summary>
        const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// libusb context shared by every call; it stays zero until IsEnabled initialises it, and
        /// nothing here releases it.
        /// </summary>
        static IntPtr _ctx = IntPtr.Zero;

        /// <summary>
        /// Managed copy of libusb's device descriptor; field order and sizes must match the native
        /// struct for the out parameter to fill correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct DeviceDescriptor
        {
            public byte bLength, bDescriptorType;
            public ushort bcdUSB;
            public byte bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
            public ushort idVendor, idProduct, bcdDevice;
            public byte iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
        }

        /// <summary>
        /// Leading part of libusb's config descriptor, read only to reach Interface; sequential
        /// layout pads so Interface lands at the native pointer offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct ConfigDescriptor
        {
            public byte bLength, bDescriptorType;
            public ushort wTotalLength;
            public byte bNumInterfaces, bConfigurationValue, iConfiguration, bmAttributes, MaxPower;
            /// <summary>
            /// Native interface array; its first element begins with the altsetting array pointer
            /// that ForEachDevice reads.
            /// </summary>
            public IntPtr Interface;
        }

        /// <summary>
        /// Each of these returns 0, or a count, on success and a negative libusb error code on
        /// failure, as the checks below assume.
        /// </summary>
        [DllImport("libusb-1.0")] static extern int libusb_init(out IntPtr ctx);
        [DllImport("libusb-1.0")] static extern IntPtr libusb_get_device_list(IntPtr ctx, out IntPtr list);
        [DllImport("libusb-1.0")] static extern void libusb_free_device_list(IntPtr list, int unrefDevices);
        [DllImport("libusb-1.0")] static extern int libusb_get_device_descriptor(IntPtr dev, out DeviceDescriptor desc);
        [DllImport("libusb-1.0")] static extern int libusb_get_config_descriptor(IntPtr dev, byte index, out IntPtr config);
        [DllImport("libusb-1.0")] static extern void libusb_free_config_descriptor(IntPtr config);
        [DllImport("libusb-1.0")] static extern int libusb_open(IntPtr dev, out IntPtr handle);
        [DllImport("libusb-1.0")] static extern void libusb_close(IntPtr handle);
        [DllImport("libusb-1.0")] static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, byte[] data, int length);
        [DllImport("libusb-1.0")] static extern int libusb_set_auto_detach_kernel_driver(IntPtr handle, int enable);
        [DllImport("libusb-1.0")] static extern int libusb_claim_interface(IntPtr handle, int interfaceNumber);
        [DllImport("libusb-1.0")] static extern int libusb_control_transfer(IntPtr handle, byte requestType, byte request, ushort value, ushort index, byte[] data, ushort length, uint timeout);
        [DllImport("libusb-1.0")] static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);

        [DllImport("kernel32.dll")]
        public static extern int FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, ref string lpBuffer, int nSize, int Arguments);

        /// <summary>
        /// Packs a Windows language ID with the sub-language from bit 10 up, e.g. primary 0x09 and
        /// sub 0x01 give (1 &lt;&lt; 10) | 9 = 0x409.
        /// </summary>
        public static int MAKELANGID(int primary, int sub)
        {
            return (sub << 10) | primary;
        }

        /// <summary>
        /// libusb 是否可用
        /// </summary>
        public static bool IsEnabled
        {
            // A failed or throwing libusb_init leaves _ctx zero, so every later read retries; a
            // missing native library reads as false instead of throwing.
            get
            {
                if (_ctx == IntPtr.Zero)
                {
                    try
                    {
                        libusb_init(out _ctx);
                    }
                    catch (DllNotFoundException)
                    {
                    }
                }
                return _ctx != IntPtr.Zero;
            }
        }

        /// <summary>
        /// 获取厂商接口(非HID)打印机的设备路径
        /// </summary>
        public static List<string> GetDevPaths()
        {
            return FindDevPaths(false);
        }

        /// <summary>
        /// Splits devices on the "&amp;mi_00" marker, which ForEachDevice adds only for HID
        /// devices; the callback returns false, so every device is visited.
        /// </summary>
        protected static List<string> FindDevPaths(bool hid)
        {
            var paths = new List<string>();
            ForEachDevice((path, dev) =>
            {
                if (path.Contains("&mi_00") == hid)
                {
                    paths.Add(path);
                }
                return false;
            });
            return paths;
        }

        /// <summary>
        /// 遍历 Vellevia 设备, action 返回 true 时停止
        /// </summary>
        static void ForEachDevice(Func<string, IntPtr, bool> action)
        {
            if (!IsEnabled)
            {
                return;
            }
            // libusb returns the device count or a negative error; a negative count skips both the
            // loop and the free below.
            long count = (long)libusb_get_device_list(_ctx, out IntPtr list);
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // The list is a native array of device pointers, so entry i sits at byte
                    // offset i * IntPtr.Size.
                    IntPtr dev = Marshal.ReadIntPtr(list, i * IntPtr.Size);
                    // A device is skipped before any config memory is held if its descriptor can't
                    // be read, it has another vendor ID, or config 0 is unreadable.
                    if (libusb_get_device_descriptor(dev, out DeviceDescriptor desc) != 0 || desc.idVendor != VendorId
                        || libusb_get_config_descriptor(dev, 0, out IntPtr config) != 0)
                    {
                        continue;
                    }
                    // interface[0].altsetting[0].bInterfaceClass
                    IntPtr altsetting = Marshal.ReadIntPtr(Marshal.PtrToStructure<ConfigDescriptor>(config).Interface);
                    // bInterfaceClass is byte 5 of an interface descriptor, after bLength,
                    // bDescriptorType, bInterfaceNumber, bAlternateSetting and bNumEndpoints.
                    bool hid = Marshal.ReadByte(altsetting, 5) == CLASS_HID;
                    // Freed right after the class byte is read, because altsetting points into
                    // this memory.
                    libusb_free_config_descriptor(config);

                    // If the device won't open or reports no serial, the path ends in a bare "#".
                    string sn = "";
                    if (libusb_open(dev, out IntPtr handle) == 0)
                    {
                        byte[] buf = new byte[64];
                        int len = libusb_get_string_descriptor_ascii(handle, desc.iSerialNumber, buf, buf.Length);
                        if (len > 0)
                        {
                            sn = Encoding.ASCII.GetString(buf, 0, len);
                        }
                        libusb_close(handle);
                    }
                    // IDs are four lower-case hex digits, e.g. product 0x1A2B without HID gives
                    // "usb#vid_3e75&pid_1a2b#SN"; OpenByPath compares against this text exactly.
                    string path = $"usb#vid_{desc.idVendor:x4}&pid_{desc.idProduct:x4}{(hid ? "&mi_00" : "")}#{sn}";
                    if (action(path, dev))
                    {
                        break;
                    }
                }
            }
            finally
            {
                // The second argument 1 also drops the list's reference on each device.
                if (count > 0)
                {
                    libusb_free_device_list(list, 1);
                }
            }
        }

        /// <summary>
        /// 由设备路径取得设备类型(产品ID)
        /// </summary>
        public static int GetDevType(string devPath)
        {
            // Reads the four hex digits after "pid_", so "usb#vid_3e75&pid_1a2b#SN" gives 0x1A2B.
            // A path without "pid_" gives 0, and fewer than four characters after it make
            // Substring throw.
            int i = devPath.ToLower().IndexOf("pid_");
            return i < 0 ? 0 : Convert.ToInt32(devPath.Substring(i + 4, 4), 16);
        }

        static bool IsType(int devType, string prefix)
        {
            // A value with no DeviceType member gives a null name, which reads as "" and so as
            // false.
            return (Enum.GetName(typeof(DeviceType), devType) ?? "").StartsWith(prefix);
        }

        public static bool IsLP(int devType)
        {
            return IsType(devType, "Vellevia_LP");
        }

        public static bool IsSP(int devType)
        {
            return IsType(devType, "Vellevia_SP");
        }

        public static bool IsMP(int devType)
        {
            return IsType(devType, "Vellevia_MP");
        }

        public static bool IsTP2000(int devType)
        {
            return IsType(devType, "Vellevia_TP2000");
        }

        /// <summary>
        /// "Vellevia_TP" is a prefix of "Vellevia_TP2000", so every value IsTP2000 accepts passes
        /// here too. The listed IDs pass even without a matching member.
        /// </summary>
        public static bool IsTP(int devType)
        {
            // TP 系列及 TPPrintUtil 接受的其它产品ID
            return IsType(devType, "Vellevia_TP") || Array.IndexOf(new[] { 0x3104, 0x202E, 0x202F, 0x2080, 0x2081 }, devType) >= 0;
        }

        /// <summary>
        /// 打开设备, 失败返回 -1
        /// </summary>
        public static nint OpenByPath(string devPath)
        {
            // Stays -1 unless a device with exactly this path both opens and claims interface 0.
            nint hdev = INVALID_HANDLE_VALUE;
            ForEachDevice((path, dev) =>
            {
                if (path != devPath || libusb_open(dev, out IntPtr handle) != 0)
                {
                    return false;
                }
                // Lets libusb detach a kernel driver while the interface is claimed; the result is
                // not checked.
                libusb_set_auto_detach_kernel_driver(handle, 1);
                if (libusb_claim_interface(handle, 0) != 0)
                {
                    // A device that opens but won't be claimed is closed, and the walk goes on to
                    // the next device.
                    libusb_close(handle);
                    return false;
                }
                hdev = handle;
                return true;
            });
            return hdev;
        }

        /// <summary>
        /// Ignores -1, so closing after a failed OpenByPath does nothing; the caller's variable is
        /// left unchanged.
        /// </summary>
        public static void CloseHandle(nint hdev)
        {
            if (hdev != INVALID_HANDLE_VALUE)
            {
                libusb_close(hdev);
            }
        }

        /// <summary>
        /// Resets the caller's handle to -1, so a second CloseDev on the same variable does
        /// nothing.
        /// </summary>
        public static void CloseDev(ref nint hdev)
        {
            CloseHandle(hdev);
            hdev = INVALID_HANDLE_VALUE;
        }

        /// <summary>
        /// 厂商命令, 返回应答字节数, 失败返回负数
        /// </summary>
        public static int VendorReq(nint hdev, byte request, ushort value, byte[] answer, int timeout)
        {
            // Vendor IN request with wIndex 0 that reads up to answer.Length bytes; the timeout is
            // in milliseconds.
            return libusb_control_transfer(hdev, REQ_VENDOR_IN, request, value, 0, answer, (ushort)answer.Length, (uint)timeout);
        }

        public static int BulkWrite(nint hdev, byte[] data, int length, int timeout)
        {
            // On timeout libusb returns an error code even if part of the data moved, so no
            // partial count is reported.
            int ret = libusb_bulk_transfer(hdev, EP_OUT, data, length, out int transferred, (uint)timeout);
            return ret < 0 ? ret : transferred;
        }

        public static int BulkRead(nint hdev, byte[] data, int length, int timeout)
        {
            int ret = libusb_bulk_transfer(hdev, EP_IN, data, length, out int transferred, (uint)timeout);
            return ret < 0 ? ret : transferred;
        }
    }
}
