/*
 * Holds the outcome of a print job in plain settable properties: an error message, a status
 * description, a device state, and the printed and total label counts.
 */
namespace Vellevia.SP.SDK {
    public class PrintResult {
        public string ErrorMsg { get; set; }

        /// <summary>
        /// 当前打印的状态
        /// </summary>
        public string PrintDes { get; set; }

        public DeviceState State { get; set; }

        /// <summary>
        /// 已打印的标签数
        /// </summary>
        public int DevPrintedPageCount { get; set; }

        /// <summary>
        /// 总计要打印的标签数
        /// </summary>
        public int PrintPageTotalCount { get; set; }
    }
}
