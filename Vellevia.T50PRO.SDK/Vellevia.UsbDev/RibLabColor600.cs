/*
 * Same ten colours and byte values as RibLabColor, but a separate type, so converting needs a
 * cast.
 */
namespace Vellevia.UsbDev
{
    public enum RibLabColor600 : byte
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
