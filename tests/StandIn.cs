using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using ZXing;

namespace SdkTests
{
    /// <summary>
    /// Points stubs/printer (libusb-1.0.so next to this assembly) at its printers and a fresh
    /// capture file before each test, and reads back what a printer captured.
    /// </summary>
    public abstract class StandIn
    {
        /// <summary>
        /// Entries are hex product id, transport and serial, for example 2027:usb:LP0001.
        /// </summary>
        public const string Printers = "2027:usb:LP0001,2024:usb:SP0001,2026:hid:SP0002,202c:hid:TP0001,202e:hid:TP0002,2029:usb:TP0003,138a:hid:T50P0001";

        /// <summary>
        /// Static, so one file serves every test in the process; the random name keeps separate
        /// runs apart.
        /// </summary>
        static readonly string capture = Path.Combine(Path.GetTempPath(), "vellevia-capture-" + Guid.NewGuid().ToString("N") + ".txt");

        /// <summary>
        /// xUnit builds a new instance for each test, so this resets the printer list, which a test
        /// may have changed, and clears the capture before each one. File.Delete does not fail on a
        /// missing file.
        /// </summary>
        protected StandIn()
        {
            Environment.SetEnvironmentVariable("VELLEVIA_PRINTERS", Printers);
            Environment.SetEnvironmentVariable("VELLEVIA_CAPTURE", capture);
            File.Delete(capture);
        }

        protected static string PathOf(IEnumerable<string> paths, string serial)
        {
            // The # keeps a serial from matching the end of a longer one; Single fails on no match
            // or on several.
            return paths.Single(p => p.EndsWith("#" + serial));
        }

        /// <summary>Capture lines of one printer, split at spaces (what, serial, ...).</summary>
        protected static List<string[]> Captured(string serial)
        {
            // No file means nothing has been captured yet.
            if (!File.Exists(capture))
            {
                return new List<string[]>();
            }
            return File.ReadLines(capture).Select(l => l.Split(' ')).Where(p => p[1] == serial).ToList();
        }

        protected static List<byte[]> Blocks(string serial)
        {
            // Field 2 of a block line is hex, two digits a byte.
            return Captured(serial).Where(p => p[0] == "block")
                .Select(p => Enumerable.Range(0, p[2].Length / 2).Select(i => Convert.ToByte(p[2].Substring(i * 2, 2), 16)).ToArray())
                .ToList();
        }

        protected static List<string> Requests(string serial)
        {
            return Captured(serial).Where(p => p[0] == "req").Select(p => p[2] + " " + p[3]).ToList();
        }

        /// <summary>The raster of each label: the data of its blocks (after the 14-byte header) up to the page end.</summary>
        protected static List<string> Labels(List<byte[]> blocks)
        {
            // One label is always open; each page-end block closes it and opens the next. The open
            // one left at the end is dropped, so data after the last page end is not returned.
            var labels = new List<string> { "" };
            foreach (var block in blocks)
            {
                // Index 14 skips the header; bytes within a block are joined with hyphens, blocks
                // with nothing.
                labels[labels.Count - 1] += BitConverter.ToString(block, 14);
                if ((block[2] & 0x04) != 0)
                {
                    labels.Add("");
                }
            }
            labels.RemoveAt(labels.Count - 1);
            return labels;
        }

        /// <summary>The CODE_39 or CODE_128 barcode on the page last saved as print.bmp, as "FORMAT:text".</summary>
        protected static string SavedBarcode()
        {
            using (var page = new Bitmap("print.bmp"))
            {
                var result = new BarcodeReader { Options = { TryHarder = true, PossibleFormats = new[] { BarcodeFormat.CODE_39, BarcodeFormat.CODE_128 } } }.Decode(page);
                // When no barcode is found, this gives ":".
                return result?.BarcodeFormat + ":" + result?.Text;
            }
        }

        /// <summary>An image address on a free port of this machine: nothing answers it until a test serves it.</summary>
        protected static string FreeUrl(string file = "none.png")
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick a free port; stopping the listener leaves it unanswered.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/{file}";
        }

        /// <summary>Runs a print from a working directory where print.bmp cannot be written (it is a directory).</summary>
        protected static void WherePrintBmpCannotBeSaved(Action print)
        {
            string dir = Path.Combine(Path.GetTempPath(), "vellevia-" + Guid.NewGuid().ToString("N"));
            // A directory named print.bmp makes saving that file fail.
            Directory.CreateDirectory(Path.Combine(dir, "print.bmp"));
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                print();
            }
            finally
            {
                // The working directory is process-wide, so it is restored even when the print
                // throws.
                Environment.CurrentDirectory = cwd;
                Directory.Delete(dir, true);
            }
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
