namespace Vellevia.T50PRO.SDK
{
    /// <summary>
    /// 打印结果
    /// </summary>
    public class PrintResult
    {
        /// <summary>
        /// 错误消息
        /// </summary>
        public string ErrorMsg { get; set; }
        /// <summary>
        /// 设备状态
        /// </summary>
        public DeviceState State { get; set; }
        /// <summary>
        /// 打印完成数量
        /// </summary>
        public int DevPrintedPageCount { get; set; }

        /// <summary>
        /// 总共打印页面数
        /// </summary>
        public int PrintPageTotalCount { get; set; }

        /// <summary>
        /// 打印描述
        /// </summary>
        public string PrintDes { get; set; }

    }
}
