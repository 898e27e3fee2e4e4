/*
 * Sequential value type holding a size, then vendor, product and version identifiers.
 */
namespace Vellevia.UsbDev
{
    public struct HIDD_ATTRIBUTES
    {
        public int Size;

        public ushort VendorID;

        public ushort ProductID;

        public ushort VersionNumber;
    }
}
