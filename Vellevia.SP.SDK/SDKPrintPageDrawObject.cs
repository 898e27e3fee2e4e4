namespace Vellevia.SP.SDK {
    /// <summary>
    /// 打印内容布局
    /// </summary>
    public class SDKPrintPageDrawObject {
        /// <summary>
        /// 打印区起始X坐标
        /// </summary>
        public decimal X { get; set; }
        /// <summary>
        /// 打印区起始Y坐标
        /// </summary>
        public decimal Y { get; set; }
        /// <summary>
        /// 打印区宽度
        /// </summary>
        public decimal Width { get; set; }
        /// <summary>
        /// 打印区高度
        /// </summary>
        public decimal Height { get; set; }
        /// <summary>
        /// 打印内容
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// 对齐方式 0左 1中 2右
        /// </summary>
        public int Align { get; set; }
        /// <summary>
        /// 字体名字,如:Arial
        /// </summary>
        public string FontName { get; set; }
        /// <summary>
        /// 字体样式
        /// </summary>
        public int FontStyle { get; set; }
        /// <summary>
        /// 字体大小(毫米)
        /// </summary>
        public string FontSize { get; set; }
        /// <summary>
        /// 内容格式:TEXT,SYMBOL,EAN_13,CODE_128,CODE_39,QRCODE,IMAGE
        /// </summary>
        public string Format { get; set; }
    }
}
