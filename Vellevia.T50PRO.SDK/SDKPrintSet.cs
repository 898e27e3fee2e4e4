namespace Vellevia.T50PRO.SDK
{
    /// <summary>
    /// 打印配置
    /// </summary>
    public class SDKPrintSet
    {
        /// <summary>
        /// 纸张类型
        /// </summary>
        public int PaperType { get; set; } = 1;
        /// <summary>
        /// 纸张高度(字体打印为0)
        /// </summary>
        public int Height { get; set; } = 30;
        /// <summary>
        /// 纸张宽度
        /// </summary>
        public int Width { get; set; } = 50;
        /// <summary>
        /// 间隙
        /// </summary>
        public int Gap { get; set; } = 3;
        /// <summary>
        /// 速度
        /// </summary>
        public int Speed { get; set; } = 60;
        /// <summary>
        /// 浓度
        /// </summary>
        public int Deepness { get; set; } = 4;
        /// <summary>
        /// 打印份数
        /// </summary>
        public int Copy { get; set; } = 1;
        /// <summary>
        /// 是否为逐份打印
        /// </summary>
        public bool OneByOne { get; set; } = true;

        /// <summary>
        /// Defaults to 384. This class does not tie it to Width or DPI, so changing one does not
        /// adjust the others.
        /// </summary>
        public int MaxDotValue { get; set; } = 384;


        /// <summary>
        /// This is the only float setting here, so a fractional value is kept as given. It defaults
        /// to 8.
        /// </summary>
        public float DPI { get; set; } = 8;

        /// <summary>
        /// 打印方向(0水平,1垂直)
        /// </summary>
        public int Direction { get; set; }
        /// <summary>
        /// 偏移横向
        /// </summary>
        public int OffsetH { get; set; }
        /// <summary>
        /// 偏移纵向
        /// </summary>
        public int OffsetV { get; set; }


    }
}
