/*
 * Bundles one print request: a settings object together with the list of pages to print.
 */
using System.Collections.Generic;

namespace Vellevia.LP.SDK
{
    public class SDKLPParamter
    {
        /// <summary>
        /// 打印设置
        /// </summary>
        public SDKPrintSet PrintSet { get; set; }

        /// <summary>
        /// 打印文件集（一组图片或pdf转换的图片）
        /// </summary>
        public List<SDKPrintPage> PrintPages { get; set; }
    }
}
