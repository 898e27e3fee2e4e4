using System.Collections.Generic;

namespace Vellevia.T50PRO.SDK
{
    /// <summary>
    /// SDK进行 打印 的参数
    /// </summary>
    public class SDKSPParamter
    {
        /// <summary>
        /// 打印设置
        /// </summary>
        public SDKPrintSet PrintSet { get; set; }
        /// <summary>
        /// 打印页面
        /// </summary>
        public List<SDKPrintPage> PrintPages { get; set; }
    }
}
