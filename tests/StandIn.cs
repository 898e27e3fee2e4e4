using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SdkTests
{
    /// <summary>
    /// Points stubs/printer (libusb-1.0.so next to this assembly) at its printers and a fresh
    /// capture file before each test, and reads back what a printer captured.
    /// </summary>
    public abstract class StandIn
    {
        public const string Printers = "2027:usb:LP0001,2024:usb:SP0001,2026:hid:SP0002,202c:hid:TP0001,202e:hid:TP0002,2029:usb:TP0003,138a:hid:T50P0001";

        static readonly string capture = Path.Combine(Path.GetTempPath(), "vellevia-capture-" + Guid.NewGuid().ToString("N") + ".txt");

        protected StandIn()
        {
            Environment.SetEnvironmentVariable("VELLEVIA_PRINTERS", Printers);
            Environment.SetEnvironmentVariable("VELLEVIA_CAPTURE", capture);
            File.Delete(capture);
        }

        protected static string PathOf(IEnumerable<string> paths, string serial)
        {
            return paths.Single(p => p.EndsWith("#" + serial));
        }

        /// <summary>Capture lines of one printer, split at spaces (what, serial, ...).</summary>
        protected static List<string[]> Captured(string serial)
        {
            if (!File.Exists(capture))
            {
                return new List<string[]>();
            }
            return File.ReadLines(capture).Select(l => l.Split(' ')).Where(p => p[1] == serial).ToList();
        }

        protected static List<byte[]> Blocks(string serial)
        {
            return Captured(serial).Where(p => p[0] == "block")
                .Select(p => Enumerable.Range(0, p[2].Length / 2).Select(i => Convert.ToByte(p[2].Substring(i * 2, 2), 16)).ToArray())
                .ToList();
        }

        protected static List<string> Requests(string serial)
        {
            return Captured(serial).Where(p => p[0] == "req").Select(p => p[2] + " " + p[3]).ToList();
        }

        /// <summary>
        /// Blocks with the common 14-byte header: byte 2 flags first column 0x02, page end 0x04,
        /// print end 0x08. Checks the page count and that only the last block ends the print.
        /// </summary>
        protected static void AssertPages(List<byte[]> blocks, int pages)
        {
            Assert.Equal(pages, blocks.Count(b => (b[2] & 0x02) != 0));
            Assert.Equal(pages, blocks.Count(b => (b[2] & 0x04) != 0));
            Assert.Equal(new[] { blocks.Count - 1 }, blocks.Select((b, i) => (b[2] & 0x08) != 0 ? i : -1).Where(i => i >= 0));
        }
    }
}
