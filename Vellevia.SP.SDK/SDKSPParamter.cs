/*
 * Bundles the inputs for one SDK print call: one set of material settings plus the list of pages.
 */
using System.Collections.Generic;

namespace Vellevia.SP.SDK {
    /// <summary>
    /// 调用SDK 打印所需要的参数
    /// </summary>
    public class SDKSPParamter {
        public SDKPrintSet PrintSet { get; set; }

        public List<SDKPrintPage> PrintPages { get; set; }
    }
}
