/*
 * Holds print job parameters as settable properties; those without an initializer start at zero,
 * the others at the defaults shown.
 */
namespace Vellevia.UsbDev
{
    public class PrintSetting
    {
        public int Direction { get; set; }
        public int OffsetH { get; set; }
        public int OffsetV { get; set; }

        public int PaperType { get; set; } = 1;
        public int Height { get; set; } = 30;
        public int Width { get; set; } = 50;
        public int Gap { get; set; } = 3;
        public int Speed { get; set; } = 60;
        public int Deepness { get; set; } = 4;
        public int Copy { get; set; } = 1;
        public bool OneByOne { get; set; } = true;
        public int MaxDotValue { get; set; } = 384;
        public float DPI { get; set; } = 8f;

        /// <summary>
        /// The material, cut, margin and hole properties have no default and read 0 until assigned.
        /// </summary>
        public int MaterialCode { get; set; }
        public int CutType { get; set; }
        public float MaterialHeightmm { get; set; }
        public float MaterialWidthmm { get; set; }
        public int PrintHeightdot { get; set; }
        public float MarginLeft { get; set; }
        public float MarginRight { get; set; }
        public float HoleWidth { get; set; }
        /// <summary>
        /// 切刀间隔(每几张切一次)
        /// </summary>
        public int Interval { get; set; } = 1;
    }

}
