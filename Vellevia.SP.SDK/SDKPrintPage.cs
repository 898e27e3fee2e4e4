using System.Collections.Generic;

namespace Vellevia.SP.SDK {
    /// <summary>
    /// 每一页的设置参数
    /// </summary>
    public class SDKPrintPage {
        /// <summary>
        /// 重复次数
        /// </summary>
        public int Repeat { get; set; } = 1;

        /// <summary>
        /// 旋转
        /// </summary>
        public int Rotate { get; set; } = 0;

        /// <summary>
        /// 打印内容
        /// </summary>
        public List<SDKPrintPageDrawObject> DrawObjects { get; set; } = null;
    }
}
