using System.Collections.Generic;

namespace Vellevia.T50PRO.SDK
{
    /// <summary>
    /// 打印页面
    /// </summary>
    public class SDKPrintPage
    {
        /// <summary>
        /// 页面上绘制的对应 DrawObjs
        /// </summary>
        public List<SDKPrintPageDrawObject> DrawObjects { get; set; }
        /// <summary>
        /// 打印重复页数
        /// </summary>
        public int Repeat { get; set; } = 1;
    }
}
