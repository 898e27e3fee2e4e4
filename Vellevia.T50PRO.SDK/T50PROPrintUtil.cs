/*
 * Renders label pages into bitmaps and queues them on a USB printer handler picked by device path
 * or serial number. GetDevicePaths must run first, because it rebuilds the static handler list
 * that DoPrint and GetPrintResult search. For each page, DoPrint paints the page's objects
 * (barcodes, QR codes, images, a check-mark symbol and text) onto a white bitmap sized from the
 * print settings, then rotates it by Direction and repeats it Repeat times. The pages go to the
 * matched handler together with a PrintSetting copy, and GetPrintResult reads back that handler's
 * printResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Vellevia.UsbDev;
using ZXing.Common;
using ZXing.Rendering;
using System.Drawing;
using System.Drawing.Imaging;
namespace Vellevia.T50PRO.SDK
{
    public class T50PROPrintUtil
    {
        /// <summary>
        /// Handlers shared by every static method here and refilled only by GetDevicePaths. Until
        /// that has run the list is empty, so DoPrint returns false and GetPrintResult returns null
        /// for any device.
        /// </summary>
        static List<frmLibUsbPrintCrt> frmLibUsbPrintCrts = new List<frmLibUsbPrintCrt>();
        /// <summary>
        /// Returns true only when a matching handler was found and the page bitmaps were queued on
        /// it. Null or empty input, an unmatched devicePath (including the default empty string) or
        /// any exception while drawing gives false. Exceptions are appended to error.txt in the
        /// working directory.
        /// </summary>
        public static bool DoPrint(SDKSPParamter paramter, string devicePath = "")
        {
            try
            {
                // If any of these is missing, nothing is drawn and the method falls through to
                // return false.
                if (paramter != null && paramter.PrintSet != null && paramter.PrintPages != null && paramter.PrintPages.Count > 0)
                { 
                    var bitmaps = new List<System.Drawing.Bitmap>();
                    // A field-by-field copy of the caller's print set; this object travels with
                    // the bitmaps to the handler, and its Direction also picks the page rotation
                    // below.
                    var setting = new PrintSetting
                    {
                        Direction = paramter.PrintSet.Direction,
                        Speed = paramter.PrintSet.Speed,
                        Gap = paramter.PrintSet.Gap,
                        PaperType = paramter.PrintSet.PaperType,
                        Copy = paramter.PrintSet.Copy,
                        Deepness = paramter.PrintSet.Deepness,
                        DPI = paramter.PrintSet.DPI,
                        Height = paramter.PrintSet.Height,
                        Width = paramter.PrintSet.Width,
                        MaxDotValue = paramter.PrintSet.MaxDotValue,
                        OffsetH = paramter.PrintSet.OffsetH,
                        OffsetV = paramter.PrintSet.OffsetV,
                        OneByOne = paramter.PrintSet.OneByOne
                    };
                    foreach (var page in paramter.PrintPages)
                    {
                        // Page size in pixels is the print-set size multiplied by DPI and
                        // truncated by the int cast; for example, Width 50 with DPI 8 gives 400
                        // pixels across.
                        var bitmap = new System.Drawing.Bitmap((int)(paramter.PrintSet.Width * paramter.PrintSet.DPI), (int)(paramter.PrintSet.Height * paramter.PrintSet.DPI));

                        using (var g = System.Drawing.Graphics.FromImage(bitmap))
                        {
                            // The background must be white because every drawing step below paints
                            // only black or white.
                            g.Clear(System.Drawing.Color.White);
                            // Objects are painted in list order, so where two overlap, the later
                            // one covers the earlier.
                            foreach (var dobj in page.DrawObjects)
                            {
                                // Objects with empty Content are skipped entirely, including
                                // SYMBOL objects, even though the glyph they draw does not use
                                // Content.
                                if (!string.IsNullOrEmpty(dobj.Content))
                                {
                                    // The object's box in page pixels: each coordinate is scaled
                                    // by DPI the same way as the page size.
                                    var RctB = new System.Drawing.RectangleF((float)dobj.X * paramter.PrintSet.DPI, (float)dobj.Y * paramter.PrintSet.DPI, (float)dobj.Width * paramter.PrintSet.DPI, (float)dobj.Height * paramter.PrintSet.DPI);
                                    // The same size placed at the origin, because the barcode
                                    // helpers draw into their own bitmap whose top-left corner is
                                    // 0,0.
                                    var RctL = new System.Drawing.RectangleF(0, 0, RctB.Width, RctB.Height);

                                    // Format is compared case-insensitively through ToUpper; a
                                    // null Format throws here, and the outer catch turns that into
                                    // a false result for the whole print.
                                    if (dobj.Format.ToUpper() == "EAN_13")
                                    {
                                        // FontSize is a string parsed with the current culture; a
                                        // non-numeric value throws and aborts the whole print. The
                                        // product is the caption height in pixels.
                                        var fz = float.Parse(dobj.FontSize) * paramter.PrintSet.DPI;
                                        var bit = DrawEAN13Bitmap(dobj.Content, fz, RctL);
                                        if (bit != null)
                                        {
                                            // The destination size equals the bitmap's own size,
                                            // so the barcode is placed at RctB's corner without
                                            // any scaling.
                                            g.DrawImage(bit, new RectangleF(RctB.X, RctB.Y, bit.Width, bit.Height), new Rectangle(0, 0, bit.Width, bit.Height), GraphicsUnit.Pixel);
                                            bit.Dispose();
                                        }
                                    }
                                    else if (dobj.Format.ToUpper() == "CODE_128" || dobj.Format.ToUpper() == "CODE_39")
                                    {
                                        var fz = float.Parse(dobj.FontSize) * paramter.PrintSet.DPI;
                                        // Anything reaching this branch that is not CODE_39 is
                                        // encoded as CODE_128.
                                        var bit = DrawBarcodeBitmap(dobj.Content, fz, RctL, dobj.Format.ToUpper() == "CODE_39" ? ZXing.BarcodeFormat.CODE_39 : ZXing.BarcodeFormat.CODE_128);
                                        if (bit != null)
                                        {
                                            g.DrawImage(bit, new RectangleF(RctB.X, RctB.Y, bit.Width, bit.Height), new Rectangle(0, 0, bit.Width, bit.Height), GraphicsUnit.Pixel);
                                            bit.Dispose();
                                        }
                                    }
                                    else if (dobj.Format.ToUpper() == "QRCODE")
                                    {
                                        // QR codes take no font size and get no caption.
                                        var bit = DrawQRCodeBitmap(dobj.Content, RctL);
                                        if (bit != null)
                                        {
                                            g.DrawImage(bit, new RectangleF(RctB.X, RctB.Y, bit.Width, bit.Height), new Rectangle(0, 0, bit.Width, bit.Height), GraphicsUnit.Pixel);
                                            bit.Dispose();
                                        }
                                    }
                                    else if (dobj.Format.ToUpper() == "IMAGE")
                                    {
                                        // Content is tried first as a local file path and
                                        // otherwise treated as a URL.
                                        if (File.Exists(dobj.Content))
                                        {
                                            // A local image is drawn at its native pixel size, not
                                            // fitted to the object box, so a large file can spill
                                            // past RctB.
                                            var bit = new System.Drawing.Bitmap(dobj.Content);
                                            if (bit != null)
                                            {
                                                g.DrawImage(bit, new RectangleF(RctB.X, RctB.Y, bit.Width, bit.Height), new Rectangle(0, 0, bit.Width, bit.Height), GraphicsUnit.Pixel);
                                            }
                                            bit.Dispose();
                                        }
                                        else
                                        {
                                            // A failed request throws and aborts the print, while
                                            // a non-OK status yields null and the object is simply
                                            // skipped.
                                            var bit = GetImageStreamByUrl(dobj.Content);
                                            if (bit != null)
                                            { 
                                                // Unlike local files, a downloaded image is cropped
                                                // and scaled to the object's pixel size; for
                                                // example, a Width of 20 at DPI 8 gives 160 pixels.
                                                var cut = CutForCustom(bit, (int)(dobj.Width * (decimal)paramter.PrintSet.DPI), (int)(dobj.Height * (decimal)paramter.PrintSet.DPI));
                                                // The copy lets the result of CutForCustom be
                                                // disposed at once, whether it is a new thumbnail or
                                                // the decoded source image itself.
                                                var bitt = new System.Drawing.Bitmap(cut);
                                                cut.Dispose();
                                                if (bitt != null)
                                                {
                                                    g.DrawImage(bitt, new RectangleF(RctB.X, RctB.Y, bitt.Width, bitt.Height), new Rectangle(0, 0, bitt.Width, bitt.Height), GraphicsUnit.Pixel);
                                                }
                                                bitt.Dispose();
                                                // Closes the HTTP response stream that
                                                // GetImageStreamByUrl left open for decoding.
                                                bit.Close();
                                            }
                                        }

                                    }
                                    else if (dobj.Format.ToUpper() == "SYMBOL")
                                    {
                                        // Draws a check-mark glyph stretched to fill the object
                                        // box; font sizes under 16 pixels draw nothing.
                                        var fz = float.Parse(dobj.FontSize) * paramter.PrintSet.DPI;
                                        if (fz >= 16)
                                        {
                                            var stringpath = new System.Drawing.Drawing2D.GraphicsPath();
                                            var sf = new StringFormat();
                                            sf.LineAlignment = StringAlignment.Center;
                                            try
                                            {
                                                // The glyph is laid out at font size fz only so that
                                                // its ink bounds can be measured; the matrix below
                                                // then fixes its final size and place.
                                                stringpath.AddString("√", new System.Drawing.FontFamily(dobj.FontName), dobj.FontStyle, fz, RctB.Location, sf);
                                            }
                                            catch { throw; }
                                            // GetBounds gives the tight ink box of the glyph
                                            // rather than the font's line box, so the mapping
                                            // below makes the visible mark touch all four edges of
                                            // RctB.
                                            var rect = stringpath.GetBounds();
                                            using (var mtr = new System.Drawing.Drawing2D.Matrix())
                                            {
                                                // The order matters. The glyph is first moved so its
                                                // ink corner is at the origin, then scaled, then
                                                // moved to RctB, with Append applying them in that
                                                // sequence. Example: bounds 10x20 at (5,7) and RctB
                                                // 40x40 at (100,50) give scale factors 4 and 2, so
                                                // the mark fills 100..140 by 50..90. The aspect
                                                // ratio is not kept.
                                                mtr.Translate(-rect.X, -rect.Y);
                                                mtr.Scale(RctB.Width / rect.Width, RctB.Height / rect.Height, System.Drawing.Drawing2D.MatrixOrder.Append);
                                                mtr.Translate(RctB.X, RctB.Y, System.Drawing.Drawing2D.MatrixOrder.Append);
                                                stringpath.Transform(mtr);
                                            }
                                            var brush = System.Drawing.Brushes.Black;
                                            g.FillPath(brush, stringpath);
                                            stringpath.Dispose();
                                        }
                                    }
                                    else if (dobj.Format.ToUpper() == "TEXT")
                                    {
                                        // Text size is truncated to whole pixels; below 16 pixels
                                        // the text is not drawn.
                                        var fz = (int)(float.Parse(dobj.FontSize) * paramter.PrintSet.DPI);
                                        if (fz >= 16)
                                        {
                                            using (var stringPath = new System.Drawing.Drawing2D.GraphicsPath())
                                            {
                                                var sf = new StringFormat();
                                                // The path is built at the origin at fixed font size
                                                // and only moved afterwards, so text is neither
                                                // scaled nor wrapped and can run past RctB.
                                                stringPath.AddString(dobj.Content.ToString(), new System.Drawing.FontFamily(dobj.FontName), dobj.FontStyle, fz, new System.Drawing.Point(0, 0), sf);
                                                var rect = stringPath.GetBounds();

                                                using (var matrix = new System.Drawing.Drawing2D.Matrix())
                                                {
                                                    // Align 1 centres and Align 2 right-aligns within
                                                    // RctB; other values start at the left edge.
                                                    // Example: box width 200 and text width 80 give an
                                                    // offset of 60 for Align 1 and 120 for Align 2.
                                                    float IL = (dobj.Align == 1 ? (RctB.Width - rect.Width) / 2 : (dobj.Align == 2 ? RctB.Width - rect.Width : 0));
                                                    if (dobj.Align == 0)
                                                    {
                                                        IL = 0;
                                                    }
                                                    // Vertical centring uses the measured ink height;
                                                    // for example, a 60-pixel box with 20-pixel text
                                                    // starts the path 20 pixels below the box top.
                                                    matrix.Translate(RctB.X + IL, RctB.Y + (RctB.Height - rect.Height) / 2, System.Drawing.Drawing2D.MatrixOrder.Append);
                                                    stringPath.Transform(matrix);
                                                }
                                                g.FillPath(System.Drawing.Brushes.Black, stringPath);
                                            }
                                        }
                                    }
                                }
                            }
                            // Rotation happens after every object is drawn. Direction 1 turns the
                            // page 180 degrees, 2 turns it 270 degrees clockwise and 3 turns it 90
                            // degrees, which swaps width and height; any other value leaves the
                            // page as drawn.
                            if (setting.Direction != 0)
                            {
                                if (setting.Direction == 1)
                                {
                                    bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                                }
                                else if (setting.Direction == 2)
                                {
                                    bitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
                                }
                                else if (setting.Direction == 3)
                                {
                                    bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                                }
                            }
                        }
                        try
                        {
                            // Each page overwrites print.bmp in the working directory, and a
                            // failed save is ignored so printing continues.
                            bitmap.Save("print.bmp");
                        }
                        catch { }
                        // The same Bitmap object is added Repeat times: Repeat 3 gives three
                        // entries referring to one image, while 0 or 1 gives a single entry.
                        // Disposing it through one entry affects them all.
                        bitmaps.Add(bitmap);
                        for (int i = 1; i < page.Repeat; i++)
                            bitmaps.Add(bitmap);
                    }

                    frmLibUsbPrintCrt frmLibUsbPrintCrt = null;
                    // A string containing MI_00, in any case, is matched exactly against handler
                    // paths; one that starts with T is matched against serial numbers. Any other
                    // value, including the empty default, finds no handler. The MI_00 test is made
                    // first.
                    if (devicePath.ToUpper().Contains("MI_00"))
                    { frmLibUsbPrintCrt = frmLibUsbPrintCrts.Where(g => g.DevPath.Equals(devicePath)).FirstOrDefault(); }
                    else if (devicePath.ToUpper().StartsWith("T"))
                    { frmLibUsbPrintCrt = frmLibUsbPrintCrts.Where(g => g.DevSn.Equals(devicePath)).FirstOrDefault(); }
                    if (frmLibUsbPrintCrt != null)
                    {
                        // On success the bitmaps are handed to the handler and not disposed here;
                        // on the no-handler path they are disposed before returning false.
                        frmLibUsbPrintCrt.AddPrintTask(bitmaps, setting);
                        return true;
                    }
                    bitmaps.ForEach(b => b.Dispose());
                }
            }
            catch (Exception ex) { File.AppendAllText("error.txt", ex.ToString()); }
            return false;
        }

        /// <summary>
        /// Uses the same device lookup as DoPrint and returns that handler's printResult, or null
        /// when nothing matches.
        /// </summary>
        public static PrintResult GetPrintResult(string devicePath = "")
        {
            frmLibUsbPrintCrt frmLibUsbPrintCrt = null;
            if (devicePath.ToUpper().Contains("MI_00"))
            { frmLibUsbPrintCrt = frmLibUsbPrintCrts.Where(g => g.DevPath.Equals(devicePath)).FirstOrDefault(); }
            else if (devicePath.ToUpper().StartsWith("T"))
            { frmLibUsbPrintCrt = frmLibUsbPrintCrts.Where(g => g.DevSn.Equals(devicePath)).FirstOrDefault(); }
            if (frmLibUsbPrintCrt != null)
                return frmLibUsbPrintCrt.printResult; 
            return null;

        }


        /// <summary>
        /// Clearing first drops every handler from earlier calls, so later lookups see only the
        /// devices found now. The method returns serial numbers, not paths, in enumeration order,
        /// and returns an empty list when enumeration gives null or nothing.
        /// </summary>
        public static List<string> GetDevicePaths()
        {
            frmLibUsbPrintCrts.Clear();
            var sets = new List<string>();
            var devpath=HidUsbCtrlFunc.GetDevPaths();
            if (devpath!=null&&devpath.Count>0)
            {
                foreach (var item in devpath)
                {
                    // One handler per enumerated path; the path given to its constructor is what
                    // DoPrint later compares against DevPath.
                    var frmLibUsbPrintCrt =new  frmLibUsbPrintCrt(item);
                    frmLibUsbPrintCrts.Add(frmLibUsbPrintCrt);
                }
                sets.AddRange(frmLibUsbPrintCrts.Select(g => g.DevSn));
            }
            return sets;
        }
       

        #region
        /// <summary>
        /// Paints a one-dimensional barcode stretched across the full rectangle width, with the
        /// content text centred beneath it when the height leaves room. Returns null for blank
        /// content or an unsupported format, and the caller owns the returned bitmap.
        /// </summary>
        static System.Drawing.Bitmap DrawBarcodeBitmap(string text, float fontsize, System.Drawing.RectangleF rctb, ZXing.BarcodeFormat barcodeFormat)
        {

            var bitMatrix = BuildBitMatrix(text, barcodeFormat, rctb);
            if (bitMatrix == null) return null;
            // The bitmap size is truncated to whole pixels, so a fractional rectangle loses its
            // last partial column and row.
            var bitmap = new System.Drawing.Bitmap((int)rctb.Width, (int)rctb.Height);
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
            {
                g.Save();
                System.Drawing.Brush brush = System.Drawing.Brushes.White;
                System.Drawing.Brush fb = System.Drawing.Brushes.Black;

                // Drawing positions subtract rctb.X and rctb.Y again, so bars always start at the
                // bitmap's left edge whatever the rectangle's position.
                float x = rctb.X;
                float y = rctb.Y;

                // Module width as a float fills the whole width exactly; for example, 300 pixels
                // over a 100-column matrix gives 3 pixels per module.
                float w = (rctb.Width / bitMatrix.Width);
                float h = rctb.Height;

                // Reserves fontsize pixels at the bottom for the caption only when the box is
                // taller than that; otherwise bars use the full height and no caption is drawn.
                if (rctb.Height > fontsize)
                {
                    h -= fontsize;
                }
                var safeRectangle = new Rectangle(0, 0, bitmap.Width, bitmap.Height);

                g.FillRectangle(brush, safeRectangle);
                for (int i = 0; i < bitMatrix.Width; i++)
                {
                    // Only the first matrix row is read, because a one-dimensional code needs only
                    // one black-or-white value per column.
                    if (bitMatrix[i, 0])

                        g.FillRectangle(fb, x - rctb.X, y - rctb.Y, w, h);
                    x += w;
                }


                if (rctb.Height > fontsize)
                    if (fontsize > 0)
                    {
                        // The caption is centred horizontally and top-aligned within its band.
                        StringFormat stringf = StringFormat.GenericDefault;
                        stringf.LineAlignment = System.Drawing.StringAlignment.Near;
                        stringf.Alignment = System.Drawing.StringAlignment.Center;
                        {
                            x = rctb.X;
                            // The caption band starts 1.2 font sizes above the bottom, and the
                            // font's em size is 0.8 of fontsize in points. For example, fontsize
                            // 20 puts the band 24 pixels above the bottom with a 16-point font.
                            y = rctb.Bottom - fontsize * 1.2f;
                            var font = new System.Drawing.Font("Arial", fontsize * 0.8f);
                            g.DrawString(text, font, fb, new System.Drawing.RectangleF(x - rctb.X, y - rctb.Y, rctb.Width, fontsize), stringf);
                            font.Dispose();
                        }
                    }
            }
            return bitmap;
        }

        /// <summary>
        /// Paints a QR code as square modules whose side is set by the rectangle width alone.
        /// Returns null for blank content, and the caller owns the bitmap.
        /// </summary>
        static System.Drawing.Bitmap DrawQRCodeBitmap(string text, System.Drawing.RectangleF rctb)
        {


            var bitMatrix = BuildBitMatrix(text, ZXing.BarcodeFormat.QR_CODE, rctb);
            if (bitMatrix == null) return null;
            var bitmap = new System.Drawing.Bitmap((int)rctb.Width, (int)rctb.Height);
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
            {


                System.Drawing.Brush brush = System.Drawing.Brushes.White;
                System.Drawing.Brush fb = System.Drawing.Brushes.Black;

                float x = rctb.X;
                float y = rctb.Y;
                // For example, a 230-pixel width over a 23-module matrix gives 10-pixel modules. A
                // box taller than it is wide leaves white below the code, and a shorter box cuts
                // the code off.
                float w = (rctb.Width / bitMatrix.Width);
                rctb.Height = rctb.Width;


                var safeRectangle = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                g.FillRectangle(brush, safeRectangle);

                // The outer loop walks columns and the inner loop walks rows, so y is reset to the
                // top after each column.
                for (int i = 0; i < bitMatrix.Width; i++)
                {
                    for (int j = 0; j < bitMatrix.Height; j++)
                    {
                        {
                            if (bitMatrix[i, j])
                                g.FillRectangle(fb, x - rctb.X, y - rctb.Y, w, w);
                        }
                        y += w;
                    }
                    x += w;
                    y = rctb.Y;
                }

            }
            return bitmap;
        }

        /// <summary>
        /// Paints an EAN-13 barcode with its digits in the standard three groups, cutting white
        /// boxes out of the bars for the two six-digit groups. The check digit is always
        /// recomputed, and the caller owns the returned bitmap.
        /// </summary>
        static System.Drawing.Bitmap DrawEAN13Bitmap(string text, float fontsize, System.Drawing.RectangleF rctb)
        {
            // Cutting to 12 characters makes BuildBitMatrix append a freshly computed check digit,
            // even when a 13th digit was supplied.
            if (text.Length >= 13)
                text = text.Substring(0, 12);
            var bitMatrix = BuildBitMatrix(text, ZXing.BarcodeFormat.EAN_13, rctb);
            if (bitMatrix == null) return null;
            var bitmap = new System.Drawing.Bitmap((int)rctb.Width, (int)rctb.Height);
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
            {
                g.Save();

                float x = rctb.X;
                float y = rctb.Y;

                // Module width as a float; for example, a 150-column matrix on a 300-pixel box
                // gives 2 pixels per module.
                float w = (rctb.Width / bitMatrix.Width);

                System.Drawing.Brush brush = System.Drawing.Brushes.White;
                System.Drawing.Brush fb = System.Drawing.Brushes.Black;

                var safeRectangle = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                g.FillRectangle(brush, safeRectangle);
                int n01 = 0, n10 = 0;
                int b1Start = 0, b2Start = 0, b2End = 0, b3End = 0;
                int b3Start = 0;
                for (int i = 0; i < bitMatrix.Width; i++)
                {
                    if (bitMatrix[i, 0])
                        g.FillRectangle(fb, x - rctb.X, y - rctb.Y, w, rctb.Height - 6);
                    x += w;
                    var j = i + 1;
                    if (j < bitMatrix.Width)
                    {
                        // White-to-black edges (n01) and black-to-white edges (n10) are counted to
                        // find the guard boundaries. Each marker is re-assigned on every column
                        // while its count holds, so it ends at the last column before the next
                        // edge. For example, with the first bar at column q, b1Start ends as q
                        // (the quiet-zone width) and b2Start as q+3, the first column after the
                        // start guard.
                        if (!bitMatrix[i, 0] && bitMatrix[j, 0]) n01++;
                        if (bitMatrix[i, 0] && !bitMatrix[j, 0]) n10++;
                        if (n01 == 1)
                            b1Start = i;
                        if (n10 == 1)
                            b2Start = i + 2;
                        // The 14th rise is the last bar of the sixth left digit, and the 15th fall
                        // comes inside the centre guard, so these markers bound the left and right
                        // digit groups. The 28th rise is the last bar of the twelfth digit.
                        if (n01 == 14)
                            b2End = i + 2;
                        if (n10 == 15)
                            b3Start = i + 2;
                        if (n01 == 28)
                            b3End = i + 2;

                    }


                }

                // Digits are drawn only when the box is taller than fontsize and fontsize is
                // positive.
                if (rctb.Height > fontsize)
                    if (fontsize > 0)
                    {
                        float movey = 0;
                        StringFormat stringf = StringFormat.GenericDefault;
                        stringf.LineAlignment = System.Drawing.StringAlignment.Near;
                        stringf.Alignment = System.Drawing.StringAlignment.Center;
                        // The text band occupies the bottom fontsize pixels, overlapping the bars,
                        // which is why the group bands are filled white first.
                        y = rctb.Bottom - fontsize;
                        var font = new System.Drawing.Font("Arial", fontsize * 0.8f);
                        // The first digit sits in the quiet zone left of the start guard, in a
                        // cell b1Start modules wide.
                        g.DrawString(text[0].ToString(), font, fb, new System.Drawing.RectangleF(rctb.X - rctb.X, y + movey - rctb.Y, b1Start * w, fontsize + movey), stringf);
                        // Together with Substring(7, 5) below, this needs at least 12 characters;
                        // shorter text throws here, and DoPrint turns that into a failed print.
                        var lftext = text.Substring(1, 6);
                        var lft = new System.Drawing.RectangleF(rctb.X + b2Start * w - rctb.X, y + movey - rctb.Y, (b2End - b2Start) * w, fontsize + movey);
                        g.FillRectangle(brush, lft);
                        // Each digit cell is the band width divided by six, truncated to whole
                        // pixels; for example, an 84.6-pixel band gives 14-pixel cells.
                        var lftw = (int)lft.Width / 6;
                        for (int i = 0; i < lftext.Length; i++)
                        {
                            g.DrawString(lftext[i].ToString(), font, fb, new System.Drawing.RectangleF(lft.X + (i) * lftw, lft.Y, lftw, lft.Height), stringf);
                        }

                        // The right group shows digits 8 to 12 plus the same check digit
                        // BuildBitMatrix appended, because the text here is 12 characters long.
                        var rgtext = text.Substring(7, 5).ToString() + CalcCheckDigit(text);
                        var rgt = new System.Drawing.RectangleF(rctb.X + b3Start * w - rctb.X, y + movey - rctb.Y, (b3End - b3Start) * w, fontsize + movey);
                        g.FillRectangle(brush, rgt);
                        var rgtw = (int)rgt.Width / 6;
                        for (int i = 0; i < rgtext.Length; i++)
                        {
                            g.DrawString(rgtext[i].ToString(), font, fb, new System.Drawing.RectangleF(rgt.X + i * rgtw, rgt.Y, rgtw, rgt.Height), stringf);
                        }
                        font.Dispose();

                    }
            }
            return bitmap;
        }




        /// <summary>
        /// Encodes the content into a ZXing bit matrix for the given format. Returns null for blank
        /// content or a format without a case, and rethrows encoder exceptions to the caller. The
        /// one-dimensional cases pass the rectangle size as hints with zero width and height
        /// arguments, and several cases append a check digit from CalcCheckDigit.
        /// </summary>
        static ZXing.Common.BitMatrix BuildBitMatrix(string Content, ZXing.BarcodeFormat barcodeFormat, System.Drawing.RectangleF rctb)
        {

            if (string.IsNullOrWhiteSpace(Content))
            {
                return null;
            }

           
            ZXing.Common.BitMatrix bitMatrix = null;
            try
            {
                switch (barcodeFormat)
                {

                    case ZXing.BarcodeFormat.CODE_39:
                        {
                            var hints = new Dictionary<ZXing.EncodeHintType, object>();
                            hints[ZXing.EncodeHintType.MARGIN] =5;
                            hints[ZXing.EncodeHintType.WIDTH] = rctb.Width;
                            hints[ZXing.EncodeHintType.HEIGHT] = rctb.Height;
                            bitMatrix = new ZXing.OneD.Code39Writer().encode(Content, ZXing.BarcodeFormat.CODE_39, 0, 0, hints);
                        }
                        break;

                    case ZXing.BarcodeFormat.CODE_93:
                        {
                            var hints = new Dictionary<ZXing.EncodeHintType, object>();
                            hints[ZXing.EncodeHintType.MARGIN] = 5;
                            hints[ZXing.EncodeHintType.WIDTH] = rctb.Width;
                            hints[ZXing.EncodeHintType.HEIGHT] = rctb.Height;
                            bitMatrix = new ZXing.OneD.Code93Writer().encode(Content, ZXing.BarcodeFormat.CODE_93, 0, 0, hints);
                        }
                        break;

                    case ZXing.BarcodeFormat.CODE_128:
                        {
                            var hints = new Dictionary<ZXing.EncodeHintType, object>();
                            hints[ZXing.EncodeHintType.MARGIN] = 5;
                            hints[ZXing.EncodeHintType.WIDTH] = rctb.Width;
                            hints[ZXing.EncodeHintType.HEIGHT] = rctb.Height;
                            bitMatrix = new ZXing.OneD.Code128Writer().encode(Content, ZXing.BarcodeFormat.CODE_128, 0, 0, hints);
                        }
                        break;

                    case ZXing.BarcodeFormat.CODABAR:
                        {
                            var hints = new Dictionary<ZXing.EncodeHintType, object>();
                            hints[ZXing.EncodeHintType.MARGIN] = 5;
                            hints[ZXing.EncodeHintType.WIDTH] = rctb.Width;
                            hints[ZXing.EncodeHintType.HEIGHT] = rctb.Height;
                            bitMatrix = new ZXing.OneD.CodaBarWriter().encode(Content, ZXing.BarcodeFormat.CODABAR, 0, 0, hints);
                        }
                        break;
                    case ZXing.BarcodeFormat.ITF:
                        {
                            var hints = new Dictionary<ZXing.EncodeHintType, object>();
                            hints[ZXing.EncodeHintType.MARGIN] = 5;
                            hints[ZXing.EncodeHintType.WIDTH] = rctb.Width;
                            hints[ZXing.EncodeHintType.HEIGHT] = rctb.Height;
                            bitMatrix = new ZXing.OneD.ITFWriter().encode(Content, ZXing.BarcodeFormat.ITF, 0, 0, hints);
                        }
                        break;
                    case ZXing.BarcodeFormat.UPC_A:
                        {
                            var hints = new Dictionary<ZXing.EncodeHintType, object>();
                            hints[ZXing.EncodeHintType.MARGIN] = 20;
                            hints[ZXing.EncodeHintType.WIDTH] = rctb.Width;
                            hints[ZXing.EncodeHintType.HEIGHT] = rctb.Height;
                            // UPC-A body plus computed check digit; with 11 digits, CalcCheckDigit
                            // weights the even positions by 3, starting from the first.
                            bitMatrix = new ZXing.OneD.UPCAWriter().encode(Content + CalcCheckDigit(Content), ZXing.BarcodeFormat.UPC_A, 0, 0, hints);
                        }
                        break;
                    case ZXing.BarcodeFormat.UPC_E:
                        {
                            var hints = new Dictionary<ZXing.EncodeHintType, object>();
                            hints[ZXing.EncodeHintType.MARGIN] = 10;
                            hints[ZXing.EncodeHintType.WIDTH] = rctb.Width;
                            hints[ZXing.EncodeHintType.HEIGHT] = rctb.Height;
                            // The leading 0 adds nothing to CalcCheckDigit's sum, because its
                            // weighting is counted from the right end, so the digit computed on
                            // Content alone still fits the prefixed string.
                            bitMatrix = new ZXing.OneD.UPCEWriter().encode("0" + Content + CalcCheckDigit(Content), ZXing.BarcodeFormat.UPC_E, 0, 0, hints);
                        }
                        break;
                    case ZXing.BarcodeFormat.EAN_8:
                        {
                            var hints = new Dictionary<ZXing.EncodeHintType, object>();
                            hints[ZXing.EncodeHintType.MARGIN] = 5;
                            hints[ZXing.EncodeHintType.WIDTH] = rctb.Width;
                            hints[ZXing.EncodeHintType.HEIGHT] = rctb.Height;
                            bitMatrix = new ZXing.OneD.EAN8Writer().encode(Content + CalcCheckDigit(Content), ZXing.BarcodeFormat.EAN_8, 0, 0, hints);
                        }
                        break;
                    case ZXing.BarcodeFormat.EAN_13:
                        {
                            var hints = new Dictionary<ZXing.EncodeHintType, object>();
                            hints[ZXing.EncodeHintType.MARGIN] = 20;
                            hints[ZXing.EncodeHintType.WIDTH] = rctb.Width;
                            hints[ZXing.EncodeHintType.HEIGHT] = rctb.Height;
                            // Thirteen characters are passed through as given; anything else gets
                            // a computed check digit appended. DrawEAN13Bitmap always passes 12
                            // characters.
                            bitMatrix = new ZXing.OneD.EAN13Writer().encode(Content.Length == 13 ? Content : Content + CalcCheckDigit(Content), ZXing.BarcodeFormat.EAN_13, 0, 0, hints);
                        }
                        break;
                    case ZXing.BarcodeFormat.PDF_417:
                        {
                            var hints = new Dictionary<ZXing.EncodeHintType, object>();
                            hints[ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8";
                            hints[ZXing.EncodeHintType.DISABLE_ECI] = true;
                            hints[ZXing.EncodeHintType.MARGIN] = 0;
                            hints[ZXing.EncodeHintType.ERROR_CORRECTION] = ZXing.PDF417.Internal.PDF417ErrorCorrectionLevel.L0;
                            hints[ZXing.EncodeHintType.PDF417_COMPACT] = false;
                            hints[ZXing.EncodeHintType.PDF417_COMPACTION] = ZXing.PDF417.Internal.Compaction.AUTO;
                            bitMatrix = new ZXing.PDF417.PDF417Writer().encode(Content, ZXing.BarcodeFormat.PDF_417, 0, 0, hints);
                        }
                        break;
                    case ZXing.BarcodeFormat.QR_CODE:
                        {

                            var hints = new Dictionary<ZXing.EncodeHintType, object>();
                            // QR settings: a one-module quiet margin, UTF-8 text without an ECI
                            // marker, and the lowest error-correction level.
                            hints[ZXing.EncodeHintType.MARGIN] =1;
                            hints[ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8";
                            hints[ZXing.EncodeHintType.DISABLE_ECI] = true;
                            hints[ZXing.EncodeHintType.ERROR_CORRECTION] = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
                            bitMatrix = new ZXing.QrCode.QRCodeWriter().encode(Content, ZXing.BarcodeFormat.QR_CODE, 0, 0, hints);
                        }
                        break;

                    default:
                        break;
                }
            }
            catch
            {
                throw;
            }
            return bitMatrix;
        }



        /// <summary>
        ///     计算 EAN-13 的校验位 content 要有12位
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        static char CalcCheckDigit(string text)
        {

            // Weights are counted from the right end: the last character is multiplied by 3, the
            // one before it by 1, and so on alternately. Example: 400638133393 has even-index sum
            // 20 and odd-index sum 23; after the swap, 23 times 3 plus 20 is 89, 89 mod 10 is 9,
            // and 10 minus 9 gives check digit 1.
            int n1 = 0, n2 = 0;
            int len = text.Length;
            for (int i = 0; i < len; i++)
            {
                if (i % 2 == 0)
                {
                    n1 += Char2Int(text[i]);
                }
                else
                {
                    n2 += Char2Int(text[i]);
                }
            }
            // For even lengths the swap puts the weight of 3 on the odd indices, which include the
            // last character. For odd lengths, such as 7 for EAN-8 or 11 for UPC-A, the even
            // indices already include it.
            if (len % 2 == 0)
            {
                int swap = n1;
                n1 = n2;
                n2 = swap;
            }
            n1 *= 3;
            n1 += n2;
            n1 %= 10;
            // A remainder of 0 keeps check digit 0 instead of producing 10.
            if (n1 != 0)
            {
                n1 = 10 - n1;
            }
            return (char)(n1 + '0');
        }

        /// <summary>
        /// Characters for which char.IsDigit is false count as 0, so letters in the content do not
        /// throw but do change the check digit.
        /// </summary>
        static int Char2Int(char c)
        {
            if (char.IsDigit(c))
            {
                return c - '0';
            }
            return 0;
        }



        #region 辅助方法
        /// <summary>
        /// 根据一个网络路径URL获取图片流
        /// </summary>
        /// <param name="url">URL路径</param>
        /// <returns></returns>
        static System.IO.Stream GetImageStreamByUrl(string url)
        {
            // Returns the live response stream, which the caller must close; DoPrint closes it
            // after decoding. A non-OK status closes the response and returns null. Error statuses
            // normally make GetResponse throw a WebException, which the rethrow passes to the
            // caller.
            try
            {
                var webrequest = (HttpWebRequest)WebRequest.Create(url);
                // No proxy is used; the request waits up to 30 seconds and uses HTTP 1.0 without
                // keep-alive.
                webrequest.Proxy = null;
                webrequest.Accept = "*/*";
                webrequest.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                webrequest.Referer = "";
                webrequest.Timeout = 30000;
                webrequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.1; Trident/5.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0)";
                webrequest.Method = "GET";
                webrequest.KeepAlive = false;
                webrequest.ProtocolVersion = HttpVersion.Version10;
                var webResponse = (HttpWebResponse)webrequest.GetResponse();
                if (webResponse.StatusCode != HttpStatusCode.OK)
                {
                    webResponse.Close();
                    return null;
                }
                var stream = webResponse.GetResponseStream();
                return stream;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Centre-crops the decoded image to the target aspect ratio and scales the crop to exactly
        /// maxWidth by maxHeight on white. An image already within both limits is returned as
        /// decoded, without enlarging. The caller owns whatever is returned.
        /// </summary>
        static System.Drawing.Image CutForCustom(System.IO.Stream fromFile, int maxWidth, int maxHeight)
        {
            int imgDpi = 100;// 图片清晰度   
            System.Drawing.Image iSource = System.Drawing.Image.FromStream(fromFile, true);
            //如果原图片尺寸比要求尺寸小，则直接返回
            if (iSource.Width <= maxWidth && iSource.Height <= maxHeight)
            {
                return iSource;
            }

            double sW = 0, sH = 0;

            // sW is the target's width-to-height ratio and sH the source's; comparing them decides
            // whether to crop away height or width.
            sW = (double)maxWidth / maxHeight;
            sH = (double)iSource.Width / iSource.Height;

            // Exact equality of the two doubles means the ratios already match, so the image is
            // scaled directly without cropping.
            if (sW == sH)
            {
                Image tosb = new Bitmap(maxWidth, maxHeight);
                System.Drawing.Graphics tosbg = System.Drawing.Graphics.FromImage(tosb);
                tosbg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                tosbg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                tosbg.Clear(System.Drawing.Color.White);
                tosbg.DrawImage(iSource, new System.Drawing.Rectangle(0, 0, maxWidth, maxHeight), new System.Drawing.Rectangle(0, 0, iSource.Width, iSource.Height), System.Drawing.GraphicsUnit.Pixel);
                tosbg.Dispose();
                iSource.Dispose();
                return tosb;
            }

            Image from = null;
            Graphics fromg = null;
            Rectangle toFrom = new Rectangle(0, 0, 0, 0);
            Rectangle toTo = new Rectangle(0, 0, 0, 0);
            // The target is relatively wider, so the full width is kept and the height is cropped
            // to width divided by sW, centred. Example: a 400x600 source and a 200x100 target give
            // sW 2, a 200-pixel crop height and a 200-pixel top offset.
            if (sW > sH)
            {
                from = new Bitmap(iSource.Width, (int)Math.Floor(iSource.Width / sW));
                fromg = Graphics.FromImage(from);
                toFrom.X = 0;
                toFrom.Y = (int)Math.Floor((iSource.Height - iSource.Width / sW) / 2);
                toFrom.Width = iSource.Width;
                toFrom.Height = (int)Math.Floor(iSource.Width / sW);

                toTo.X = 0;
                toTo.Y = 0;
                toTo.Width = iSource.Width;
                toTo.Height = (int)Math.Floor(iSource.Width / sW);

            }
            else
            {
                // The source is relatively wider, so the full height is kept and the width is
                // cropped to height times sW, centred. Example: an 800x400 source and a 100x100
                // target give a 400-pixel crop width starting at x 200.
                from = new Bitmap((int)Math.Floor(iSource.Height * sW), iSource.Height);
                fromg = Graphics.FromImage(from);
                toFrom.X = (int)Math.Floor((iSource.Width - iSource.Height * sW) / 2);
                toFrom.Y = 0;
                toFrom.Width = (int)Math.Floor(iSource.Height * sW);
                toFrom.Height = iSource.Height;

                toTo.X = 0;
                toTo.Y = 0;
                toTo.Width = (int)Math.Floor(iSource.Height * sW);
                toTo.Height = iSource.Height;
            }
            fromg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            fromg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            // Copies only the centred crop region into the intermediate bitmap, at its origin.
            fromg.DrawImage(iSource, toTo, toFrom, System.Drawing.GraphicsUnit.Pixel);

            //===========正常从头起开始绘制缩略图片==============
            Image tob = new Bitmap(maxWidth, maxHeight);
            Graphics g = System.Drawing.Graphics.FromImage(tob);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.Clear(System.Drawing.Color.White);
            // The crop already has the target aspect, so stretching it to the full target size
            // distorts the image only by the floor rounding.
            g.DrawImage(from, new System.Drawing.Rectangle(0, 0, maxWidth, maxHeight), new System.Drawing.Rectangle(0, 0, from.Width, from.Height), System.Drawing.GraphicsUnit.Pixel);

            ImageCodecInfo jpegICIinfo = null;

            foreach (ImageCodecInfo ici in ImageCodecInfo.GetImageEncoders())
            {
                if (ici.MimeType == "image/jpeg" || ici.MimeType == "image/bmp" || ici.MimeType == "image/png" || ici.MimeType == "image/gif")
                {
                    jpegICIinfo = ici;
                }

                 
            }
            EncoderParameters ep = new EncoderParameters(1);
            //为第一个参数赋值，设置图片质量   
            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)imgDpi);//要保存图片的质量   

            // Frees the graphics objects, the intermediate crop and the decoded source; only the
            // new thumbnail survives for the caller.
            g.Dispose();
            fromg.Dispose();
            from.Dispose();
            iSource.Dispose();
            return tob;
        }


        #endregion
        #endregion
    }
}
