namespace Vellevia.LP.SDK
{
    /// <summary>
    /// 设备状态枚举
    /// </summary>
    public enum DeviceState
    {
        /// <summary>
        /// 设备等待状态
        /// </summary>
        Waiting = 0,

        /// <summary>
        /// 状态检查状态
        /// </summary>
        CheckDevice = 1,

        /// <summary>
        /// 打印状态
        /// </summary>
        Printting = 2,

        /// <summary>
        /// 停止打印状态
        /// </summary>
        AbortPrint = 3,

        /// <summary>
        /// 完成
        /// </summary>
        Completed = 4,

        /// <summary>
        /// 总线复位状态
        /// </summary>
        ResetDevice = 5,
    }
}
