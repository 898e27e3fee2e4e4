namespace Vellevia.SP.SDK {
    ///// <summary>
    ///// 材料参数
    ///// </summary>
    public class SDKPrintSet {
        /// <summary>
        /// 材料ID
        /// </summary>
        public int MaterialCode { get; set; } = 3;

        /// <summary>
        /// 标签的长度 MM
        /// </summary>
        public float MaterialHeightmm { get; set; } = 30.0F;

        /// <summary>
        ///  材料高度
        /// </summary>
        public float MaterialWidthmm { get; set; } = 50.0F;

        /// <summary>
        /// 材料左边距
        /// </summary>
        public float MarginLeft { get; set; } = 0;

        /// <summary>
        /// 材料右边距
        /// </summary>
        public float MarginRight { get; set; } = 0;

        /// <summary>
        /// 打穿孔的宽度
        /// </summary>
        public float HoleWidth { get; set; } = 0;

        /// <summary>
        /// 打印浓度系数
        /// </summary>
        public int Deepness { get; set; } = 4;

        /// <summary>
        /// 打印份数
        /// </summary>
        public int Copy { get; set; } = 1;

        /// <summary>
        /// 打印完一份再打印下一份
        /// </summary>
        public bool OneByOne { get; set; } = true;

        /// <summary>
        /// 重新计算打印宽度的系数
        /// </summary>
        public int MaxDotValue { get; set; } = 672;

        /// <summary>
        /// 打印机打印点数
        /// </summary>
        public float DPI { get; set; } = 11.8F;

        /// <summary>
        /// 水平偏移
        /// </summary>
        public int OffsetH { get; set; } = 0;

        /// <summary>
        /// 垂直偏移
        /// </summary>
        public int OffsetV { get; set; } = 0;
    }
}
