/*
 * Runs complete print jobs for each printer family through its public PrintUtil class, choosing
 * devices by serial. Each test then checks the PrintResult and what the device received.
 * Blocks(serial) yields the sent blocks as byte arrays with flags in byte 2: 0x02 starts a label
 * and 0x04 ends one. The other header fields differ per family, as each test reads them.
 * Requests(serial) yields vendor requests as hex "code value" text, and Captured(serial) yields
 * events whose first entry may be "close" or "packed". Blocks and requests build up across jobs on
 * the same serial.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Vellevia.UsbDev;
using Xunit;
using LP = Vellevia.LP.SDK;
using SP = Vellevia.SP.SDK;
using T50 = Vellevia.T50PRO.SDK;
using TP = Vellevia.TP.SDK;

namespace SdkTests
{
    /// <summary>
    /// One test a job: through the public entry classes to stubs/printer.
    /// </summary>
    public class PrintJobTests : StandIn
    {
        /// <summary>
        /// frmLibUsbPrintCrt sets this text at the end of a completed job, and the other
        /// controllers are expected to match.
        /// </summary>
        const string Done = "打印已完成";

        /// <summary>
        /// Copy 2 of pages repeated once and twice gives (1 + 2) × 2 = 6 labels.
        /// </summary>
        [Fact]
        public void LpPrintsEveryCopyOfEveryPage()
        {
            string path = PathOf(LP.LPPrintUtil.GetDevicePaths(), "LP0001");
            // font size 0: the first page's text shrinks to fit its box
            var pages = new[] { "Hello World", "123" }.Select(text => new LP.SDKPrintPage
            {
                Width = 30,
                Repeat = text == "123" ? 2 : 1,
                DrawObjects = new List<LP.SDKPrintPageDrawObject>
                {
                    new LP.SDKPrintPageDrawObject { Format = "TEXT", Content = text, X = 1, Y = 1, Width = 15, Height = 6, FontName = "Arial", FontSize = text == "123" ? "4" : "0" },
                    new LP.SDKPrintPageDrawObject { Format = "QRCODE", Content = text, X = 18, Y = 1, Width = 10, Height = 10 },
                    new LP.SDKPrintPageDrawObject { Format = "CODE_39", Content = text.ToUpper(), X = 1, Y = 12, Width = 28, Height = 7, FontSize = "0" },
                },
            }).ToList();

            Assert.True(LP.LPPrintUtil.DoPrint(new LP.SDKLPParamter { PrintSet = new LP.SDKPrintSet { Copy = 2, Deepness = 6 }, PrintPages = pages }, path));

            var result = LP.LPPrintUtil.GetPrintResult(path);
            Assert.Equal(Done, result.PrintDes);
            Assert.Equal(6, result.PrintPageTotalCount);
            Assert.Equal(6, result.DevPrintedPageCount);
            var blocks = Blocks("LP0001");
            AssertPages(blocks, 6);
            // LP keeps deepness in bits 2-5 of byte 3, unlike T50's low nibble.
            Assert.All(blocks, b => Assert.Equal(6, (b[3] >> 2) & 0xF));
            // Byte 6 holds bytes per column: 160 dots / 8 = 20.
            Assert.All(blocks, b => Assert.Equal(160 / 8, b[6]));
            Assert.Equal("CODE_39:123", SavedBarcode());

            // the "123" page alone, from where print.bmp cannot be saved, prints as it did after the shrunk page
            WherePrintBmpCannotBeSaved(() => Assert.True(LP.LPPrintUtil.DoPrint(new LP.SDKLPParamter { PrintSet = new LP.SDKPrintSet(), PrintPages = pages.Skip(1).ToList() }, path)));
            Assert.Equal(Done, result.PrintDes);
            // Blocks build up across both jobs, so labels 6 and 7 are the second job's two Repeat
            // copies.
            var labels = Labels(Blocks("LP0001"));
            Assert.Equal(new[] { labels[1], labels[1] }, labels.Skip(6));
            // Checked after the second job, so that job must also end by closing.
            Assert.Equal("close", Captured("LP0001").Last()[0]);
        }

        /// <summary>
        /// Both serials print through SPPrintUtil; the "packed" check below expects packing only
        /// from SP0002.
        /// </summary>
        [Theory]
        [InlineData("SP0001")]
        [InlineData("SP0002")]
        public void SpPrintsOverUsbAndHid(string serial)
        {
            string path = PathOf(SP.SPPrintUtil.GetDevicePaths(), serial);
            var pages = new[] { "Hello", "123" }.Select(text => new SP.SDKPrintPage
            {
                Repeat = text == "123" ? 2 : 1,
                DrawObjects = new List<SP.SDKPrintPageDrawObject>
                {
                    new SP.SDKPrintPageDrawObject { Format = "TEXT", Content = text, X = 2, Y = 2, Width = 30, Height = 8, FontName = "Arial", FontSize = "5" },
                    new SP.SDKPrintPageDrawObject { Format = text == "123" ? "CODE_39" : "CODE_128", Content = text, X = 2, Y = 12, Width = 45, Height = 14, FontSize = "3" },
                },
            }).ToList();
            // Copy 2 of pages repeated once and twice gives 6 labels.
            var set = new SP.SDKPrintSet { Copy = 2, OneByOne = false, MaterialCode = 2, Deepness = 5, MarginLeft = 3.5f, MarginRight = 1 };

            Assert.True(SP.SPPrintUtil.DoPrint(new SP.SDKSPParamter { PrintSet = set, PrintPages = pages }, path));

            var result = SP.SPPrintUtil.GetPrintResult(path);
            Assert.Equal(Done, result.PrintDes);
            Assert.Equal(6, result.PrintPageTotalCount);
            Assert.Equal(6, result.DevPrintedPageCount);
            var blocks = Blocks(serial);
            AssertPages(blocks, 6);
            Assert.All(blocks, b => Assert.Equal(0x25, b[3]));  // material 2, deepness 5
            // a page's first block: left margin past the hole and 1 mm, right margin, in dots
            Assert.All(blocks.Where(b => (b[2] & 0x02) != 0), b => Assert.Equal((30, 12), (b[8] | b[9] << 8, b[10] | b[11] << 8)));
            // 84 bytes a column, nothing after a block's columns
            Assert.All(blocks, b => Assert.All(b.Skip(14 + b[4] * 84), x => Assert.Equal(0, x)));
            Assert.Contains("1a 0002", Requests(serial));       // material set
            // SP0001 must send every block unpacked, and SP0002 must pack at least one.
            Assert.Equal(serial == "SP0002", Captured(serial).Any(p => p[0] == "packed"));
            Assert.Equal("CODE_39:123", SavedBarcode());
            Assert.Equal("close", Captured(serial).Last()[0]);
            // the last label's columns are print.bmp's from the left margin on: 3.5 mm is dot 41
            var first = blocks.Last(b => (b[2] & 0x02) != 0);
            using (var page = new Bitmap("print.bmp"))
            {
                // Compares counts, not positions: each column's dark pixels in print.bmp, by
                // weighted brightness below 240, must equal its set bits across the block's 84
                // bytes. The check holds whatever bit order the bytes use.
                Assert.Equal(Enumerable.Range(41, first[4]).Select(x => Enumerable.Range(0, page.Height).Count(y => 0.3 * page.GetPixel(x, y).R + 0.59 * page.GetPixel(x, y).G + 0.11 * page.GetPixel(x, y).B < 240)),
                    Enumerable.Range(0, first[4]).Select(c => Enumerable.Range(0, 84 * 8).Count(d => (first[14 + c * 84 + d / 8] >> (d % 8) & 1) != 0)));
            }
        }

        /// <summary>
        /// Builds a one-page, 40 mm TP job with a text or barcode object and a QR code holding the
        /// same content. excel and column pick a spreadsheet column as the content.
        /// </summary>
        static TP.SDKTPParamter TpLabel(int copy, string text = "Hello", string excel = null, int column = -1, string format = "TEXT")
        {
            return new TP.SDKTPParamter
            {
                PrintSet = new TP.SDKPrintSet { Copy = copy, MaterialCode = 2, Deepness = 3, PrintHeightdot = 96 },
                PrintPages = new List<TP.SDKPrintPage>
                {
                    new TP.SDKPrintPage
                    {
                        Width = 40,
                        ExcelFilePath = excel,
                        DrawObjects = new List<TP.SDKPrintPageDrawObject>
                        {
                            new TP.SDKPrintPageDrawObject { Format = format, Content = text, ColumnIndex = column, X = 1, Y = 0, Width = 18, Height = 8, FontName = "Arial", FontSize = "4" },
                            new TP.SDKPrintPageDrawObject { Format = "QRCODE", Content = text, ColumnIndex = column, X = 22, Y = 0, Width = 8, Height = 8 },
                        },
                    },
                },
            };
        }

        /// <summary>TP76 (raw blocks) and TP8.6 (LZMA-packed 4 KiB blocks) over HID.</summary>
        [Theory]
        [InlineData("TP0001")]
        [InlineData("TP0002")]
        public void TpPrintsOverHid(string serial)
        {
            string path = PathOf(TP.TPPrintUtil.GetDevicePaths(), serial);

            // Copy 3 of one page gives three labels.
            Assert.True(TP.TPPrintUtil.DoPrint(TpLabel(3), path));

            var result = TP.TPPrintUtil.GetPrintResult(path);
            Assert.Equal(Done, result.PrintDes);
            Assert.Equal("", result.ErrorMsg);
            Assert.Equal(3, result.PrintPageTotalCount);
            Assert.Equal(3, result.DevPrintedPageCount);
            var blocks = Blocks(serial);
            AssertPages(blocks, 3);
            // Deepness 3 sits in bits 2-5 of byte 3, as for LP.
            Assert.All(blocks, b => Assert.Equal(3, (b[3] >> 2) & 0xF));
            if (serial == "TP0002")
            {
                Assert.Contains(Captured(serial), p => p[0] == "packed");
                Assert.All(blocks, b => Assert.Equal(2, b[3] >> 6)); // material type 2

                // pages 10, 100, 10, 100 mm: the later, longer pages are sent whole too
                var mixed = TpLabel(2);
                // The new 10 mm page shares the other page's draw objects; with page two widened
                // to 100 mm and Copy 2, the job holds four labels.
                mixed.PrintPages.Insert(0, new TP.SDKPrintPage { Width = 10, DrawObjects = mixed.PrintPages[0].DrawObjects });
                mixed.PrintPages[1].Width = 100;
                // The background thread and 30 s join make a hang fail the test instead of
                // stalling the run.
                var printing = new Thread(() => TP.TPPrintUtil.DoPrint(mixed, path)) { IsBackground = true };
                printing.Start();
                Assert.True(printing.Join(TimeSpan.FromSeconds(30)));
                // result was fetched before this job, so GetPrintResult must return the same
                // instance, updated by later jobs on the path.
                Assert.Equal((Done, 4), (result.PrintDes, result.DevPrintedPageCount));
                // Skipping the first job's blocks leaves only this job's.
                AssertPages(Blocks(serial).Skip(blocks.Count).ToList(), 4);

                // a label of noise: a block that packs no smaller than 4 KiB goes on its own
                string file = Path.Combine(Path.GetTempPath(), "vellevia-noise.png");
                // The fixed seed makes the noise, and so its packed size, the same on every run.
                var random = new Random(1);
                var noise = new Bitmap(300, 144);
                for (int i = 0; i < 300 * 144; i++)
                {
                    noise.SetPixel(i % 300, i / 300, random.Next(2) == 0 ? Color.Black : Color.White);
                }
                noise.Save(file, ImageFormat.Png);
                var image = new TP.SDKPrintPageDrawObject { Format = "IMAGE", Content = file, FontSize = "1" };
                var noisy = new TP.SDKTPParamter { PrintSet = new TP.SDKPrintSet { MaterialCode = 2, PrintHeightdot = 144 }, PrintPages = new List<TP.SDKPrintPage> { new TP.SDKPrintPage { Width = 25, DrawObjects = new List<TP.SDKPrintPageDrawObject> { image } } } };
                printing = new Thread(() => TP.TPPrintUtil.DoPrint(noisy, path)) { IsBackground = true };
                printing.Start();
                Assert.True(printing.Join(TimeSpan.FromSeconds(30)));
                // One printed label means the block that would not pack was still delivered.
                Assert.Equal((Done, 1), (result.PrintDes, result.DevPrintedPageCount));
            }
            else
            {
                Assert.Contains("12 0201", Requests(serial));       // check device: material 2, cut 1
            }
            Assert.Equal("close", Captured(serial).Last()[0]);
        }

        [Fact]
        public void TpPrintsOverUsb()
        {
            var paths = TP.TPPrintUtil.GetDevicePaths();
            string path = PathOf(paths, "TP0003");
            // The TP listing must leave out the LP and SP printers on the same bus.
            Assert.DoesNotContain(paths, p => p.EndsWith("#LP0001") || p.EndsWith("#SP0001"));

            Assert.True(TP.TPPrintUtil.DoPrint(TpLabel(2, "HELLO", format: "CODE_39"), path));

            var result = TP.TPPrintUtil.GetPrintResult(path);
            Assert.Equal(Done, result.PrintDes);
            Assert.Equal(2, result.PrintPageTotalCount);
            Assert.Equal(2, result.DevPrintedPageCount);
            // TP76 blocks: columns in bytes 8-9, 12 bytes (96 dots) a column from byte 22
            var blocks = Blocks("TP0003");
            // 40 mm at 11.8 dots per mm is 472.0; adding 0.5 and truncating gives 472 columns a
            // label, 944 for two.
            Assert.Equal(2 * (int)(40 * 11.8f + 0.5f), blocks.Sum(b => b[8] | b[9] << 8));
            Assert.Contains("18 0201", Requests("TP0003"));
            Assert.Contains("11 0000", Requests("TP0003"));  // finish
            Assert.Equal("close", Captured("TP0003").Last()[0]);
            Assert.Equal("CODE_39:HELLO", SavedBarcode());
        }

        [Fact]
        public void TpCancelStopsARunningJob()
        {
            string path = PathOf(TP.TPPrintUtil.GetDevicePaths(), "TP0001");
            // 30 copies keep the job running long enough to cancel while this thread waits for the
            // first progress text.
            var printing = new Thread(() => TP.TPPrintUtil.DoPrint(TpLabel(30), path));
            printing.Start();
            var result = TP.TPPrintUtil.GetPrintResult(path);
            while (string.IsNullOrEmpty(result.PrintDes))
            {
                Thread.Sleep(10);
            }
            // Once any description appears, the job must be in the Printting state.
            Assert.Equal(TP.DeviceState.Printting, result.State);

            Assert.True(TP.TPPrintUtil.CancelPrint(path));
            printing.Join();

            Assert.Equal("打印被终止！", result.PrintDes);
            Assert.Equal(30, result.PrintPageTotalCount);
            // Cancelling mid-job must leave labels unprinted and report the stop text.
            Assert.True(result.DevPrintedPageCount < 30);
            Assert.Contains("14 0000", Requests("TP0001"));  // stop
        }

        [Fact]
        public void TpPrintsOneLabelASpreadsheetRow()
        {
            string path = PathOf(TP.TPPrintUtil.GetDevicePaths(), "TP0001");
            // Column 0 of rows.csv supplies the content, so the "unused" text never prints.
            var label = TpLabel(1, "unused", Path.GetFullPath("rows.csv"), 0);

            // The job must still succeed where print.bmp cannot be written.
            WherePrintBmpCannotBeSaved(() => Assert.True(TP.TPPrintUtil.DoPrint(label, path)));

            var result = TP.TPPrintUtil.GetPrintResult(path);
            Assert.Equal(Done, result.PrintDes);
            // One page at copy 1 gives three labels, all different, so the count and content come
            // from the file's rows.
            Assert.Equal(3, result.DevPrintedPageCount);
            var labels = Labels(Blocks("TP0001"));
            Assert.Equal(3, labels.Count);
            Assert.Equal(3, labels.Distinct().Count());
        }

        /// <summary>
        /// Images from a file and from a URL, page rotation and Repeat, as TP renders them:
        /// 144-dot columns, the 96-dot page centred from dot 24.
        /// </summary>
        [Fact]
        public void TpRendersImagesRotationAndRepeat()
        {
            string file = Path.Combine(Path.GetTempPath(), "vellevia-square.png");
            Square(8).Save(file, ImageFormat.Png);
            // Served once from a local HttpListener on the URL without its file name; the serving
            // thread ends after that single request.
            string url = FreeUrl("square.png");
            var http = new HttpListener();
            http.Prefixes.Add(url.Replace("square.png", ""));
            http.Start();
            var serving = new Thread(() =>
            {
                var context = http.GetContext();
                Square(6).Save(context.Response.OutputStream, ImageFormat.Png);
                context.Response.Close();
            });
            serving.Start();
            var set = new TP.SDKPrintSet { MaterialCode = 2, PrintHeightdot = 96 };
            var pages = new List<TP.SDKPrintPage>
            {
                new TP.SDKPrintPage { Width = 40, Repeat = 2, DrawObjects = new List<TP.SDKPrintPageDrawObject> { new TP.SDKPrintPageDrawObject { Format = "IMAGE", Content = file, Width = 2, Height = 2, FontSize = "1" } } },
                new TP.SDKPrintPage { Width = 40, Rotate = 3, DrawObjects = new List<TP.SDKPrintPageDrawObject> { new TP.SDKPrintPageDrawObject { Format = "IMAGE", Content = url, Width = 2, Height = 2, FontSize = "1" } } },
            };
            string path = PathOf(TP.TPPrintUtil.GetDevicePaths(), "TP0001");
            // Set a second back, so a print.bmp written in the same second still passes the
            // timestamp check.
            DateTime start = DateTime.Now.AddSeconds(-1);

            Assert.True(TP.TPPrintUtil.DoPrint(new TP.SDKTPParamter { PrintSet = set, PrintPages = pages }, path));
            serving.Join();
            http.Stop();

            Assert.Equal(3, TP.TPPrintUtil.GetPrintResult(path).DevPrintedPageCount);
            Assert.True(File.GetLastWriteTime("print.bmp") >= start);
            // dark dots of each label: (column, dot)
            var labels = new List<List<(int, int)>> { new List<(int, int)>() };
            int column = 0;
            foreach (var block in Blocks("TP0001"))
            {
                // Column count is in bytes 4-5, and each column is 18 bytes or 144 dots, with dot
                // d at bit d % 8 of byte d / 8.
                for (int c = 0; c < (block[4] | block[5] << 8); c++, column++)
                {
                    for (int dot = 0; dot < 144; dot++)
                    {
                        if ((block[14 + c * 18 + dot / 8] >> (dot % 8) & 1) != 0)
                        {
                            labels[labels.Count - 1].Add((column, dot));
                        }
                    }
                }
                // 0x04 ends a label, so an empty list follows the last one, which gives the
                // trailing 0.
                if ((block[2] & 0x04) != 0)
                {
                    labels.Add(new List<(int, int)>());
                    column = 0;
                }
            }
            // The 8×8 square gives 64 dots and the 6×6 one gives 36.
            Assert.Equal(new[] { 64, 64, 36, 0 }, labels.Select(l => l.Count));
            // (144 − 96) / 2 = 24, so the square's top-left sits at column 0, dot 24.
            Assert.Equal((0, 24), labels[0].Min());
            // Repeat 2 must print identical dots twice.
            Assert.Equal(labels[0], labels[1]);
            // Rotate 3 puts the 6-dot square in the far corner: columns 466-471 are the last six
            // of 472, and dots 114-119 are the last six of 24-119.
            Assert.Equal((466, 114), labels[2].Min());
        }

        /// <summary>
        /// All black, so every pixel counts as a dark dot.
        /// </summary>
        static Bitmap Square(int size)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
            }
            return bmp;
        }

        [Fact]
        public void T50ProPrintsBySerial()
        {
            // T50 Pro lists devices, and prints to them, by serial rather than by full path.
            var serials = T50.T50PROPrintUtil.GetDevicePaths();
            Assert.Contains("T50P0001", serials);
            var page = new T50.SDKPrintPage
            {
                Repeat = 2,
                DrawObjects = new List<T50.SDKPrintPageDrawObject>
                {
                    new T50.SDKPrintPageDrawObject { Format = "TEXT", Content = "Hello", X = 2, Y = 2, Width = 30, Height = 8, FontName = "Arial", FontSize = "5" },
                    new T50.SDKPrintPageDrawObject { Format = "EAN_13", Content = "692000000001", X = 2, Y = 12, Width = 30, Height = 14, FontSize = "3" },
                    new T50.SDKPrintPageDrawObject { Format = "CODE_39", Content = "T50", X = 2, Y = 26, Width = 46, Height = 4, FontSize = "0" },
                },
            };
            // Repeat 2 × Copy 2 gives 4 labels; byte 3 is (2 << 4) | 7 = 0x27, as Transfer builds
            // it.
            var set = new T50.SDKPrintSet { Copy = 2, PaperType = 2, Deepness = 7 };

            Assert.True(T50.T50PROPrintUtil.DoPrint(new T50.SDKSPParamter { PrintSet = set, PrintPages = new List<T50.SDKPrintPage> { page } }, "T50P0001"));

            var result = T50.T50PROPrintUtil.GetPrintResult("T50P0001");
            Assert.Equal(Done, result.PrintDes);
            Assert.Equal(4, result.PrintPageTotalCount);
            Assert.Equal(4, result.DevPrintedPageCount);
            var blocks = Blocks("T50P0001");
            AssertPages(blocks, 4);
            Assert.All(blocks, b => Assert.Equal(0x27, b[3]));  // paper type 2, deepness 7
            // Each 400-column page goes out as 194, 194 and 12 columns, 1600 in all.
            Assert.Equal(4 * 50 * 8, blocks.Sum(b => b[4]));    // 50 mm at 8 dots/mm a page
            Assert.Equal("CODE_39:T50", SavedBarcode());
            Assert.Equal("close", Captured("T50P0001").Last()[0]);
        }
    }
}
