/*
 * Renders label pages into bitmaps and queues them on printer controllers chosen by device path.
 * GetDevicePaths must run first: it rebuilds two static controller lists from the HID and USB
 * enumerators and returns their paths. DoPrint draws each page's objects onto a white page bitmap
 * sized from the DPI setting: EAN-13, Code 128/39 and QR barcodes built with ZXing, images from a
 * file or URL, a fixed "√" glyph, and text as filled glyph paths. It then hands the bitmaps and
 * print settings to the controller whose path matches. GetPrintResult later reads that same
 * controller's printResult.
 */
namespace Vellevia.SP.SDK {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Net;
    using Vellevia.UsbDev;
    using ZXing;
    using ZXing.Common;
    using ZXing.OneD;
    using ZXing.PDF417;
    using ZXing.QrCode;
    using RectangleF = System.Drawing.RectangleF;

    /// <summary>
    /// All state lives in the two static controller lists, so every call shares the controllers
    /// created by the most recent GetDevicePaths.
    /// </summary>
    public class SPPrintUtil {

        /// <summary>
        /// Returns true only when a controller whose DevPath matches devicePath accepted the task.
        /// Every other outcome returns false: missing settings, no pages, no matching controller,
        /// or any exception raised while rendering or queuing.
        /// </summary>
        public static bool DoPrint(SDKSPParamter paramter, string devicePath = "") {
            try {
                // Nothing is drawn or sent unless there are print settings and at least one page.
                if (paramter != null && paramter.PrintSet != null && paramter.PrintPages != null && paramter.PrintPages.Count > 0) {
                    List<Bitmap> bitmaps = new List<Bitmap>();
                    List<float> materialWidthmms = new List<float>();

                    // The settings are copied field by field into a new PrintSetting, and that
                    // object travels with the bitmaps to the controller.
                    PrintSetting printSet = new PrintSetting {
                        Copy = paramter.PrintSet.Copy,
                        Deepness = paramter.PrintSet.Deepness,
                        DPI = paramter.PrintSet.DPI,
                        HoleWidth = paramter.PrintSet.HoleWidth,
                        MarginLeft = paramter.PrintSet.MarginLeft,
                        MarginRight = paramter.PrintSet.MarginRight,
                        MaterialCode = paramter.PrintSet.MaterialCode,
                        MaterialHeightmm = paramter.PrintSet.MaterialHeightmm,
                        MaterialWidthmm = paramter.PrintSet.MaterialWidthmm,
                        MaxDotValue = paramter.PrintSet.MaxDotValue,
                        OffsetH = paramter.PrintSet.OffsetH,
                        OffsetV = paramter.PrintSet.OffsetV,
                        OneByOne = paramter.PrintSet.OneByOne
                    };

                    // Each page yields one bitmap, which is added once plus Repeat-1 more times,
                    // with a material width entry added alongside every time.
                    foreach (var p in paramter.PrintPages) {
                        // Millimetres times DPI is used directly as the pixel count, truncated by
                        // the int cast. For example, 40 mm by 30 mm at DPI 8 gives a 320 x 240
                        // bitmap.
                        Bitmap bitmap =
                            new Bitmap(
                                        (int)(paramter.PrintSet.MaterialWidthmm* paramter.PrintSet.DPI),
                                        (int)(paramter.PrintSet.MaterialHeightmm * paramter.PrintSet.DPI)
                                      );
                        using (Graphics g = Graphics.FromImage(bitmap)) {
                            // Barcode, glyph and text drawing below paints only black, so the page
                            // needs a white background first.
                            g.Clear(Color.White);
                            foreach (var d in p.DrawObjects) {
                                // Objects with null or empty Content are skipped, even for formats
                                // such as SYMBOL that never read the Content value.
                                if (string.IsNullOrEmpty(d.Content)) {
                                    continue;
                                }
                                // The object's position and size are scaled by the same DPI factor
                                // as the page. An object at X=5, Width=20 with DPI 8 covers pixels
                                // 40 to 200.
                                RectangleF rctb = 
                                    new RectangleF(
                                                   (float)d.X * paramter.PrintSet.DPI,
                                                   (float)d.Y * paramter.PrintSet.DPI,
                                                   (float)d.Width * paramter.PrintSet.DPI,
                                                   (float)d.Height * paramter.PrintSet.DPI
                                                  );
                                // Barcode helpers draw into their own bitmap starting at the
                                // origin, so they get an area of the same size placed at 0,0. The
                                // result is then positioned at rctb.X/rctb.Y.
                                RectangleF rctContent = new RectangleF(0, 0, rctb.Width, rctb.Height);

                                #region 一维码

                                // Format is compared upper-cased, so "ean_13" also matches.
                                // FontSize is a string parsed with float.Parse under the current
                                // culture, and a non-numeric value throws to the outer handler,
                                // which fails the whole job.
                                if (d.Format.ToUpper() == "EAN_13") {
                                    float fontsize = 
                                        float.Parse(d.FontSize) * paramter.PrintSet.DPI;
                                    Bitmap bitmapBarcode = 
                                        DrawEAN13Bitmap(d.Content, fontsize, rctContent);
                                    if (bitmapBarcode != null) {
                                        // The destination size equals the source size, so the
                                        // barcode bitmap is copied 1:1 and only moved to the
                                        // object's position.
                                        g.DrawImage(
                                                    bitmapBarcode,
                                                    new RectangleF(
                                                                    rctb.X,
                                                                    rctb.Y,
                                                                    bitmapBarcode.Width,
                                                                    bitmapBarcode.Height
                                                                  ),
                                                    new Rectangle(
                                                                   0,
                                                                   0,
                                                                   bitmapBarcode.Width,
                                                                   bitmapBarcode.Height
                                                                 ),
                                                    GraphicsUnit.Pixel
                                                   );
                                        bitmapBarcode.Dispose();
                                    }
                                }
                                    else if (d.Format.ToUpper() == "CODE_128" || d.Format.ToUpper() == "CODE_39") {
                                    float fontsize = 
                                        float.Parse(d.FontSize) * paramter.PrintSet.DPI;
                                    Bitmap bitmapBarcode = 
                                        DrawBarcodeBitmap(d.Content, fontsize, rctContent, d.Format.ToUpper() == "CODE_39" ? BarcodeFormat.CODE_39 : BarcodeFormat.CODE_128);
                                    if (bitmapBarcode != null) {
                                        g.DrawImage(
                                                    bitmapBarcode,
                                                    new RectangleF(
                                                                    rctb.X,
                                                                    rctb.Y,
                                                                    bitmapBarcode.Width,
                                                                    bitmapBarcode.Height
                                                                  ),
                                                    new Rectangle(
                                                                   0,
                                                                   0,
                                                                   bitmapBarcode.Width,
                                                                   bitmapBarcode.Height
                                                                 ),
                                                    GraphicsUnit.Pixel
                                                   );
                                        bitmapBarcode.Dispose();
                                    }
                                } else if (d.Format.ToUpper() == "QRCODE") {
                                    Bitmap bitmapBarcode = 
                                        DrawQRCodeBitmap(d.Content, rctContent);
                                    if (bitmapBarcode != null) {
                                        g.DrawImage(
                                                    bitmapBarcode,
                                                    new RectangleF(
                                                                    rctb.X,
                                                                    rctb.Y,
                                                                    bitmapBarcode.Width,
                                                                    bitmapBarcode.Height
                                                                  ),
                                                    new Rectangle(
                                                                   0,
                                                                   0,
                                                                   bitmapBarcode.Width,
                                                                   bitmapBarcode.Height
                                                                 ),
                                                    GraphicsUnit.Pixel
                                                   );
                                        bitmapBarcode.Dispose();
                                    }
                                }

                                #endregion

                                #region 图片

                                else if (d.Format.ToUpper() == "IMAGE") {
                                    // Content is treated as a local file path when such a file
                                    // exists, and as a URL otherwise.
                                    if (File.Exists(d.Content)) {
                                        // A local image is drawn at its own pixel size from the
                                        // object's top-left corner, without scaling to the
                                        // object's area.
                                        Bitmap img = new Bitmap(d.Content);
                                        if (img != null) {
                                            g.DrawImage(
                                                img,
                                                new RectangleF(
                                                    rctb.X,
                                                    rctb.Y,
                                                    img.Width,
                                                    img.Height
                                                ),
                                                new Rectangle(
                                                    0,
                                                    0,
                                                    img.Width,
                                                    img.Height
                                                ),
                                                GraphicsUnit.Pixel
                                            );
                                        }
                                        img.Dispose();
                                    }
                                    else {
                                        // Content that is not a valid URI makes WebRequest.Create
                                        // throw, which ends the whole job in the outer handler. A
                                        // non-200 response returns null and the object is skipped.
                                        Stream stream = GetImageStreamByUrl(d.Content);
                                        if (stream != null) {
                                            // CutForCustom keeps images that already fit the area
                                            // as they are. Larger images are centre-cropped to the
                                            // area's aspect ratio and scaled to exactly the area
                                            // size in pixels.
                                            Image img =
                                                CutForCustom(
                                                    stream,
                                                    (int)(d.Width * (decimal)paramter.PrintSet.DPI),
                                                    (int)(d.Height * (decimal)paramter.PrintSet.DPI)
                                                );
                                            // The result is copied into a Bitmap and drawn 1:1 at
                                            // the object's position. Then the copy, the resized
                                            // image and the response stream are all released.
                                            Bitmap bmpImage = new Bitmap(img);
                                            if (bmpImage != null) {
                                                g.DrawImage(
                                                    bmpImage,
                                                    new RectangleF(
                                                        rctb.X,
                                                        rctb.Y,
                                                        bmpImage.Width,
                                                        bmpImage.Height
                                                    ),
                                                    new Rectangle(
                                                        0,
                                                        0,
                                                        bmpImage.Width,
                                                        bmpImage.Height
                                                    ),
                                                    GraphicsUnit.Pixel
                                                );
                                            }
                                            bmpImage.Dispose();
                                            img.Dispose();
                                            stream.Close();
                                        }
                                    }
                                }

                                #endregion

                                #region 符号

                                else if (d.Format.ToUpper() == "SYMBOL") {
                                    // Symbols whose scaled font size is under 16 pixels are
                                    // skipped. Content is not used here; the glyph is always "√".
                                    float fontsize = 
                                        float.Parse(d.FontSize) * paramter.PrintSet.DPI;
                                    if (fontsize < 16) {
                                        continue;
                                    }

                                    GraphicsPath pathToFill = new GraphicsPath();
                                    StringFormat format = new StringFormat();
                                    format.LineAlignment = StringAlignment.Center;
                                    try {
                                        // The glyph's placement here is temporary: the matrix
                                        // below maps the path's bounds onto rctb, which overrides
                                        // the origin and alignment given to AddString.
                                        pathToFill.AddString(
                                                             "√",
                                                             new FontFamily(d.FontName),
                                                             d.FontStyle,
                                                             fontsize,
                                                             rctb.Location,
                                                             format
                                                            );
                                    }
                                        catch { throw; }
                                    // The bounds of the filled outline are the source rectangle
                                    // for the stretch that follows.
                                    RectangleF r0 = pathToFill.GetBounds();

                                    // The appended transforms move the bounds to the origin, scale
                                    // each axis on its own to the area size, then move to the
                                    // area. For example, bounds 20x30 at (5,8) into a 40x60 area
                                    // at (100,50) are shifted by (-5,-8), scaled 2x2, then shifted
                                    // by (100,50). The aspect ratio is not preserved.
                                    using (Matrix m = new Matrix()) {
                                        m.Translate(-r0.X, -r0.Y);
                                        m.Scale(rctb.Width / r0.Width, rctb.Height / r0.Height,
                                                MatrixOrder.Append);
                                        m.Translate(rctb.X, rctb.Y, MatrixOrder.Append);
                                        pathToFill.Transform(m);
                                    }

                                    // The glyph is filled as a path with no outline, the same way
                                    // text is drawn below.
                                    g.FillPath(Brushes.Black, pathToFill);
                                    pathToFill.Dispose();
                                }

                                    #endregion

                                #region 文本

                                else if (d.Format.ToUpper() == "TEXT") {
                                    // Text uses the same 16-pixel minimum as symbols. Below it the
                                    // text object draws nothing at all.
                                    float fontsize = 
                                        float.Parse(d.FontSize) * paramter.PrintSet.DPI;
                                    if (fontsize < 16) {
                                        continue;
                                    }

                                    using (GraphicsPath pathToFill = new GraphicsPath()) {
                                        StringFormat format = new StringFormat();
                                        // The text is laid out at the origin so that its measured
                                        // bounds can be used to place it inside the object area.
                                        pathToFill.AddString(
                                                             d.Content.ToString(),
                                                             new FontFamily(d.FontName),
                                                             d.FontStyle,
                                                             fontsize,
                                                             new Point(0, 0),
                                                             format
                                                            );
                                        RectangleF r0 = pathToFill.GetBounds();
                                        using (Matrix m = new Matrix()) {
                                            // Align 1 centres, Align 2 right-aligns, and any other
                                            // value left-aligns. For example, a 300-pixel area
                                            // with 120-pixel-wide text and Align 1 gives left =
                                            // 90.
                                            float left = 
                                                d.Align == 1 
                                                    ? 
                                                      (rctb.Width - r0.Width) / 2 
                                                    : d.Align == 2 
                                                        ? 
                                                          rctb.Width - r0.Width 
                                                        : 0;
                                            if (d.Align == 0) {
                                                left = 0;
                                            }

                                            // Only a translation is applied, so the offset that r0
                                            // already has from the origin stays in the final
                                            // position. The text is never scaled, so text wider or
                                            // taller than the area extends past it.
                                            m.Translate(
                                                        rctb.X + left,
                                                        rctb.Y + (rctb.Height - r0.Height) / 2,
                                                        MatrixOrder.Append
                                                       );
                                            pathToFill.Transform(m);
                                        }

                                        g.FillPath(Brushes.Black, pathToFill);
                                    }
                                }

                                    #endregion
                            }

                            // Rotate value 3 is the only value that changes the page here; it
                            // turns the finished page 180 degrees.
                            if (p.Rotate == 3) {
                                bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                            }
                        }

                        try {
                            // Each page is written to print.bmp in the working directory,
                            // overwriting the previous page. Save failures are ignored so printing
                            // goes on.
                            bitmap.Save("print.bmp");
                        }
                        catch { }
                        // The widths list stays parallel to the bitmaps list, one entry per queued
                        // bitmap.
                        bitmaps.Add(bitmap);
                        materialWidthmms.Add(paramter.PrintSet.MaterialWidthmm);
                        // Repeats add the same Bitmap instance again rather than a copy. A Repeat
                        // of 0 or 1 queues the page once.
                        for (var i = 1; i < p.Repeat; i++) {
                            bitmaps.Add(bitmap);
                            materialWidthmms.Add(paramter.PrintSet.MaterialWidthmm);
                        }
                    }

                    // The list is chosen by whether the upper-cased path contains "MI_00", not by
                    // which enumerator reported it. The match itself uses an exact, case-sensitive
                    // Equals, so the path must be passed exactly as GetDevicePaths returned it.
                    if (devicePath.ToUpper().Contains("MI_00")) {
                        var prtCrt =
                            frmLibUsbPrintCrts.Where(g => g.DevPath.Equals(
                                                                           devicePath
                                                                          )
                                                    )
                                              .FirstOrDefault();
                        // Once the controller accepts the task, this method no longer disposes the
                        // bitmaps; they stay with the controller.
                        if (prtCrt != null) {
                            prtCrt.AddPrintTask(bitmaps, materialWidthmms, printSet);
                            return true;
                        }
                    } else {
                        var prtCrt = 
                            frmPrintCrts.Where(g => g.DevPath.Equals(
                                                                     devicePath
                                                                    )
                                              )
                                        .FirstOrDefault();
                        if (prtCrt != null) {
                            prtCrt.AddPrintTask(bitmaps, materialWidthmms, printSet);
                            return true;
                        }
                    }
                    // With no matching controller the rendered bitmaps are released here and the
                    // method falls through to return false.
                    bitmaps.ForEach(b => b.Dispose());
                }
            }
            catch (Exception e) {
                // Any exception is appended to error.txt in the working directory and reported to
                // the caller only as a false result.
                File.AppendAllText("error.txt", e.ToString());
            }


            return false;
        }
        /// <summary>
        /// Filled only by GetDevicePaths. DoPrint and GetPrintResult search it for paths containing
        /// "MI_00".
        /// </summary>
        static List<frmLibUsbPrintCrt> frmLibUsbPrintCrts =
            new List<frmLibUsbPrintCrt>();

        /// <summary>
        /// Filled only by GetDevicePaths. DoPrint and GetPrintResult search it for all other paths.
        /// </summary>
        static List<frmPrintCrt> frmPrintCrts =
            new List<frmPrintCrt>();
        /// <summary>
        /// Uses the same path routing and exact match as DoPrint, so it returns the printResult of
        /// the controller that the matching DoPrint call queued on.
        /// </summary>
        public static PrintResult GetPrintResult(string devicePath = "") {

            if (devicePath.ToUpper().Contains("MI_00")) {
                var prtCrt =
                    frmLibUsbPrintCrts.Where(g => g.DevPath.Equals(
                                                                   devicePath
                                                                  )
                                            )
                                      .FirstOrDefault();
                if (prtCrt != null) {
                    return prtCrt.printResult;
                }
            } else {
                var prtCrt =
                    frmPrintCrts.Where(g => g.DevPath.Equals(
                                                             devicePath
                                                            )
                                      )
                                .FirstOrDefault();
                if (prtCrt != null) {
                    return prtCrt.printResult;
                }
            }
            // Null means no controller has this path, for example when GetDevicePaths has not been
            // called since startup.
            return null;
        }

        /// <summary>
        /// Rebuilds both controller lists from scratch, one controller per reported path. It
        /// returns every path, HID paths first and then USB paths, in the order the enumerators
        /// gave them.
        /// </summary>
        public static List<string> GetDevicePaths() {
            // Clearing first means controllers and results from an earlier enumeration can no
            // longer be found by DoPrint or GetPrintResult.
            frmLibUsbPrintCrts.Clear();
            frmPrintCrts.Clear();
            List<string> result = new List<string>();
            // A null or empty result from an enumerator adds nothing, and the other enumerator is
            // still queried.
            List<string> hidDevicePaths = HidUsbCtrlFunc.GetDevPaths();
            if (hidDevicePaths != null && hidDevicePaths.Count > 0) {
                foreach (var item in hidDevicePaths) {
                    frmLibUsbPrintCrts.Add(new frmLibUsbPrintCrt(item));
                    result.Add(item);
                }
            }

            // Paths from this enumerator get an frmPrintCrt each. Their routing in DoPrint still
            // depends only on the "MI_00" test.
            List<string> usbDevicePaths = UsbCtrlFunc.GetDevPaths();
            if (usbDevicePaths != null && usbDevicePaths.Count > 0) {
                foreach (var item in usbDevicePaths) {
                    frmPrintCrts.Add(new frmPrintCrt(item));
                    result.Add(item);
                }
            }
            return result;
        }
        #region 条码模块

        /// <summary>
        ///     一维码128或39
        /// </summary>
        /// <param name="text"></param>
        /// <param name="fontsize"></param>
        /// <param name="rctb"></param>
        /// <param name="barcodeFormat">CODE_128或CODE_39</param>
        /// <returns></returns>
        private static Bitmap DrawBarcodeBitmap(string text, float fontsize, RectangleF rctb, BarcodeFormat barcodeFormat) {
            // Builds the module pattern with ZXing, stretches it across the full area width, and
            // optionally adds the text centred underneath. Returns null for blank text, so the
            // caller draws nothing.
            var m = BuildBitMatrix(
                                   text,
                                   barcodeFormat,
                                   rctb
                                  );
            if (m == null) {
                return null;
            } else {
                // The returned bitmap is exactly the area size, truncated to whole pixels.
                Bitmap bitmap = new Bitmap((int)rctb.Width, (int)rctb.Height);

                using (Graphics g = Graphics.FromImage(bitmap)) {
                    GraphicsState state = g.Save();
                    Brush Wb = Brushes.White;
                    Brush Bb = Brushes.Black;

                    // rctb starts at 0,0 when called from DoPrint. Subtracting rctb.X and rctb.Y
                    // below keeps drawing relative to the bitmap either way.
                    var x = rctb.X;
                    var y = rctb.Y;
                    // Modules are stretched to fill the width. For example, a 300-pixel area and a
                    // 150-module matrix give 2-pixel modules.
                    float w = rctb.Width / m.Width;
                    float h = rctb.Height;


                    // Bar height leaves room for the text only when the area is taller than the
                    // font size. Otherwise the bars fill the full height and no text is drawn.
                    if (rctb.Height > fontsize) {
                        h -= fontsize;
                    }

                    g.FillRectangle(
                                    Wb,
                                    new Rectangle(
                                                  0,
                                                  0,
                                                  bitmap.Width,
                                                  bitmap.Height
                                                 )
                                   );
                    // Only row 0 is read, because every row of a one-dimensional symbol holds the
                    // same pattern.
                    for (var i = 0; i < m.Width; i++) {
                        if (m[i, 0]){
                            g.FillRectangle(
                                            Bb,
                                            x - rctb.X,
                                            y - rctb.Y,
                                            w,
                                            h
                                           );
                        } 
                        x += w;
                    }

                    if (rctb.Height > fontsize && fontsize > 0) {
                        var format =
                            StringFormat.GenericDefault;
                        format.LineAlignment =
                            StringAlignment.Near;
                        format.Alignment =
                            StringAlignment.Center;
                        x = rctb.X;
                        // The text box starts 1.2 font sizes above the bottom and uses a 0.8 font
                        // size. For example, a 100-pixel area with fontsize 24 gives 76-pixel
                        // bars, text starting at 71.2, and a 19.2 Arial font.
                        y = rctb.Bottom - fontsize * 1.2f;
                        Font font = new Font(
                                              "Arial",
                                              fontsize * 0.8f
                                             );
                        g.DrawString(
                                     text,
                                     font,
                                     Bb,
                                     new RectangleF
                                         (
                                          x - rctb.X,
                                          y - rctb.Y, rctb.Width,
                                          fontsize
                                         ),
                                     format
                                    );
                        font.Dispose();
                    }
                }
                return bitmap;
            }
        }


        /// <summary>
        ///     快速响应码
        /// </summary>
        /// <param name="text">文本</param>
        /// <param name="rctb">显示范围</param>
        /// <returns></returns>
        private static Bitmap DrawQRCodeBitmap(string text, RectangleF rctb) {
            // Builds the QR matrix and paints square modules whose side comes from the area width
            // alone. Returns null for blank text.
            var m = BuildBitMatrix(
                                   text,
                                   BarcodeFormat.QR_CODE,
                                   rctb
                                  );
            if (m == null) {
                return null;
            } else {
                Bitmap bitmap = new Bitmap((int)rctb.Width, (int)rctb.Height);

                using (Graphics g = Graphics.FromImage(bitmap)) {
                    Brush Wb = Brushes.White;
                    Brush Bb = Brushes.Black;

                    var x = rctb.X;
                    var y = rctb.Y;
                    // Modules are square, with side = area width / matrix width. For example, 200
                    // pixels and 25 modules give 8-pixel modules. If the area is shorter than it
                    // is wide, rows below the bitmap's bottom are not painted.
                    float l = rctb.Width / m.Width;
                    rctb.Height = rctb.Width;
                    g.FillRectangle(Wb, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                    // The outer loop walks columns and the inner loop walks rows. y is reset to
                    // the top after each column.
                    for (var i = 0; i < m.Width; i++) {
                        for (int j = 0; j < m.Height; j++) {
                            if (m[i, j]) {
                                g.FillRectangle(Bb, x - rctb.X, y - rctb.Y, l, l);
                            }
                            y += l;
                        }
                        x += l;
                        y = rctb.Y;
                    }
                }

                return bitmap;
            }
        }

        /// <summary>
        ///     一维码EAN13
        /// </summary>
        /// <param name="text"></param>
        /// <param name="fontsize"></param>
        /// <param name="rctb"></param>
        /// <returns></returns>
        private static Bitmap DrawEAN13Bitmap(string text, float fontsize, RectangleF rctb) {
            // Input of 13 or more characters is cut to 12, so a supplied check digit is replaced
            // by the one CalcCheckDigit computes. Drawing the digits reads positions 0 to 11, so
            // the text needs at least 12 characters.
            if (!(text.Length < 13)) {
                text = text.Substring(0, 12);
            }

            // With 12 characters, BuildBitMatrix appends the computed check digit before encoding.
            var m = BuildBitMatrix(
                                   text,
                                   BarcodeFormat.EAN_13,
                                   rctb
                                  );
            if (m == null) {
                return null;
            } else {
                Bitmap bitmap = new Bitmap((int)rctb.Width, (int)rctb.Height);
                using (Graphics g = Graphics.FromImage(bitmap)) {
                    GraphicsState state = g.Save();
                    var x = rctb.X;
                    var y = rctb.Y;
                    // As in the other 1D renderer, each module's width is the area width divided
                    // by the matrix width.
                    float w = rctb.Width / m.Width;
                    Brush Wb = Brushes.White;
                    Brush Bb = Brushes.Black;

                    g.FillRectangle(
                                    Wb,
                                    new Rectangle(
                                                  0,
                                                  0,
                                                  bitmap.Width,
                                                  bitmap.Height
                                                 )
                                   );
                    // Counts white-to-black (n01) and black-to-white (n10) transitions to locate
                    // the digit groups. Under EAN-13's layout there are two guard bars, two bars
                    // per digit, and a two-bar middle guard, so transitions 1-2 belong to the
                    // start guard, 3-14 to the left digits, and so on.
                    int n01 = 0, n10 = 0, b2Start = 0, b2End = 0, b3Start = 0, b3End = 0, b1Start = 0;

                    for (var i = 0; i < m.Width; i++) {
                        // Every bar is drawn 6 pixels short of the area height. The white digit
                        // boxes later cut the digit bars shorter, so the guard bars remain longer.
                        if (m[i, 0]) {
                            g.FillRectangle(
                                            Bb,
                                            x - rctb.X,
                                            y - rctb.Y,
                                            w,
                                            rctb.Height - 6
                                           );
                        }

                        x += w;
                        var b = i + 1;
                        if (b < m.Width) {
                            // Checked only while a next module exists, so the last module never
                            // reads past the matrix.
                            if ((!m[i, 0]) && m[b, 0]) {
                                n01++;
                            }
                            if (m[i, 0] && (!m[b, 0])) {
                                n10++;
                            }
                            // Each marker keeps being overwritten while its count holds. It ends
                            // up just before the next transition: b1Start before the second
                            // start-guard bar, b2Start and b2End around the left digits, and
                            // b3Start and b3End around the right digits.
                            if (n01 == 1) {
                                b1Start = i;
                            }
                            if (n10 == 1) {
                                b2Start = i + 2;
                            }
                            if (n01 == 14) {
                                b2End = i + 2;
                            }
                            if (n10 == 15) {
                                b3Start = i + 2;
                            }
                            if (n01 == 28) {
                                b3End = i + 2;
                            }
                        }
                    }

                    // Digits are drawn only when the area is taller than the font size and the
                    // font size is positive.
                    if (rctb.Height > fontsize && fontsize > 0) {
                        var padding = 0;
                        var format =
                            StringFormat.GenericDefault;
                        format.LineAlignment =
                            StringAlignment.Near;
                        format.Alignment =
                            StringAlignment.Center;
                        // The digit row starts one font size above the bottom, over the lower ends
                        // of the bars.
                        y = rctb.Bottom - fontsize;
                        Font font = new Font(
                                              "Arial",
                                              fontsize * 0.8f
                                             );
                        // The first digit goes in the margin left of the start guard, in a box
                        // b1Start modules wide.
                        g.DrawString(
                                     text[0].ToString(),
                                     font,
                                     Bb,
                                     new RectangleF(
                                                    rctb.X - rctb.X,
                                                    y + padding - rctb.Y,
                                                    b1Start * w,
                                                    fontsize + padding
                                                   ),
                                     format
                                    );

                        // Characters 1 to 6 go under the left half.
                        var lftext = text.Substring(1, 6);

                        RectangleF lft = new RectangleF(
                                                          rctb.X + b2Start * w - rctb.X,
                                                          y + padding - rctb.Y,
                                                          (b2End - b2Start) * w,
                                                          fontsize + padding
                                                         );

                        // The box under the left digits is cleared to white, cutting those bars
                        // short so the digits are readable.
                        g.FillRectangle(Wb, lft);

                        // The group box is split into six equal integer slots, one per digit. The
                        // int cast applies to the width before the division, so a 100.5-pixel box
                        // gives 100 / 6 = 16-pixel slots.
                        var pad =
                            (int)lft.Width / 6;
                        for (var i = 0; i < lftext.Length; i++) {
                            g.DrawString(
                                         lftext[i].ToString(),
                                         font,
                                         Bb,
                                         new RectangleF(
                                                        lft.X + i * pad,
                                                        lft.Y,
                                                        pad,
                                                        lft.Height
                                                       ),
                                         format
                                        );
                        }

                        // The right half shows characters 7 to 11 plus the computed check digit,
                        // the same digit that BuildBitMatrix appended to the bars.
                        var rgtext = text.Substring(7,
                                                   5) + CalcCheckDigit(text);

                        RectangleF rgt =
                            new RectangleF(
                                           rctb.X + b3Start * w - rctb.X,
                                           y + padding - rctb.Y,
                                           (b3End - b3Start) * w,
                                           fontsize + padding
                                          );

                        // The box under the right digits is cleared the same way, between the
                        // middle guard and the end guard.
                        g.FillRectangle(Wb, rgt);

                        pad =
                            (int)rgt.Width / 6;
                        for (var i = 0; i < rgtext.Length; i++) {
                            g.DrawString(
                                         rgtext[i].ToString(),
                                         font,
                                         Bb,
                                         new RectangleF(
                                                        rgt.X + i * pad,
                                                        rgt.Y,
                                                        pad,
                                                        rgt.Height
                                                       ),
                                         format
                                        );
                        }
                        font.Dispose();
                    }
                }

                return bitmap;
            }
        }

        /// <summary>
        ///     构建BitMatrix
        /// </summary>
        /// <param name="Content">内容</param>
        /// <param name="barcodeFormat">条码格式</param>
        /// <param name="rctb">显示范围</param>
        /// <returns></returns>
        private static BitMatrix BuildBitMatrix(
            string Content, BarcodeFormat barcodeFormat,
            RectangleF rctb) {
            // Blank or whitespace-only content returns null without calling ZXing. Encoder
            // exceptions propagate to the caller.
            if (string.IsNullOrWhiteSpace(Content)) {
                return null;
            }

            BitMatrix matrix = null;
            try {
                // Every writer gets width and height 0, so the matrix size comes from the symbol
                // and its margin. The draw methods then stretch the modules to the target area.
                switch (barcodeFormat) {
                    case BarcodeFormat.CODE_39:

                        // Each 1D case passes a margin hint plus the area size as hints. The
                        // margin is 20 for EAN-13 and UPC-A, 10 for UPC-E, and 5 for the others.
                        var code39Options = new Dictionary<EncodeHintType, object> {
                                                                                  { EncodeHintType.MARGIN, 5 },
                                                                                  { EncodeHintType.WIDTH, rctb.Width },
                                                                                  { EncodeHintType.HEIGHT, rctb.Height }
                                                                              };
                        Code39Writer code39Writer = new Code39Writer();
                        matrix = code39Writer.encode(
                                                 Content,
                                                 BarcodeFormat.CODE_39,
                                                 0,
                                                 0,
                                                 code39Options
                                                );

                        break;
                    case BarcodeFormat.CODE_93:
                        var code93Options = new Dictionary<EncodeHintType, object> {
                                                                                  { EncodeHintType.MARGIN, 5 },
                                                                                  { EncodeHintType.WIDTH, rctb.Width },
                                                                                  { EncodeHintType.HEIGHT, rctb.Height }
                                                                              };
                        Code93Writer code93Writer = new Code93Writer();
                        matrix = code93Writer.encode(
                                                 Content,
                                                 BarcodeFormat.CODE_93,
                                                 0,
                                                 0,
                                                 code93Options
                                                );

                        break;
                    case BarcodeFormat.CODE_128:
                        var code128Options = new Dictionary<EncodeHintType, object> {
                                                                                  { EncodeHintType.MARGIN, 5 },
                                                                                  { EncodeHintType.WIDTH, rctb.Width },
                                                                                  { EncodeHintType.HEIGHT, rctb.Height }
                                                                              };
                        Code128Writer code128Writer = new Code128Writer();
                        matrix = code128Writer.encode(
                                                 Content,
                                                 BarcodeFormat.CODE_128,
                                                 0,
                                                 0,
                                                 code128Options
                                                );

                        break;
                    case BarcodeFormat.CODABAR:
                        var codaBarOptions = new Dictionary<EncodeHintType, object> {
                                                                                  { EncodeHintType.MARGIN, 5 },
                                                                                  { EncodeHintType.WIDTH, rctb.Width },
                                                                                  { EncodeHintType.HEIGHT, rctb.Height }
                                                                              };
                        CodaBarWriter codaBarWriter = new CodaBarWriter();
                        matrix = codaBarWriter.encode(
                                                 Content,
                                                 BarcodeFormat.CODABAR,
                                                 0,
                                                 0,
                                                 codaBarOptions
                                                );

                        break;
                    case BarcodeFormat.ITF:
                        var itfOptions = new Dictionary<EncodeHintType, object> {
                                                                                  { EncodeHintType.MARGIN, 5 },
                                                                                  { EncodeHintType.WIDTH, rctb.Width },
                                                                                  { EncodeHintType.HEIGHT, rctb.Height }
                                                                              };
                        ITFWriter itfWriter = new ITFWriter();
                        matrix = itfWriter.encode(
                                                 Content,
                                                 BarcodeFormat.ITF,
                                                 0,
                                                 0,
                                                 itfOptions
                                                );

                        break;
                    case BarcodeFormat.UPC_A:
                        var upcaOptions = new Dictionary<EncodeHintType, object> {
                                                                                  { EncodeHintType.MARGIN, 20 },
                                                                                  { EncodeHintType.WIDTH, rctb.Width },
                                                                                  { EncodeHintType.HEIGHT, rctb.Height }
                                                                              };
                        UPCAWriter upcaWriter = new UPCAWriter();
                        // The check digit is appended before encoding, so Content is expected
                        // without one.
                        matrix = upcaWriter.encode(
                                                 Content + CalcCheckDigit(Content),
                                                 BarcodeFormat.UPC_A,
                                                 0,
                                                 0,
                                                 upcaOptions
                                                );
                        break;
                    case BarcodeFormat.UPC_E:
                        var upceOptions = new Dictionary<EncodeHintType, object> {
                                                                                  { EncodeHintType.MARGIN, 10 },
                                                                                  { EncodeHintType.WIDTH, rctb.Width },
                                                                                  { EncodeHintType.HEIGHT, rctb.Height }
                                                                              };
                        UPCEWriter upceWriter = new UPCEWriter();
                        // A leading "0" is prepended and a check digit computed from Content alone
                        // is appended.
                        matrix = upceWriter.encode(
                                                 "0" + Content + CalcCheckDigit(Content),
                                                 BarcodeFormat.UPC_E,
                                                 0,
                                                 0,
                                                 upceOptions
                                                );
                        break;
                    case BarcodeFormat.EAN_8:
                        var ean8Options = new Dictionary<EncodeHintType, object> {
                                                                                  { EncodeHintType.MARGIN, 5 },
                                                                                  { EncodeHintType.WIDTH, rctb.Width },
                                                                                  { EncodeHintType.HEIGHT, rctb.Height }
                                                                              };
                        EAN8Writer ean8Writer = new EAN8Writer();
                        matrix = ean8Writer.encode(
                                                 Content + CalcCheckDigit(Content),
                                                 BarcodeFormat.EAN_8,
                                                 0,
                                                 0,
                                                 ean8Options
                                                );
                        break;
                    case BarcodeFormat.EAN_13:
                        var ean13Options = new Dictionary<EncodeHintType, object> {
                                                                                  { EncodeHintType.MARGIN, 20 },
                                                                                  { EncodeHintType.WIDTH, rctb.Width },
                                                                                  { EncodeHintType.HEIGHT, rctb.Height }
                                                                              };
                        EAN13Writer ean13Writer = new EAN13Writer();
                        // 13-character content is encoded as given. Anything else gets a computed
                        // check digit appended.
                        matrix = ean13Writer.encode(
                                                 (Content.Length == 13
                                                      ? Content
                                                      : Content + CalcCheckDigit(Content)),
                                                 BarcodeFormat.EAN_13,
                                                 0,
                                                 0,
                                                 ean13Options
                                                );
                        break;
                    case BarcodeFormat.PDF_417:
                        // PDF417 is encoded as UTF-8 with no ECI header, zero margin, the lowest
                        // error correction level, and automatic compaction.
                        var pdf417Options = new Dictionary<EncodeHintType, object> {
                                                                                   { EncodeHintType.CHARACTER_SET, "UTF-8" },
                                                                                   { EncodeHintType.DISABLE_ECI, true },
                                                                                   { EncodeHintType.MARGIN, 0 },
                                                                                   {
                                                                                       EncodeHintType.ERROR_CORRECTION,ZXing.PDF417.Internal.PDF417ErrorCorrectionLevel.L0
                                                                                   },
                                                                                   {
                                                                                       EncodeHintType.PDF417_COMPACT,false
                                                                                   },
                                                                                   {
                                                                                       EncodeHintType.PDF417_COMPACTION,ZXing.PDF417.Internal.Compaction.AUTO
                                                                                   }
                                                                               };
                        PDF417Writer pdf417Writer = new PDF417Writer();
                        matrix = pdf417Writer.encode(
                                                  Content,
                                                  BarcodeFormat.PDF_417,
                                                  0,
                                                  0,
                                                  pdf417Options
                                                 );
                        break;
                    case BarcodeFormat.QR_CODE:
                        // QR uses a one-module quiet zone, UTF-8 without an ECI header, and the
                        // lowest error correction level, which keeps modules larger for a given
                        // area width.
                        var qrCodeOptions = new Dictionary<EncodeHintType, object>();
                        qrCodeOptions[EncodeHintType.MARGIN] = 1;
                        qrCodeOptions[EncodeHintType.CHARACTER_SET] = "UTF-8";
                        qrCodeOptions[EncodeHintType.DISABLE_ECI] = true;
                        qrCodeOptions[EncodeHintType.ERROR_CORRECTION] = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
                        QRCodeWriter qrCodeWriter = new QRCodeWriter();
                        matrix = qrCodeWriter.encode(
                                                  Content,
                                                  BarcodeFormat.QR_CODE,
                                                  0,
                                                  0,
                                                  qrCodeOptions
                                                 );
                        break;
                }
            }
                catch { throw; }

            // Formats not listed in the switch leave the matrix null, which callers treat the same
            // as blank content.
            return matrix;
        }
        #region 辅助函数

        /// <summary>
        ///     计算商品码效验码
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static char CalcCheckDigit(string text) {
            // Computes the mod-10 check digit used by EAN and UPC codes. The digit nearest the end
            // gets weight 3 and weights alternate 3,1 moving left. Non-digit characters count as
            // 0.
            var odd = 0; //奇数的和
            var even = 0; //偶数的和
            var totalLen = text.Length;
            for (var i = 0; i < totalLen; i++) {
                if (i % 2 == 0) {
                    odd += Char2Int(text[i]);
                } else {
                    even += Char2Int(text[i]);
                }
            }

            // For even lengths the sums are swapped, so the weight-3 sum always includes the last
            // character. For 12 characters that is odd indices 1 to 11; for 11 characters it is
            // even indices 0 to 10.
            if (totalLen % 2 == 0) {
                var t = odd;
                odd = even;
                even = t;
            }

            // For example, "12345678901": weight-3 digits sum to 26 and the others to 20. 26*3+20
            // = 98, 98 mod 10 = 8, and 10-8 gives check digit 2.
            odd *= 3;
            odd += even;
            odd %= 10;
            // A remainder of 0 gives check digit 0, not 10, so the result is always one digit.
            if (odd != 0) {
                odd = 10 - odd;
            }

            return (char)(odd + '0');
        }

        /// <summary>
        ///     字符转数字
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private static int Char2Int(char c) {
            // Only digit characters map to their value; anything else yields 0.
            if (Char.IsDigit(c)) {
                return c - '0';
            }
            return 0;
        }

        #endregion
        #endregion

        #region 图片模块

        /// <summary>
        ///     通过URL获取图片流
        /// </summary>
        /// <param name="url">URL</param>
        /// <returns></returns>
        private static Stream GetImageStreamByUrl(string url) {
            // Downloads with a plain GET over HTTP/1.0 with no proxy, no keep-alive and a
            // 30-second timeout. Exceptions, including the WebException that GetResponse raises
            // for error statuses, are rethrown to the caller.
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

                req.Proxy = null;
                req.Accept = "*/*";
                req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                req.Referer = "";
                req.Timeout = 30000;
                req.UserAgent =
                    "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.1; Trident/5.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0)";
                req.Method = "GET";
                req.KeepAlive = false;
                req.ProtocolVersion = HttpVersion.Version10;

                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                // Any status other than 200 closes the response and returns null.
                if (resp.StatusCode != HttpStatusCode.OK) {
                    resp.Close();
                    return null;
                }
                // The caller owns the returned stream and must close it. DoPrint does so after the
                // image has been read.
                return resp.GetResponseStream();
            }
            catch {
                throw;
            }
        }


        /// <summary>
        ///     改变图片大小
        /// </summary>
        /// <param name="FromFile">原始图片</param>
        /// <param name="maxWidth">最大宽度</param>
        /// <param name="maxHeight">最大高度</param>
        /// <returns></returns>
        private static Image CutForCustom(Stream FromFile,
                                          int maxWidth, int maxHeight) {
            // Returns the image unchanged when it already fits. Otherwise it centre-crops to the
            // target aspect ratio and scales to exactly maxWidth x maxHeight on a white
            // background. An image larger in only one dimension is therefore also scaled up in the
            // other.
            var image =
                Image.FromStream(FromFile, true);
            if (image.Width <= maxWidth && image.Height <= maxHeight) {
                return image;
            }
            // Both ratios are width over height. The direct path below is taken only when they are
            // exactly equal as doubles.
            var canvasRW = (double)maxWidth / maxHeight;
            var imageRW = (double)image.Width / image.Height;

            // With matching ratios no crop is needed, so the source is scaled straight to the
            // target size and the source image is disposed.
            if (canvasRW == imageRW) {
                Image bitmap = new Bitmap(maxWidth, maxHeight);
                Graphics g = Graphics.FromImage(bitmap);
                g.InterpolationMode =
                    InterpolationMode.High;
                g.SmoothingMode =
                    SmoothingMode.HighQuality;
                g.Clear(Color.White);
                g.DrawImage(
                            image,
                            new Rectangle(
                                          0,
                                          0,
                                          maxWidth,
                                          maxHeight
                                         ),
                            new Rectangle(
                                          0,
                                          0,
                                          image.Width,
                                          image.Height
                                         ),
                            GraphicsUnit.Pixel
                           );
                g.Dispose();
                image.Dispose();
                return bitmap;
            } else {
                Image imgShow = null;
                Graphics g2 = null;
                Rectangle rctSrc = new Rectangle(
                                                 0,
                                                 0,
                                                 0,
                                                 0
                                                );
                Rectangle rctDest = new Rectangle(
                                                  0,
                                                  0,
                                                  0,
                                                  0
                                                 );
                // A wider target keeps the full image width and crops rows from the top and
                // bottom. For example, a 400x200 target (ratio 2) and a 600x600 image give a
                // 600x300 intermediate.
                if (canvasRW > imageRW) {
                    imgShow = new Bitmap(
                                         image.Width,
                                         (int)Math.Floor(
                                                         image.Width /
                                                         canvasRW
                                                        )
                                        );
                    g2 = Graphics.FromImage(imgShow);
                    rctSrc.X = 0;
                    // The crop is centred vertically. In the 600x600 example, rows 150 to 449 are
                    // kept.
                    rctSrc.Y =
                        (int)Math.Floor(
                                        (image.Height -
                                         image.Width / canvasRW) /
                                        2
                                       );
                    rctSrc.Width = image.Width;
                    rctSrc.Height =
                        (int)Math.Floor(
                                        image.Width / canvasRW
                                       );
                    rctDest.X = 0;
                    rctDest.Y = 0;
                    rctDest.Width = image.Width;
                    rctDest.Height =
                        (int)Math.Floor(
                                        image.Width / canvasRW
                                       );
                } else {
                    // A narrower target keeps the full height and crops columns equally from both
                    // sides. For example, a 200x200 target and a 300x100 image keep a 100x100
                    // square starting at column 100.
                    imgShow = new Bitmap(
                                         (int)Math.Floor(
                                                         image.Height *
                                                         canvasRW
                                                        ),
                                         image.Height
                                        );
                    g2 = Graphics.FromImage(imgShow);
                    rctSrc.X =
                        (int)Math.Floor(
                                        (image.Width -
                                         image.Height * canvasRW) /
                                        2
                                       );
                    rctSrc.Y = 0;
                    rctSrc.Width =
                        (int)Math.Floor(
                                        image.Height * canvasRW
                                       );
                    rctSrc.Height = image.Height;
                    rctDest.X = 0;
                    rctDest.Y = 0;
                    rctDest.Width =
                        (int)Math.Floor(
                                        image.Height * canvasRW
                                       );
                    rctDest.Height = image.Height;
                }
                // The crop is copied 1:1 into the intermediate image; only the final draw below
                // changes the size.
                g2.InterpolationMode =
                    InterpolationMode.HighQualityBicubic;
                g2.SmoothingMode =
                    SmoothingMode.HighQuality;
                g2.DrawImage(
                             image,
                             rctDest,
                             rctSrc,
                             GraphicsUnit.Pixel
                            );
                // The cropped image already has the target aspect ratio, so stretching it to
                // maxWidth x maxHeight does not distort it. In the first example, 600x300 becomes
                // 400x200.
                Image bitmap = new Bitmap(maxWidth, maxHeight);
                Graphics g = Graphics.FromImage(bitmap);
                g.InterpolationMode =
                    InterpolationMode.High;
                g.SmoothingMode =
                    SmoothingMode.HighQuality;
                g.Clear(Color.White);
                g.DrawImage(
                            imgShow,
                            new Rectangle(
                                          0,
                                          0,
                                          maxWidth,
                                          maxHeight
                                         ),
                            new Rectangle(
                                          0,
                                          0,
                                          imgShow.Width,
                                          imgShow.Height
                                         ),
                            GraphicsUnit.Pixel
                           );
                // Both graphics objects, the intermediate and the source image are released. Only
                // the returned bitmap is left for the caller to dispose.
                g.Dispose();
                g2.Dispose();
                imgShow.Dispose();
                image.Dispose();
                return bitmap;
            }
        }

        #endregion
    }
}
