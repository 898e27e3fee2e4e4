/*
 * Byte-valued material codes named by material, using values 3, 6, 9 and 10.
 */
namespace Vellevia.TP.SDK.Utils
{
    /// <summary>
    /// 打印材料(材料编号分段: 1-3, 4-6, 7-9, 10)
    /// </summary>
    public enum Material : byte
    {
        热敏白色连续纸 = 3,
        热敏黄色不干胶 = 6,
        热敏粉色PVC不干胶 = 9,
        热敏银色PET不干胶 = 10
    }
}
