/*
 * Carries firmware update data with no behaviour of its own. FirmwareVersion describes one
 * firmware release: its download address, update flags, content words and a random code.
 * FirmwareVersionParam bundles device type, version strings, serial, user and language values.
 * Only the property initializers run here; every other value is set and read from outside.
 */
using System;

namespace Vellevia.UsbDev
{
    /// <summary>
    /// 固件数据
    /// </summary>
    public class FirmwareVersion
    {        
        public string ID { get; set; }
        public int DeviceType { get; set; }
        /// <summary>
        /// 固件版本
        /// </summary>
        public string FirmwareVersionNo { get; set; }
        /// <summary>
        /// 固件描述
        /// </summary>
        public string FirmwareRemark { get; set; }
        /// <summary>
        /// 下载固件接口
        /// </summary>
        public string DownLoadUrl { get; set; }
        public bool NeedUpdate { get; set; }
        public bool ForceNeedUpdate { get; set; }
        public int ForceNeedUpdateVal { get; set; }

        public int FirmwareType { get; set; }

        /// <summary>
        /// Stays null until it is assigned, and the content is held as 16-bit words.
        /// </summary>
        public ushort[] FirmwareData { get; set; }
        /// <summary>
        /// Starts as 16 zeros, so a new object never has a null array here; assigning a new array
        /// replaces it without any length check.
        /// </summary>
        public int[] RandomCode { get; set; } = new int[16];
    }

    /// <summary>
    /// 固件升级参数
    /// </summary>
    public class FirmwareVersionParam
    {
        /// <summary>
        /// 打印机型号
        /// </summary>
        public int DeviceType { get; set; }
        /// <summary>
        /// 注销码
        /// </summary>
        public string RibbonVerNo { get; set; } = "";
        /// <summary>
        /// 标签码
        /// </summary>
        public string LabelVerNo { get; set; } = "";
        /// <summary>
        /// 注销码校验
        /// </summary>
        public string RibbonPasswordTableVerNo { get; set; } = "";
        /// <summary>
        /// 标签码校验
        /// </summary>
        public string LabelPasswordTableVerNo { get; set; } = "";
        public string PcbVerNo { get; set; } = "";
        public int[] Random { get; set; } = new int[16];
        /// <summary>
        /// 唯一设备码
        /// </summary>
        public string DeviceSn { get; set; } = "";
        /// <summary>
        /// This is the only string in FirmwareVersionParam without an initializer, so it is null on
        /// a new object while the other strings start empty.
        /// </summary>
        public string UserId { get; set; }
        public int Lang { get; set; }

        public bool NeedFirmwareData { get; set; }

    }
}
