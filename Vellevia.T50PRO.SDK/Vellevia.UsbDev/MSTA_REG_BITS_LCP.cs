/*
 * Holds sixteen int fields named bit0 to bit15, one each.
 */
namespace Vellevia.UsbDev
{
    public struct MSTA_REG_BITS_LCP
    {
        public int bit0, bit1, bit2, bit3, bit4, bit5, bit6, bit7, bit8, bit9, bit10, bit11, bit12, bit13, bit14, bit15;
    }
}
