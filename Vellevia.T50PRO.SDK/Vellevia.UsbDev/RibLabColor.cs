/*
 * Lists ten colours stored as bytes, numbered from Orange 0 to Silver 9.
 */
namespace Vellevia.UsbDev
{
    public enum RibLabColor : byte
    {
        Orange,
        Transparent,
        White,
        Black,
        Red,
        Blue,
        Yellow,
        Green,
        Pink,
        Silver
    }
}
