namespace Vellevia.LP.SDK
{
    /// <summary>
    /// 打印设置集
    /// </summary>
    public class SDKPrintSet
    {
        /// <summary>
        /// 材料编号（默认5）
        ///  0~4（准备2个字节打印头的材料组）-
        ///  5~7（准备1个字节打印头的材料组）
        ///  1：                    12mm 标签带
        ///  2：                    9mm 标签带
        ///  3：                    24mm标签带
        ///  4：                    6mm 标签带
        ///  5：                    9mm 标签带
        ///  6：                    18mm标签带
        ///  7：                    36mm标签带
        /// </summary>
        public int MaterialCode { get; set; } = 5;

        /// <summary>
        /// 材料高度（默认7mm，与材料编号无关，是实际用来安排打印输出时的参数）
        /// </summary>
        public float MaterialHeightmm { get; set; } = 7;

        /// <summary>
        ///  打印区域高度(默认160)
        /// 2根打印针传送的数据有效范围，0~320，而该机型1根打印针传送的数据有效范围是0~160.
        /// </summary>
        public int PrintHeightdot { get; set; } = 160;

        /// <summary>
        /// 切刀模式:
        /// 0：不开启切刀
        /// 1：半切模式
        /// 2：全切模式
        /// 3：走纸10cm
        /// </summary>
        public int CutType { get; set; } = 1;

        /// <summary>
        /// 打印浓度:1~8
        /// </summary>
        public int Deepness { get; set; } = 4;

        /// <summary>
        /// 打印份数
        /// </summary>
        public int Copy { get; set; } = 1;

        /// <summary>
        /// 一份一份打印
        /// </summary>
        public bool OneByOne { get; set; } = true;

        /// <summary>
        /// 打印最大分辨率
        /// </summary>
        public int MaxDotValue { get; set; } = 160;

        /// <summary>
        /// 分辨率
        /// </summary>
        public float DPI { get; set; } = 8;

        /// <summary>
        /// 偏移量（水平）
        /// </summary>
        public int OffsetH { get; set; }

        /// <summary>
        /// 偏移量（垂直）
        /// </summary>
        public int OffsetV { get; set; }

        /// <summary>
        /// Getter-only and always false. Unlike every other setting here it has no setter, so
        /// callers cannot switch it on, and an object initializer that assigns it will not compile.
        /// </summary>
        public bool IsAuto { get => false; }
    }
}
