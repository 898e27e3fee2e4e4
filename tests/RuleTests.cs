/*
 * Checks, through xUnit facts and one theory, how the SDK lists USB and HID printers, sorts
 * product ids into families, decodes status and material registers, turns label bitmaps into dot
 * rows, and accepts or refuses print jobs for the LP, SP, TP and T50 families. Each test builds
 * its inputs inline and reads them back through the SDK's public calls, so the expected tuples and
 * byte arrays also record field offsets and bit positions. The printer tests take their paths from
 * the listings through PathOf. They then check what Requests, Blocks and GetPrintResult report.
 * The last test empties the VELLEVIA_PRINTERS variable and restores it from the inherited
 * Printers. The TPLib alias reaches frmLibUsbPrintCrt through a separately aliased reference.
 */
extern alias TPLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using ExcelDataReader;
using Vellevia.UsbDev;
using Xunit;
using LP = Vellevia.LP.SDK;
using SP = Vellevia.SP.SDK;
using T50 = Vellevia.T50PRO.SDK;
using TP = Vellevia.TP.SDK;

namespace SdkTests
{
    /// <summary>
    /// The rules the print jobs rest on.
    /// </summary>
    public class RuleTests : StandIn
    {
        [Fact]
        public void DevicePathsCarryProductIdInterfaceAndSerial()
        {
            // Both listings are compared in order below, so the order in which the SDK returns
            // paths is part of what is checked.
            var usb = UsbCtrlFunc.GetDevPaths();
            var hid = HidUsbCtrlFunc.GetDevPaths();

            // The serial is whatever follows the last '#'. Three printers sit on the plain USB
            // listing and four on the HID one.
            Assert.Equal(new[] { "LP0001", "SP0001", "TP0003" }, usb.Select(p => p.Substring(p.LastIndexOf('#') + 1)));
            Assert.Equal(new[] { "SP0002", "TP0001", "TP0002", "T50P0001" }, hid.Select(p => p.Substring(p.LastIndexOf('#') + 1)));
            // Only HID paths name interface mi_00. Lower-casing first makes the check ignore the
            // case the path uses.
            Assert.All(usb, p => Assert.DoesNotContain("mi_00", p.ToLower()));
            Assert.All(hid, p => Assert.Contains("mi_00", p.ToLower()));
            // GetDevType reads the product id out of each path, in listing order, so 0x2027
            // belongs to LP0001 and 0x138A to T50P0001.
            Assert.Equal(new[] { 0x2027, 0x2024, 0x2029 }, usb.Select(UsbCtrlFunc.GetDevType));
            Assert.Equal(new[] { 0x2026, 0x202C, 0x202E, 0x138A }, hid.Select(HidUsbCtrlFunc.GetDevType));
        }

        [Fact]
        public void ProductIdsClassifyByDeviceTypeFamily()
        {
            // product id: LP, SP, TP, MP, TP2000
            var table = new (int pid, bool lp, bool sp, bool tp, bool mp, bool tp2000)[]
            {
                ((int)DeviceType.Vellevia_LP6400, true, false, false, false, false),
                ((int)DeviceType.Vellevia_LP5125BT, true, false, false, false, false),
                ((int)DeviceType.Vellevia_SP650, false, true, false, false, false),
                ((int)DeviceType.Vellevia_TP76, false, false, true, false, false),
                ((int)DeviceType.Vellevia_TP2000M, false, false, true, false, true),
                (0x3104, false, false, true, false, false),
                (0x202F, false, false, true, false, false),
                ((int)DeviceType.Vellevia_LCP8320, false, false, true, false, false),
                ((int)DeviceType.Vellevia_MP7640, false, false, false, true, false),
                ((int)DeviceType.Vellevia_T50Pro, false, false, false, false, false),
                (0x1234, false, false, false, false, false),
            };
            foreach (var row in table)
            {
                // The pid sits in both tuples so a failing row shows which product id broke. The
                // rows also show that the families overlap: TP2000M counts as both TP and TP2000,
                // while T50Pro and 0x1234 fall in no family.
                Assert.Equal((row.pid, row.lp, row.sp, row.tp, row.mp, row.tp2000),
                    (row.pid, UsbCtrlFunc.IsLP(row.pid), HidUsbCtrlFunc.IsSP(row.pid), HidUsbCtrlFunc.IsTP(row.pid), UsbCtrlFunc.IsMP(row.pid), UsbCtrlFunc.IsTP2000(row.pid)));
            }
            // A path with no pid_ part gives type 0 rather than an exception.
            Assert.Equal(0, UsbCtrlFunc.GetDevType("usb#vid_3e75#SN1"));
        }

        [Fact]
        public void StatusFlagsDecodeTheirRegisters()
        {
            // As little-endian words, bytes 0–1 give 0x0481 (bits 0, 7 and 10 set) and bytes 2–3
            // give 0x0248 (bits 3, 6 and 9), as the LCP bit names below confirm. Bytes 4–5 give
            // 0x1234 and bytes 6–7 give 0x5678.
            byte[] b = { 0x81, 0x04, 0x48, 0x02, 0x34, 0x12, 0x78, 0x56 };

            var lp = new PRINTER_FLAG();
            lp.Refresh(b);
            // SysErr is the only flag here that reads 0. SendData takes the last two bytes,
            // 0x5678.
            Assert.Equal((1, 1, 1, 0, 1, 1, 1, 0x1234, 0x5678),
                (lp.MSTA_REG.BufSta, lp.MSTA_REG.ChkMatOk, lp.MSTA_REG.ComExeSta, lp.MSTA_REG.SysErr, lp.FSTA_REG.CoverOpen, lp.FSTA_REG.PrtSta, lp.FSTA_REG.qCutErr, (int)lp.pPageCnt, (int)lp.SendData));

            var sp = new SP_PRINTER_FLAG();
            sp.Refresh(b);
            // SP flags are bools rather than 0/1 ints. SysErr and fStaReg.LabEnd are the two that
            // stay clear on these bytes.
            Assert.Equal((true, true, true, false, true, true, false, 0x1234),
                (sp.mStaReg.BufFull, sp.mStaReg.ChkMatOk, sp.mStaReg.ComExeSta, sp.mStaReg.SysErr, sp.fStaReg.CoverOpen, sp.fStaReg.PrtSta, sp.fStaReg.LabEnd, (int)sp.pPageCnt));
            // A low byte of 0x0E sets only bits 1, 2 and 3, which raise three label errors while
            // RibRwErr stays false. mStaReg.LabEnd is a different flag from fStaReg.LabEnd above.
            sp.Refresh(new byte[] { 0x0E, 0, 0, 0, 0, 0, 0, 0 });
            Assert.Equal((true, true, true, false), (sp.mStaReg.LabRwErr, sp.mStaReg.LabEnd, sp.mStaReg.LabXhErr, sp.mStaReg.RibRwErr));

            var tp = new P76_PRINTER_FLAG();
            tp.Refresh(b);
            // The P76 layout reads the same bytes differently from SP: MatIn and NeedAuthen come
            // out false.
            Assert.Equal((true, false, true, true, true, false, 0x1234),
                (tp.MSTA_REG.BufFull, tp.MSTA_REG.MatIn, tp.MSTA_REG.ChkMatOk, tp.MSTA_REG.ComExeSta, tp.FSTA_REG.PrtSta, tp.FSTA_REG.NeedAuthen, (int)tp.pPageCnt));

            var tp76 = new TP76_PRINTER_FLAG();
            // This decoder reads bytes 4–5, 0x12 then 0x34, as CheckSum 0x1234, high byte first.
            // The other decoders read 0x34, 0x12 as 0x1234, low byte first. Bytes 6 and 7 are not
            // checked.
            tp76.Refresh(new byte[] { 0x40, 0x0C, 0x42, 0x00, 0x12, 0x34, 7, 9 });
            Assert.Equal((true, true, true, false, true, true, true, 0x1234),
                (tp76.FSTA_REG.MatIn, tp76.FSTA_REG.Ok, tp76.FSTA_REG.Prting, tp76.FSTA_REG.CoverOpen, tp76.MSTA_REG.B2Full, tp76.MSTA_REG.BufFull, tp76.MSTA_REG.Ok, (int)tp76.CheckSum));

            var t50 = new T5080_PRINTER_FLAG();
            t50.Refresh(b);
            Assert.Equal((true, true, true, true, false, 0x1234),
                (t50.BufFull, t50.deviceBusy, t50.loamCakeOpen, t50.printingStation, t50.labelNotInstalled, t50.pPageCnt));

            var lcp = new LCP_PRINTER_FLAG();
            lcp.Refresh(b);
            // The bit-named fields expose the layout: MSTA bits 0, 7 and 10 are set and bit 8 is
            // clear; FSTA bits 3, 6 and 9 are set.
            Assert.Equal((1, 1, 1, 0, 1, 1, 1, 0x1234),
                (lcp.MSTA_REG.bit0, lcp.MSTA_REG.bit7, lcp.MSTA_REG.bit10, lcp.MSTA_REG.bit8, lcp.FSTA_REG.bit3, lcp.FSTA_REG.bit6, lcp.FSTA_REG.bit9, (int)lcp.pPageCnt));
        }

        [Fact]
        public void MaterialRegistersDecodeLittleEndianFields()
        {
            // Bytes 0–1 (0x34, 0x12) are 0x1234 little-endian, bytes 4–5 are 0x2710 = 10000 and
            // bytes 6–7 are 0x4E20 = 20000. Byte 2 is 5 and byte 3 is 3.
            byte[] b = { 0x34, 0x12, 5, 3, 0x10, 0x27, 0x20, 0x4E };
            // LabInfo and LabInfoSP600 decode this eight-byte buffer identically, with the color
            // coming out as RibLabColor.Black.
            Assert.Equal((0x1234, 5, RibLabColor.Black, 10000, 20000), Lab(LabInfo.FromBytes(b)));
            Assert.Equal((0x1234, 5, RibLabColor.Black, 10000, 20000), Lab(LabInfoSP600.FromBytes(b)));
            // RibInfo splits the first two bytes into two single-byte serials, Seq_Sn 0x34 and
            // Heat_Sn 0x12, where LabInfo read them as one 16-bit value.
            var rib = RibInfo.FromBytes(b);
            Assert.Equal((0x34, 0x12, 5, RibLabColor.Black, 10000, 20000), (rib.Seq_Sn, rib.Heat_Sn, rib.RibBase, rib.Color, (int)rib.IntLen, (int)rib.DecLen));
            var rib600 = RibInfoSP600.FromBytes(b);
            Assert.Equal((0x34, 0x12, 5, 10000), (rib600.Seq_Sn, rib600.Heat_Sn, rib600.RibBase, (int)rib600.IntLen));
            // A seven-byte buffer, one byte short, must decode without throwing. Since it is all
            // zeros, this pins only that, not the offsets.
            Assert.Equal(0, LabInfo.FromBytes(new byte[7]).Seq_Sn);
            Assert.Equal(0, RibInfoSP600.FromBytes(new byte[7]).IntLen);

            // Byte i holds i, so each single-byte field reads back its own offset and each 16-bit
            // field reads (offset+1)·256 + offset; for example, bytes 8–9 give 0x0908.
            var reg = Enumerable.Range(0, 140).Select(i => (byte)i).ToArray();
            // For LP the offsets are Seq_Sn 0–1, Style 2, Color 4, Gap 8–9, DPI 30–31 and SizeCnt
            // 46.
            var lp = MAT_REG_7640.FromBytes(reg, (int)DeviceType.Vellevia_LP6400);
            Assert.Equal((0x0100, 2, 4, 0x0908, 0x1F1E, 46), ((int)lp.L_Seq_Sn, (int)lp.L_Style, (int)lp.L_Color, (int)lp.L_Gap, (int)lp.L_DPI, (int)lp.SizeCnt));
            // MP7640 reads the same buffer with another layout: SuitRib at 2, Gap at 6–7, Top at
            // 8–9 and Width at 12–13, with R_Seq_Sn at 32 and L_Read_m at 36 as single bytes.
            var mp = MAT_REG_7640.FromBytes(reg, (int)DeviceType.Vellevia_MP7640);
            Assert.Equal((2, 0x0706, 0x0908, 0x0D0C, 32, 36), ((int)mp.SuitRib, (int)mp.L_Gap, (int)mp.L_Top, (int)mp.L_Width, (int)mp.R_Seq_Sn, (int)mp.L_Read_m));
            // SP650 fits neither layout, so L_Gap stays 0 although bytes 6–9 hold data.
            var other = MAT_REG_7640.FromBytes(reg, (int)DeviceType.Vellevia_SP650);
            Assert.Equal(0, other.L_Gap);
            // 139 bytes is one short of the 140 used above, and the call must not throw. The 0
            // itself proves nothing, since the buffer is all zeros.
            Assert.Equal(0, MAT_REG_7640.FromBytes(new byte[139], (int)DeviceType.Vellevia_LP6400).L_Gap);

            // MAR_REG takes its 16-bit fields at odd offsets: Gap from bytes 9–10 (0x0A09) and
            // Length from 13–14 (0x0E0D). Color, P_Type and CrPos are single bytes 4, 6 and 8.
            var mar = MAR_REG.FromBytes(reg);
            Assert.Equal((0x0100, 4, 6, 8, 0x0A09, 0x0E0D), ((int)mar.Ser_Sn, (int)mar.L_Color, (int)mar.P_Type, (int)mar.L_CrPos, (int)mar.L_Gap, (int)mar.L_Length));
        }

        /// <summary>
        /// Both overloads project the label fields into one tuple shape, so the two label decoders
        /// share one expected value.
        /// </summary>
        static (int, int, RibLabColor, int, int) Lab(LabInfo l) => (l.Seq_Sn, l.SuitRib, l.Color, l.IntLen, l.DecLen);
        static (int, int, RibLabColor, int, int) Lab(LabInfoSP600 l) => (l.Seq_Sn, l.SuitRib, l.Color, l.IntLen, l.DecLen);

        [Fact]
        public void ImgConverterTurnsLabelColumnsIntoDotRows()
        {
            // 20 columns of 16 dots; dark dots at column 3, dot 5 and (yellow, grey 227) at column 4, dot 12,
            // a light one (pale yellow, grey 243) at column 4, dot 9 and a red one at column 6, dot 7
            var bmp = new Bitmap(20, 16);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
            }
            bmp.SetPixel(3, 5, Color.Black);
            bmp.SetPixel(4, 9, Color.FromArgb(255, 245, 200));
            bmp.SetPixel(4, 12, Color.Yellow);
            bmp.SetPixel(6, 7, Color.Red);
            var cnvt = new ImgConverter();
            cnvt.SetImg(bmp);

            // SetImg works per column: the 20-pixel-wide bitmap becomes 20 rows of 16 dots, which
            // ImageSize reports as 16 by 20.
            Assert.Equal(new Size(16, 20), cnvt.ImageSize);
            // Threshold 240, from column 2 for 3 columns, two bytes per column, with dot n at bit
            // n%8 of byte n/8. Column 3's dot 5 is bit 5 of byte 0 and column 4's dot 12 is bit 4
            // of byte 1. The pale dot stays blank, and column 6 lies outside the range.
            byte[] rows = cnvt.GetBytes(240, 2, 3);
            Assert.Equal(new byte[] { 0, 0, 1 << 5, 0, 0, 1 << 4 }, rows);
            // Starting at column 20, one past the last, gives null rather than an empty array.
            Assert.Null(cnvt.GetBytes(240, 20, 3));
            // The Color overload marks only pixels of that colour. Of columns 5 and 6, only column
            // 6's red dot 7 is set, at bit 7 of byte 0.
            Assert.Equal(new byte[] { 0, 0, 1 << 7, 0 }, cnvt.GetBytes(Color.Red, 5, 2));
            // Columns 6 through 19 are exactly 14 columns, at two bytes each.
            Assert.Equal(14 * 2, cnvt.GetBytes(Color.Red, 6, 14).Length);  // up to the last row

            // LCP: turned clockwise, so column x, dot y is row x, dot 15 - y
            cnvt.SetImgLcp(bmp);
            var lcp = new byte[16];
            // Column 3, dot 5 becomes dot 15 − 5 = 10, which is bit 2 of the row's second byte.
            lcp[3 * 2 + 1] = 1 << 2;
            // Column 4's yellow dot 12 becomes dot 3, bit 3 of the first byte; its pale dot stays
            // blank.
            lcp[4 * 2] = 1 << 3;
            // Column 6's red dot 7 becomes dot 8, bit 0 of the second byte. Under the 240
            // threshold red counts as dark.
            lcp[6 * 2 + 1] = 1 << 0;
            Assert.Equal(lcp, cnvt.GetBytesLcp(240, 0, 8));
            // Asking for 20 rows from 0 yields the same first eight rows followed by twelve blank
            // ones.
            Assert.Equal(lcp.Concat(new byte[12 * 2]), cnvt.GetBytesLcp(240, 0, 20));
        }

        [Fact]
        public void ImageHelpersCutScaleAndFind()
        {
            var bmp = new Bitmap(40, 20);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Red, 10, 4, 6, 3);
            }
            // GetColorRect bounds the pixels of the given colour, here the 6×3 block at (10, 4). A
            // Color built from ARGB values matches the named Red fill.
            Assert.Equal(new Rectangle(10, 4, 6, 3), ImgConverter.GetColorRect(bmp, Color.FromArgb(255, 255, 0, 0)));
            // A colour that appears nowhere gives Rectangle.Empty rather than null.
            Assert.Equal(Rectangle.Empty, ImgConverter.GetColorRect(bmp, Color.Blue));
            // The cut is clipped to the bitmap: from (30, 15), only 40 − 30 = 10 by 20 − 15 = 5
            // pixels remain of the 50×50 asked for.
            Assert.Equal(new Size(10, 5), ImgConverter.CutImage(bmp, 30, 15, 50, 50).Size);
            // A cut starting at x = 40, the bitmap's width, has nothing left and returns null.
            Assert.Null(ImgConverter.CutImage(bmp, 40, 0, 5, 5));
            // The result takes the requested 30×30 size even though the source is 40×20.
            Assert.Equal(new Size(30, 30), ImgConverter.SizeImageWithOldPercent(bmp, 30, 30).Size);
        }

        [Fact]
        public void TpCutsOnceEveryIntervalLabels()
        {
            string path = PathOf(HidUsbCtrlFunc.GetDevPaths(), "TP0002");
            // The aliased frmLibUsbPrintCrt is given four copies of this 100×96 bitmap, each at
            // 10, with MaterialCode 2 and Interval 2.
            var label = new Bitmap(100, 96);

            // TP8.6, one block a 10 mm label, cut every second label
            new TPLib::Vellevia.UsbDev.frmLibUsbPrintCrt(path).AddPrintTask(Enumerable.Repeat(label, 4).ToList(), Enumerable.Repeat(10f, 4).ToList(), new PrintSetting { MaterialCode = 2, Interval = 2 });

            // Bits 4–5 of byte 2 in each block recorded for TP0002 read 1 on the second and fourth
            // labels and 0 on the others.
            Assert.Equal(new[] { 0, 1, 0, 1 }, Blocks("TP0002").Select(b => b[2] >> 4 & 3));
        }

        [Fact]
        public void HandleReturnStrPadsLinesByGbkWidth()
        {
            // Widths are GBK bytes, two per Chinese character, so "ab" is 2 and "中文字" is 6, a gap
            // of 4. Mode 1 pads the shorter line with half of it, 2 spaces. CRLF comes back as a
            // bare LF.
            Assert.Equal("  ab\n中文字", TP.TPPrintUtil.HandleReturnStr("ab\r\n中文字", 1));
            // Mode 2 pads with the whole gap, 4 spaces.
            Assert.Equal("    ab\n中文字", TP.TPPrintUtil.HandleReturnStr("ab\n中文字", 2));
            // Here the gap is 3 − 2 = 1 and mode 1 still gives one space, so the half is rounded
            // up. The padded line is the first one.
            Assert.Equal(" 中\nabc", TP.TPPrintUtil.HandleReturnStr("中\nabc", 1));
            // Mode 0 leaves the lines unpadded.
            Assert.Equal("ab\n中文字", TP.TPPrintUtil.HandleReturnStr("ab\n中文字", 0));
            // Without a line break there is nothing to align, so even mode 2 returns the text
            // unchanged.
            Assert.Equal("中文 ab", TP.TPPrintUtil.HandleReturnStr("中文 ab", 2));
        }

        [Fact]
        public void ReadFromExcelStreamTakesTitlesAndRowsUpToABlankRow()
        {
            using (var stream = File.OpenRead("rows.csv"))
            {
                // The first CSV row supplies the column titles and the rows after it become data
                // rows.
                var table = TP.TPPrintUtil.ReadFromExcelStream(ExcelReaderFactory.CreateCsvReader(stream)).Tables[0];

                Assert.Equal(new[] { "Name", "Code", "Name1" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
                // Exactly three data rows are expected, each joined across its three cells.
                Assert.Equal(new[] { "Apple A001 x", "Banana B002 y", "Cherry C003 z" },
                    table.Rows.Cast<System.Data.DataRow>().Select(r => string.Join(" ", r.ItemArray)));
            }
            // A null reader gives a DataSet with no tables instead of an exception.
            Assert.Empty(TP.TPPrintUtil.ReadFromExcelStream(null).Tables);
        }

        [Fact]
        public void DoPrintRefusesWhatItCannotQueue()
        {
            // Every DoPrint in this test must return false; the last line checks that the LP, SP
            // and T50 printers have no recorded requests.
            string lp = PathOf(LP.LPPrintUtil.GetDevicePaths(), "LP0001");
            var lpText = new LP.SDKPrintPageDrawObject { Format = "TEXT", Content = "A", Width = 5, Height = 5, FontName = "Arial", FontSize = "3" };
            var lpPages = new List<LP.SDKPrintPage> { new LP.SDKPrintPage { DrawObjects = new List<LP.SDKPrintPageDrawObject> { lpText } } };
            // An empty path is refused even though the page itself is printable.
            Assert.False(LP.LPPrintUtil.DoPrint(new LP.SDKLPParamter { PrintSet = new LP.SDKPrintSet(), PrintPages = lpPages }, ""));
            Assert.False(LP.LPPrintUtil.DoPrint(new LP.SDKLPParamter { PrintSet = new LP.SDKPrintSet(), PrintPages = new List<LP.SDKPrintPage>() }, lp));
            Assert.False(LP.LPPrintUtil.DoPrint(null, lp));
            // A well-formed LP path whose serial, NONE, is not listed is refused, and
            // GetPrintResult has nothing for it.
            Assert.False(LP.LPPrintUtil.DoPrint(new LP.SDKLPParamter { PrintSet = new LP.SDKPrintSet(), PrintPages = lpPages }, "usb#vid_3e75&pid_2027#NONE"));
            Assert.Null(LP.LPPrintUtil.GetPrintResult("usb#vid_3e75&pid_2027#NONE"));
            // a barcode its content cannot make, an image that cannot be fetched
            foreach (var lpObject in new[] { new LP.SDKPrintPageDrawObject { Format = "EAN_13", Content = "ABC", Width = 20, Height = 10, FontName = "Arial", FontSize = "2" }, new LP.SDKPrintPageDrawObject { Format = "IMAGE", Content = FreeUrl(), Width = 5, Height = 5, FontName = "Arial", FontSize = "2" } })
            {
                // EAN-13 encodes digits only, so "ABC" cannot be rendered; the image object fails
                // on its URL. Either failure refuses the whole job.
                Assert.False(LP.LPPrintUtil.DoPrint(new LP.SDKLPParamter { PrintSet = new LP.SDKPrintSet(), PrintPages = new List<LP.SDKPrintPage> { new LP.SDKPrintPage { Width = 30, DrawObjects = new List<LP.SDKPrintPageDrawObject> { lpObject } } } }, lp));
            }

            string sp = PathOf(SP.SPPrintUtil.GetDevicePaths(), "SP0001");
            // SP refuses an empty page list on a listed printer, and an unlisted serial even with
            // a page.
            Assert.False(SP.SPPrintUtil.DoPrint(new SP.SDKSPParamter { PrintSet = new SP.SDKPrintSet(), PrintPages = new List<SP.SDKPrintPage>() }, sp));
            Assert.False(SP.SPPrintUtil.DoPrint(new SP.SDKSPParamter { PrintSet = new SP.SDKPrintSet(), PrintPages = new List<SP.SDKPrintPage> { new SP.SDKPrintPage { DrawObjects = new List<SP.SDKPrintPageDrawObject>() } } }, "usb#vid_3e75&pid_2024#NONE"));
            // GetPrintResult for an unlisted HID-style SP path returns null, as it does for LP.
            Assert.Null(SP.SPPrintUtil.GetPrintResult("usb#vid_3e75&pid_2026&mi_00#NONE"));
            foreach (var spObject in new[] { new SP.SDKPrintPageDrawObject { Format = "EAN_13", Content = "ABC", Width = 20, Height = 10, FontSize = "2" }, new SP.SDKPrintPageDrawObject { Format = "IMAGE", Content = FreeUrl(), Width = 5, Height = 5 } })
            {
                Assert.False(SP.SPPrintUtil.DoPrint(new SP.SDKSPParamter { PrintSet = new SP.SDKPrintSet(), PrintPages = new List<SP.SDKPrintPage> { new SP.SDKPrintPage { DrawObjects = new List<SP.SDKPrintPageDrawObject> { spObject } } } }, sp));
            }

            // The TP listing's return is dropped. The next two calls pass an empty path and an
            // unlisted HID path.
            TP.TPPrintUtil.GetDevicePaths();
            var tpText = new TP.SDKPrintPageDrawObject { Format = "TEXT", Content = "A", Width = 5, Height = 5, FontName = "Arial", FontSize = "3" };
            var tpPage = new List<TP.SDKPrintPage> { new TP.SDKPrintPage { DrawObjects = new List<TP.SDKPrintPageDrawObject> { tpText } } };
            Assert.False(TP.TPPrintUtil.DoPrint(new TP.SDKTPParamter { PrintSet = new TP.SDKPrintSet(), PrintPages = tpPage }, ""));
            Assert.False(TP.TPPrintUtil.DoPrint(new TP.SDKTPParamter { PrintSet = new TP.SDKPrintSet(), PrintPages = tpPage }, "usb#vid_3e75&pid_202c&mi_00#NONE"));
            // CancelPrint on an unlisted path returns false.
            Assert.False(TP.TPPrintUtil.CancelPrint("usb#vid_3e75&pid_2029#NONE"));
            foreach (var tpObject in new[] { new TP.SDKPrintPageDrawObject { Format = "EAN_13", Content = "ABC", Width = 20, Height = 8, FontSize = "2" }, new TP.SDKPrintPageDrawObject { Format = "IMAGE", Content = FreeUrl(), Width = 5, Height = 5, FontSize = "2" } })
            {
                // These objects go to the listed TP0001 path, so the refusal comes from the
                // content, not the device.
                Assert.False(TP.TPPrintUtil.DoPrint(new TP.SDKTPParamter { PrintSet = new TP.SDKPrintSet(), PrintPages = new List<TP.SDKPrintPage> { new TP.SDKPrintPage { DrawObjects = new List<TP.SDKPrintPageDrawObject> { tpObject } } } }, PathOf(TP.TPPrintUtil.GetDevicePaths(), "TP0001")));
            }

            T50.T50PROPrintUtil.GetDevicePaths();
            // T50 jobs are addressed by serial, not by path. An empty page list on the listed
            // T50P0001 is refused, as is the unknown serial TNOPE.
            Assert.False(T50.T50PROPrintUtil.DoPrint(new T50.SDKSPParamter { PrintSet = new T50.SDKPrintSet(), PrintPages = new List<T50.SDKPrintPage>() }, "T50P0001"));
            Assert.False(T50.T50PROPrintUtil.DoPrint(new T50.SDKSPParamter { PrintSet = new T50.SDKPrintSet(), PrintPages = new List<T50.SDKPrintPage> { new T50.SDKPrintPage { DrawObjects = new List<T50.SDKPrintPageDrawObject>() } } }, "TNOPE"));
            // An unknown serial has no stored result and gives null.
            Assert.Null(T50.T50PROPrintUtil.GetPrintResult("T0000"));
            foreach (var t50Object in new[] { new T50.SDKPrintPageDrawObject { Format = "EAN_13", Content = "ABC", Width = 20, Height = 10, FontSize = "2" }, new T50.SDKPrintPageDrawObject { Format = "IMAGE", Content = FreeUrl(), Width = 5, Height = 5 } })
            {
                Assert.False(T50.T50PROPrintUtil.DoPrint(new T50.SDKSPParamter { PrintSet = new T50.SDKPrintSet(), PrintPages = new List<T50.SDKPrintPage> { new T50.SDKPrintPage { DrawObjects = new List<T50.SDKPrintPageDrawObject> { t50Object } } } }, "T50P0001"));
            }

            // TP0001 is left out here; only the LP, SP and T50 serials are checked for requests.
            Assert.Empty(Requests("LP0001").Concat(Requests("SP0001")).Concat(Requests("T50P0001")));
        }

        /// <summary>
        /// A part's print on a printer of another family sends it nothing and reports 无可用设备！.
        /// </summary>
        [Fact]
        public void APrinterOfAnotherFamilyIsNotPrintedOn()
        {
            var lpText = new LP.SDKPrintPageDrawObject { Format = "TEXT", Content = "A", Width = 5, Height = 5, FontName = "Arial", FontSize = "3" };
            var lpPages = new List<LP.SDKPrintPage> { new LP.SDKPrintPage { DrawObjects = new List<LP.SDKPrintPageDrawObject> { lpText } } };
            // The LP listing also returns the SP printer's path. Only the stored result is
            // checked, not DoPrint's return value.
            string sp = PathOf(LP.LPPrintUtil.GetDevicePaths(), "SP0001");
            LP.LPPrintUtil.DoPrint(new LP.SDKLPParamter { PrintSet = new LP.SDKPrintSet(), PrintPages = lpPages }, sp);
            Assert.Equal("无可用设备！", LP.LPPrintUtil.GetPrintResult(sp).ErrorMsg);
            // Nothing is recorded for SP0001, so the family check comes before anything is sent.
            Assert.Empty(Requests("SP0001"));

            var spPages = new List<SP.SDKPrintPage> { new SP.SDKPrintPage { DrawObjects = new List<SP.SDKPrintPageDrawObject>() } };
            var spPaths = SP.SPPrintUtil.GetDevicePaths();
            // SP's listing likewise holds LP0001 and TP0001, and both get the no-device message.
            foreach (string path in new[] { PathOf(spPaths, "LP0001"), PathOf(spPaths, "TP0001") })
            {
                SP.SPPrintUtil.DoPrint(new SP.SDKSPParamter { PrintSet = new SP.SDKPrintSet(), PrintPages = spPages }, path);
                Assert.Equal("无可用设备！", SP.SPPrintUtil.GetPrintResult(path).ErrorMsg);
            }
            Assert.Empty(Requests("LP0001").Concat(Requests("TP0001")));
        }

        /// <summary>
        /// A printer gone since listing reports 无可用设备！; once it is back, the next print on it reports no error.
        /// </summary>
        [Theory]
        [InlineData("LP0001")]
        [InlineData("SP0001")]
        [InlineData("SP0002")]
        [InlineData("TP0001")]
        [InlineData("TP0003")]
        [InlineData("T50P0001")]
        public void APrinterGoneSinceListingReportsNoDeviceUntilItIsBack(string serial)
        {
            // Each family branch fills these two closures, so the steps below run the same way for
            // all six serials.
            Func<bool> print;
            Func<(string, int)> result;
            if (serial.StartsWith("LP"))
            {
                string path = PathOf(LP.LPPrintUtil.GetDevicePaths(), serial);
                var text = new LP.SDKPrintPageDrawObject { Format = "TEXT", Content = "A", Width = 5, Height = 5, FontName = "Arial", FontSize = "3" };
                var pages = new List<LP.SDKPrintPage> { new LP.SDKPrintPage { Width = 10, DrawObjects = new List<LP.SDKPrintPageDrawObject> { text } } };
                print = () => LP.LPPrintUtil.DoPrint(new LP.SDKLPParamter { PrintSet = new LP.SDKPrintSet(), PrintPages = pages }, path);
                // The result is fetched twice per call, once for the message and once for the page
                // count.
                result = () => (LP.LPPrintUtil.GetPrintResult(path).ErrorMsg, LP.LPPrintUtil.GetPrintResult(path).DevPrintedPageCount);
            }
            else if (serial.StartsWith("SP"))
            {
                string path = PathOf(SP.SPPrintUtil.GetDevicePaths(), serial);
                var pages = new List<SP.SDKPrintPage> { new SP.SDKPrintPage { DrawObjects = new List<SP.SDKPrintPageDrawObject>() } };
                print = () => SP.SPPrintUtil.DoPrint(new SP.SDKSPParamter { PrintSet = new SP.SDKPrintSet(), PrintPages = pages }, path);
                result = () => (SP.SPPrintUtil.GetPrintResult(path).ErrorMsg, SP.SPPrintUtil.GetPrintResult(path).DevPrintedPageCount);
            }
            else if (serial.StartsWith("TP"))
            {
                string path = PathOf(TP.TPPrintUtil.GetDevicePaths(), serial);
                var text = new TP.SDKPrintPageDrawObject { Format = "TEXT", Content = "A", Width = 5, Height = 5, FontName = "Arial", FontSize = "3" };
                var pages = new List<TP.SDKPrintPage> { new TP.SDKPrintPage { Width = 10, DrawObjects = new List<TP.SDKPrintPageDrawObject> { text } } };
                // Only the TP job sets MaterialCode 2 and PrintHeightdot 96. LP and TP print a
                // Width 10 page with one text object, while SP and T50 print a page with no
                // objects.
                print = () => TP.TPPrintUtil.DoPrint(new TP.SDKTPParamter { PrintSet = new TP.SDKPrintSet { MaterialCode = 2, PrintHeightdot = 96 }, PrintPages = pages }, path);
                result = () => (TP.TPPrintUtil.GetPrintResult(path).ErrorMsg, TP.TPPrintUtil.GetPrintResult(path).DevPrintedPageCount);
            }
            else
            {
                // T50 is addressed by serial, so the listing's return is unused and the test
                // serial goes straight to DoPrint and GetPrintResult.
                T50.T50PROPrintUtil.GetDevicePaths();
                var pages = new List<T50.SDKPrintPage> { new T50.SDKPrintPage { DrawObjects = new List<T50.SDKPrintPageDrawObject>() } };
                print = () => T50.T50PROPrintUtil.DoPrint(new T50.SDKSPParamter { PrintSet = new T50.SDKPrintSet(), PrintPages = pages }, serial);
                result = () => (T50.T50PROPrintUtil.GetPrintResult(serial).ErrorMsg, T50.T50PROPrintUtil.GetPrintResult(serial).DevPrintedPageCount);
            }
            // An empty value removes the variable, and the test uses that to make the printer
            // vanish after its path was captured.
            Environment.SetEnvironmentVariable("VELLEVIA_PRINTERS", "");

            // DoPrint still accepts the job. The loss shows only in the result: the no-device
            // message with 0 pages printed.
            Assert.True(print());
            Assert.Equal(("无可用设备！", 0), result());

            // Printers is inherited and holds the value to restore. The next print then reports an
            // empty message and one page.
            Environment.SetEnvironmentVariable("VELLEVIA_PRINTERS", Printers);
            Assert.True(print());
            Assert.Equal(("", 1), result());
        }
    }
}
