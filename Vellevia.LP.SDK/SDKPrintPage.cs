using System.Collections.Generic;

namespace Vellevia.LP.SDK
{
    /// <summary>
    /// Width defaults to 20, Repeat to 1 and Rotate to 0, but DrawObjects starts null rather than
    /// empty.
    /// </summary>
    public class SDKPrintPage
    {
        /// <summary>
        /// 宽度
        /// </summary>
        public int Width { get; set; } = 20;

        /// <summary>
        /// 打印份数
        /// </summary>
        public int Repeat { get; set; } = 1;

        /// <summary>
        /// 旋转方向
        /// </summary>
        public int Rotate { get; set; } = 0;

        /// <summary>
        /// 打印图片
        /// </summary>
        public List<SDKPrintPageDrawObject> DrawObjects { get; set; }
    }
}
