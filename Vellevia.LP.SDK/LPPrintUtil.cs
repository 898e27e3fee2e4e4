/*
 * Renders label print jobs into monochrome page bitmaps and queues them on a per-device print
 * controller. DoPrint walks each page of an SDKLPParamter and sizes it. It draws the page's text,
 * check-mark symbols, EAN-13/Code 128/Code 39 barcodes, QR codes and file or HTTP images onto a
 * white bitmap, then hands the bitmaps, their page widths and a copied PrintSetting to the
 * frmPrintCrt whose DevPath matches. The static frmPrintCrts list is the shared state:
 * GetDevicePaths rebuilds it from UsbCtrlFunc and must run before DoPrint or GetPrintResult can
 * find a controller. Barcodes go through BuildBitMatrix (ZXing) and CalcCheckDigit, and URL images
 * go through GetImageStreamByUrl and CutForCustom.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using ZXing.Common;
using ZXing;
using ZXing.QrCode;
using Vellevia.UsbDev;
using System.Net;
using ZXing.OneD;

namespace Vellevia.LP.SDK
{
    /// <summary>
    /// Every member is static, so the controller list below is the class's only state and is shared
    /// by all callers in the process.
    /// </summary>
    public class LPPrintUtil
    {
        /// <summary>
        /// Holds one controller per device path. Only GetDevicePaths fills it, and DoPrint and
        /// GetPrintResult look entries up by exact path string. It is empty until GetDevicePaths
        /// has run, so any earlier lookup finds nothing.
        /// </summary>
        private static List<frmPrintCrt> frmPrintCrts=new List<frmPrintCrt>();

        /// <summary>
        /// 打印
        /// </summary>
        /// <param name="paramter">打印参数对象</param>
        /// <param name="devicePath">设备路径，用以指定打印机，设备路径可以通过GetDevicePaths()方法获取</param>
        /// <returns>成功放入待打印队列后返回true，否则返回false</returns>
        public static bool DoPrint(SDKLPParamter paramter,string devicePath="")
        {
            // Any exception in the body lands in the catch at the end, is appended to error.txt,
            // and turns into a false return. Examples are a FontSize string that float.Parse
            // rejects, an unknown font family, an unreadable image file, or a failed download.
            try
            {
                // Shrink factor applied to TEXT objects. It is reset to 1 for each page and only
                // drops below 1 in the FontSize-zero branch further down.
                float textScale = 1;
                // The default argument is empty, so a caller that omits devicePath always gets
                // false before any rendering happens.
                if (string.IsNullOrEmpty(devicePath))
                {
                    return false;
                }
                if (paramter == null||paramter.PrintSet==null||paramter.PrintPages==null||paramter.PrintPages.Count==0)
                {
                    return false;
                }
                List<Bitmap> bitmaps = new List<Bitmap>();
                List<float> pagewidthmms = new List<float>();
                // The controller receives this separate PrintSetting object, built from PrintSet's
                // values, and not PrintSet itself.
                PrintSetting printSetting = new PrintSetting
                {
                    Copy = paramter.PrintSet.Copy,
                    CutType = paramter.PrintSet.CutType,
                    Deepness = paramter.PrintSet.Deepness,
                    DPI = paramter.PrintSet.DPI,
                    MaterialCode = paramter.PrintSet.MaterialCode,
                    MaterialHeightmm = paramter.PrintSet.MaterialHeightmm,
                    PrintHeightdot = paramter.PrintSet.PrintHeightdot,
                    MaxDotValue = paramter.PrintSet.MaxDotValue,
                    OffsetH = paramter.PrintSet.OffsetH,
                    OffsetV = paramter.PrintSet.OffsetV,
                    OneByOne = paramter.PrintSet.OneByOne
                };
               // Pages are rendered in list order, and that order is kept in bitmaps and
               // pagewidthmms.
               foreach (SDKPrintPage sdkP in paramter.PrintPages)
               {
                    Bitmap bitmap = null;
                    textScale = 1;
                    // A Width of 0 asks for automatic width, which is supported only for a page
                    // holding exactly one TEXT object. Any other zero-width page is skipped
                    // without output.
                    if (sdkP.Width == 0)
                    {
                        if (!(sdkP.DrawObjects.Count == 1 && sdkP.DrawObjects[0].Format.ToUpper() == "TEXT"))
                        {
                            continue;
                        }
                        if (sdkP.Width == 0)
                        {
                            // FontSize is in the same units as Width, X and Y, and multiplying by
                            // DPI turns it into a pixel em size. Text under 16 px skips the whole
                            // page here, and skips just the object in the drawing loop.
                            float fontsize = float.Parse(sdkP.DrawObjects[0].FontSize) * paramter.PrintSet.DPI;
                            if (fontsize < 16)
                            {
                                continue;
                            }
                            using (GraphicsPath path = new GraphicsPath())
                            {
                                StringFormat format1 = new StringFormat();
                                path.AddString(sdkP.DrawObjects[0].Content.ToString(), new FontFamily(sdkP.DrawObjects[0].FontName), sdkP.DrawObjects[0].FontStyle, fontsize, new Point(0, 0), format1);
                                RectangleF rctb = path.GetBounds();
                                // Measures the text at full size and derives widths from its
                                // bounds. Example: bounds 200 px wide, DPI 8, X = 1 gives an
                                // object width of 25 and a page width of (int)(25 + 2 + 2) = 29.
                                // These writes change the caller's page and draw object in place.
                                sdkP.DrawObjects[0].Width = (decimal)(rctb.Width / paramter.PrintSet.DPI);
                                sdkP.Width = (int)(rctb.Width / paramter.PrintSet.DPI + (float)sdkP.DrawObjects[0].X * 2 + 2);
                            }
                        }
                    }
                    else
                    {
                        // Only the first draw object gets these defaults. An empty DrawObjects
                        // list on a page with a nonzero Width throws here and ends in the outer
                        // catch.
                        if (sdkP.DrawObjects[0].Width == 0)
                        {
                            sdkP.DrawObjects[0].Width = sdkP.Width;
                        }
                        // A FontSize of 0 means fit-to-box. It is replaced by "5" in the caller's
                        // object, and textScale is computed so the text fits inside the object's
                        // Width and Height.
                        if (float.Parse(sdkP.DrawObjects[0].FontSize) == 0)
                        {
                            sdkP.DrawObjects[0].FontSize = "5";
                            float fontsize = float.Parse(sdkP.DrawObjects[0].FontSize) * paramter.PrintSet.DPI;
                            using (GraphicsPath path = new GraphicsPath())
                            {
                                StringFormat format1 = new StringFormat();
                                path.AddString(sdkP.DrawObjects[0].Content.ToString(), new FontFamily(sdkP.DrawObjects[0].FontName), sdkP.DrawObjects[0].FontStyle, fontsize, new Point(0, 0), format1);
                                RectangleF rctb = path.GetBounds();
                                // Takes the smaller of the width and height ratios, capped at 1,
                                // so text only ever shrinks. Example: DPI 8, box 30 x 5 gives 240
                                // x 40 px. Bounds of 320 x 50 px give min(0.75, 0.8, 1) = 0.75.
                                textScale = (float)sdkP.DrawObjects[0].Width * paramter.PrintSet.DPI / rctb.Width;
                                textScale = Math.Min((float)sdkP.DrawObjects[0].Height * paramter.PrintSet.DPI / rctb.Height, textScale);
                                textScale = Math.Min(textScale, 1f);
                            }
                        }
                    }
                    // The bitmap is page Width x DPI pixels wide and PrintHeightdot pixels tall.
                    // Example: Width 40, DPI 8 gives 320 px. The fractional part of the product is
                    // truncated.
                    bitmap = new Bitmap((int)(sdkP.Width * paramter.PrintSet.DPI), paramter.PrintSet.PrintHeightdot);
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        // The white background means every helper only needs to paint black.
                        g.Clear(Color.White);
                        foreach (var item in sdkP.DrawObjects)
                        {
                            // Objects with empty or null Content are skipped whatever their
                            // Format. Format is matched case-insensitively, and an unrecognised
                            // Format draws nothing.
                            if (!string.IsNullOrEmpty(item.Content))
                            {
                                // rectangleF is the object's box in page pixels. rctb is the same
                                // size anchored at 0,0, because each helper draws into its own
                                // bitmap that is then copied to rectangleF's position.
                                RectangleF rectangleF = new RectangleF((float)item.X * paramter.PrintSet.DPI, (float)item.Y * paramter.PrintSet.DPI, (float)item.Width * paramter.PrintSet.DPI, (float)item.Height * paramter.PrintSet.DPI);
                                RectangleF rctb = new RectangleF(0, 0, rectangleF.Width, rectangleF.Height);
                                if (item.Format.ToUpper() == "EAN_13")
                                {
                                    float fontsize = float.Parse(item.FontSize) * paramter.PrintSet.DPI;
                                    // DrawEAN13Bitmap returns null for blank content, and the
                                    // image is then simply left out.
                                    Bitmap tmp = DrawEAN13Bitmap(item.Content, fontsize, rctb);
                                    if (tmp!=null)
                                    {
                                        // The helper's bitmap is copied 1:1 at its own pixel size.
                                        // That size is the box size truncated to whole pixels, so
                                        // the box position is the only placement used.
                                        g.DrawImage(
                                       tmp,
                                       new RectangleF(rectangleF.X, rectangleF.Y, tmp.Width, tmp.Height),
                                       new Rectangle(0, 0, tmp.Width, tmp.Height),
                                       GraphicsUnit.Pixel);
                                        tmp.Dispose();
                                    }
                                }
                                else if (item.Format.ToUpper() == "CODE_128"|| item.Format.ToUpper() == "CODE_39")
                                {
                                    float fontsize = float.Parse(item.FontSize) * paramter.PrintSet.DPI;
                                    // Code 39 is chosen only for the exact CODE_39 format; every
                                    // other match of this branch encodes Code 128.
                                    Bitmap tmp = DrawBarcodeBitmap(item.Content, fontsize, rctb, item.Format.ToUpper() == "CODE_39" ? BarcodeFormat.CODE_39 : BarcodeFormat.CODE_128);
                                    if (tmp != null)
                                    {
                                        g.DrawImage(
                                      tmp,
                                      new RectangleF(rectangleF.X, rectangleF.Y, tmp.Width, tmp.Height),
                                      new Rectangle(0, 0, tmp.Width, tmp.Height),
                                      GraphicsUnit.Pixel);
                                        tmp.Dispose();
                                    }
                                }
                                else if (item.Format.ToUpper() == "QRCODE")
                                {
                                    Bitmap tmp = DrawQRCodeBitmap(item.Content, rctb);
                                    if (tmp != null)
                                    {
                                        g.DrawImage(
                                      tmp,
                                      new RectangleF(rectangleF.X, rectangleF.Y, tmp.Width, tmp.Height),
                                      new Rectangle(0, 0, tmp.Width, tmp.Height),
                                      GraphicsUnit.Pixel);
                                        tmp.Dispose();
                                    }
                                }
                                else if (item.Format.ToUpper() == "IMAGE")
                                {
                                    // Content is tried first as a local file path. Only when no
                                    // such file exists is it treated as a URL.
                                    if (File.Exists(item.Content))
                                    {
                                        // Local images are drawn at their native pixel size at the
                                        // box's top-left corner, without scaling to the box.
                                        Bitmap tmp = new Bitmap(item.Content);
                                        if (tmp != null)
                                        {
                                            g.DrawImage(
                                          tmp,
                                          new RectangleF(rectangleF.X, rectangleF.Y, tmp.Width, tmp.Height),
                                          new Rectangle(0, 0, tmp.Width, tmp.Height),
                                          GraphicsUnit.Pixel);
                                        }
                                        tmp.Dispose();
                                    }
                                    else
                                    {
                                        // Returns null for a non-OK HTTP status, in which case
                                        // nothing is drawn. Network failures propagate to the
                                        // outer catch.
                                        Stream stream = GetImageStreamByUrl(item.Content);
                                        if (stream!=null)
                                        {
                                            // The downloaded image is cropped and scaled to the
                                            // box's pixel size, unless it already fits inside the
                                            // box.
                                            Image cut = CutForCustom(stream,(int)(item.Width* (decimal)paramter.PrintSet.DPI),(int)(item.Height* (decimal)paramter.PrintSet.DPI));
                                            // Copying into a new Bitmap before disposing cut and
                                            // closing the stream is needed because an Image
                                            // created with Image.FromStream requires its stream to
                                            // stay open for the image's lifetime.
                                            Bitmap tmp = new Bitmap(cut);
                                            cut.Dispose();
                                            if (tmp != null)
                                            {
                                                g.DrawImage(
                                              tmp,
                                              new RectangleF(rectangleF.X, rectangleF.Y, tmp.Width, tmp.Height),
                                              new Rectangle(0, 0, tmp.Width, tmp.Height),
                                              GraphicsUnit.Pixel);
                                            }
                                            tmp.Dispose();
                                            stream.Close();
                                        }
                                    }
                                }
                                else if (item.Format.ToUpper() == "SYMBOL")
                                {
                                    // SYMBOL always draws a check-mark glyph, whatever Content
                                    // holds. Content only has to be non-empty, and the glyph is
                                    // skipped below 16 px like text.
                                    float fontsize = float.Parse(item.FontSize) * paramter.PrintSet.DPI;
                                    if (fontsize >= 16)
                                    {
                                        using (GraphicsPath path = new GraphicsPath())
                                        {
                                            StringFormat format1 = new StringFormat();
                                            format1.LineAlignment = StringAlignment.Center;
                                            try
                                            {
                                                // The glyph is laid out at the box's location. An
                                                // unknown FontName throws from the FontFamily
                                                // constructor, which ends in DoPrint's catch.
                                                path.AddString("√", new FontFamily(item.FontName), item.FontStyle, fontsize, rectangleF.Location, format1);

                                            }
                                            catch
                                            {
                                                throw;
                                            }
                                            // These bounds are the glyph's actual ink extent,
                                            // which the matrix below maps onto the box.
                                            RectangleF bounds = path.GetBounds();
                                            // Moves the glyph's ink to the origin, stretches it
                                            // independently on each axis to the box size, then
                                            // moves it into the box, so aspect ratio is not kept.
                                            // Example: bounds 30 x 40 into an 80 x 80 box scales
                                            // by 2.67 x 2.0.
                                            using (Matrix mtx = new Matrix())
                                            {
                                                // Set the transformation matrix to translate the origin of the path
                                                mtx.Translate(-bounds.X, -bounds.Y);
                                                // Append a transformation to scale the path.
                                                mtx.Scale(rectangleF.Width / bounds.Width, rectangleF.Height / bounds.Height, MatrixOrder.Append);
                                                // Append a transformation to translate the path to a new location.
                                                mtx.Translate(rectangleF.X, rectangleF.Y, MatrixOrder.Append);
                                                path.Transform(mtx);
                                            }
                                            g.FillPath(Brushes.Black, path);
                                            path.Dispose();
                                        }
                                    }
                                }
                                else if(item.Format.ToUpper() == "TEXT")
                                {
                                    float fontsize = float.Parse(item.FontSize) * paramter.PrintSet.DPI;
                                    if (fontsize >= 16)
                                    {
                                        using (GraphicsPath path = new GraphicsPath())
                                        {
                                            StringFormat format1 = new StringFormat();
                                            // The text path is built at 0,0 and positioned
                                            // afterwards by a matrix.
                                            path.AddString(item.Content.ToString(), new FontFamily(item.FontName), item.FontStyle, fontsize, new Point(0, 0), format1);
                                            // textScale only drops below 1 through the page's
                                            // FontSize-zero branch, yet it applies to every TEXT
                                            // object on that page.
                                            if (textScale < 1)
                                            {
                                                using (Matrix m = new Matrix())
                                                {
                                                    m.Scale(textScale, textScale);
                                                    path.Transform(m);
                                                }
                                             }
                                            using (Matrix mtx = new Matrix())
                                            {
                                                RectangleF bounds = path.GetBounds();
                                                // Align 1 centres horizontally, Align 2
                                                // right-aligns, and any other value left-aligns.
                                                // Example: a 240 px box with 180 px text gives
                                                // offset 30 for centre and 60 for right. Text wider
                                                // than the box gives a negative offset.
                                                float offset = item.Align == 1 ? (rectangleF.Width - bounds.Width) / 2 : item.Align == 2 ? rectangleF.Width - bounds.Width : 0;
                                                if (item.Align == 0)
                                                {
                                                    offset = 0;
                                                }
                                                // Vertically the text is always centred in the box,
                                                // using the measured path height.
                                                mtx.Translate(rectangleF.X + offset, rectangleF.Y + (rectangleF.Height - bounds.Height) / 2, MatrixOrder.Append);
                                                path.Transform(mtx);
                                            }
                                            g.FillPath(Brushes.Black, path);
                                        }
                                    }
                                }

                            }
                        }
                        // Rotate value 3 turns the finished page 180 degrees. Every other value
                        // leaves it unrotated.
                        if (sdkP.Rotate == 3)
                        {
                            bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        }
                    }
                    try
                    {
                        // Each rendered page is also written to print.bmp in the working
                        // directory, replacing the previous page. Failures of this save are
                        // ignored.
                        bitmap.Save("print.bmp");
                    }
                    catch { }
                    // bitmaps and pagewidthmms stay index-aligned, one width per queued bitmap.
                    bitmaps.Add(bitmap);
                    pagewidthmms.Add(sdkP.Width);
                    // Repeat adds the same Bitmap instance again rather than a copy, so Repeat 3
                    // queues one object three times. Repeat values of 0 or 1 queue it once.
                    for (int i = 1; i < sdkP.Repeat; i++)
                    {
                        bitmaps.Add(bitmap);
                        pagewidthmms.Add(sdkP.Width);
                    }
                }

                // The controller is matched with an exact, case-sensitive string comparison
                // against the paths GetDevicePaths registered.
                frmPrintCrt frm = frmPrintCrts.Where(g => g.DevPath.Equals(devicePath)).FirstOrDefault();
                if (frm!=null)
                {
                    // On this path the bitmaps are not disposed here. The controller receives the
                    // live objects together with the copied settings.
                    frm.AddPrintTask(bitmaps, pagewidthmms, printSetting);
                    return true;
                }
                // With no matching controller, everything rendered is disposed and the method
                // falls through to return false.
                bitmaps.ForEach(b => b.Dispose());
            }
            catch (Exception ex)
            {
                // The full exception text is appended to error.txt in the working directory, with
                // no separator between entries.
                File.AppendAllText("error.txt",ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// 获取打印结果
        /// </summary>
        /// <param name="devicePath">设备路径，用以指定打印机，设备路径可以通过GetDevicePaths()方法获取</param>
        /// <returns>返回执行PrintResult对象</returns>
        public static PrintResult GetPrintResult(string devicePath="")
        {
            // Reads the printResult of the controller registered for this path. It returns null
            // when there is no such controller, including before GetDevicePaths has run or when
            // devicePath is the empty default.
            frmPrintCrt frm = frmPrintCrts.Where(g => g.DevPath.Equals(devicePath)).FirstOrDefault();
            if (frm!=null)
            {
                return frm.printResult;
            }
            return null;
        }

        /// <summary>
        /// 获取设备路径
        /// </summary>
        /// <returns>返回已连接的设备列表</returns>
        public static List<string> GetDevicePaths()
        {
            // Clearing first means every call replaces all controllers with new ones, one per path
            // reported now. Controllers created by an earlier call are no longer reachable from
            // this class.
            frmPrintCrts.Clear();
            List<string> paths = new List<string>();
            // A null or empty result from UsbCtrlFunc leaves the list empty and returns an empty
            // list rather than null.
            List<string> devpaths = UsbCtrlFunc.GetDevPaths();
            if (devpaths != null && devpaths.Count > 0)
            {
                foreach (var path in devpaths)
                {
                    frmPrintCrts.Add(new frmPrintCrt(path));
                    paths.Add(path);
                }
            }
            return paths;
        }

        /// <summary>
        /// 生成Code128或Code39码位图
        /// </summary>
        /// <param name="text">条码文本</param>
        /// <param name="fontsize">条码文本显示字体</param>
        /// <param name="rctb">指定的区域</param>
        /// <param name="barcodeFormat">条码格式(CODE_128或CODE_39)</param>
        /// <returns>返回生成的位图</returns>
        private static Bitmap DrawBarcodeBitmap(string text, float fontsize, RectangleF rctb, BarcodeFormat barcodeFormat)
        {
            // Draws a one-dimensional barcode scaled to fill rctb's width, with the human-readable
            // text centred underneath when there is room.
            Bitmap bitmap;
            BitMatrix bitMatrix;
            bitMatrix = BuildBitMatrix(text, barcodeFormat, rctb);
            int codeWidth = bitMatrix == null ? 0 : bitMatrix.Width;
            // A null matrix, from blank content or an unhandled format, gives a null bitmap, which
            // DoPrint skips.
            if (codeWidth <= 0) return null;
            bitmap = new Bitmap((int)rctb.Width, (int)rctb.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Save();
                Brush brushBackground = Brushes.White;
                Brush brushForeground = Brushes.Black;
                float x = rctb.X;
                float y = rctb.Y;
                // The encoder is given 0 x 0, so the matrix has one column per module including
                // the 5-module margin, and the scaling happens here. Example: a 240 px box and a
                // 120-column matrix give 2 px per module.
                float barwidth = rctb.Width / bitMatrix.Width;
                float height = rctb.Height;
                // Bars are shortened by one font size so the text band below them stays clear. If
                // the box is not taller than the font, bars use the full height and no text is
                // drawn.
                if (rctb.Height > fontsize)
                    height -= fontsize;
                g.FillRectangle(brushBackground, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                for (int i = 0; i < bitMatrix.Width; i++)
                {
                    // Only row 0 is read, since every row of a one-dimensional code is identical.
                    if (bitMatrix[i, 0])
                    {
                        g.FillRectangle(brushForeground, x - rctb.X, y - rctb.Y, barwidth, height);
                    }
                    x += barwidth;
                }
                if (rctb.Height > fontsize && fontsize > 0)
                {
                    StringFormat stringFormat = StringFormat.GenericDefault;
                    stringFormat.LineAlignment = StringAlignment.Near;
                    stringFormat.Alignment = StringAlignment.Center;
                    x = rctb.X;
                    // The text band starts 1.2 font sizes above the bottom, and the Font is
                    // created at 0.8 of the pixel size.
                    y = rctb.Bottom - fontsize * 1.2f;
                    Font font = new Font("Arial", fontsize * 0.8f);
                    g.DrawString(
                      text,
                      font,
                      brushForeground,
                      new RectangleF(x - rctb.X, y - rctb.Y, rctb.Width, fontsize),
                      stringFormat);
                    font.Dispose();
                }
            }
            return bitmap;
        }

        /// <summary>
        /// 生成二维码位图
        /// </summary>
        /// <param name="text">二维码文本</param>
        /// <param name="rctb">指定区域</param>
        /// <returns>返回生成的位图</returns>
        private static Bitmap DrawQRCodeBitmap(string text, RectangleF rctb)
        {
            Bitmap bitmap;
            BitMatrix bitMatrix;
            // QR codes are drawn without a text line. Cells are square, sized from the box width
            // only.
            bitMatrix = BuildBitMatrix(text, BarcodeFormat.QR_CODE, rctb);
            int codeWidth = bitMatrix == null ? 0 : bitMatrix.Width;
            if (codeWidth <= 0)
                return null;
            bitmap = new Bitmap((int)rctb.Width, (int)rctb.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                Brush brushBackground = Brushes.White;
                Brush brushForeground = Brushes.Black;
                float x = rctb.X, y = rctb.Y;
                // Example: a 200 px wide box and a 25-cell matrix (including the 1-cell margin)
                // give 8 px cells. Fractional cell sizes accumulate in x and y as floats.
                float c = rctb.Width / bitMatrix.Width;
                rctb.Height = rctb.Width;
                g.FillRectangle(brushBackground, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                // The outer loop walks columns and the inner loop walks rows. After each column y
                // is reset to the top, and each dark cell is filled as a c x c square.
                for (int x0 = 0; x0 < bitMatrix.Width; x0++)
                {
                    for (int y0 = 0; y0 < bitMatrix.Height; y0++)
                    {
                        if (bitMatrix[x0, y0])
                        {
                            g.FillRectangle(brushForeground, x - rctb.X, y - rctb.Y, c, c);
                        }
                        y += c;
                    }
                    x += c;
                    y = rctb.Y;

                }
            }
            return bitmap;
        }

        /// <summary>
        /// Draws an EAN-13 barcode and places its digits in the classic layout. The first digit
        /// sits left of the start guard, and six digits sit under each half, with the text
        /// background cut out of the bars.
        /// </summary>
        private static Bitmap DrawEAN13Bitmap(string text, float fontsize, RectangleF rctb)
        {
            // Content of 13 or more characters is cut to its first 12. BuildBitMatrix then appends
            // a freshly computed check digit, so any supplied 13th digit is replaced.
            if (text.Length >= 13)
            {
                text = text.Substring(0, 12);
            }
            Bitmap bitmap;
            BitMatrix bitMatrix;
            bitMatrix = BuildBitMatrix(text, BarcodeFormat.EAN_13, rctb);
            int codeWidth = bitMatrix == null ? 0 : bitMatrix.Width;
            if (codeWidth <= 0) return null;
            bitmap = new Bitmap((int)rctb.Width, (int)rctb.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Save();
                float height = rctb.Height;
                float x = rctb.X;
                float y = rctb.Y;
                // Module width in pixels. The matrix includes the 20-module margin set in
                // BuildBitMatrix.
                float barwidth = rctb.Width / bitMatrix.Width;
                Brush brushBackground = Brushes.White;
                Brush brushForeground = Brushes.Black;
                g.FillRectangle(brushBackground, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                // n01 counts white-to-black edges and n10 counts black-to-white edges along row 0.
                // These counts are used to find the guard bars of the EAN-13 layout.
                int n01 = 0;
                int n10 = 0;
                int b1Start = 0;
                int b2Start = 0;
                int b3Start = 0;
                int b3End = 0;
                int b2End = 0;
                for (int i = 0; i < bitMatrix.Width; i++)
                {
                    if (bitMatrix[i, 0])
                    {
                        // Bars leave 6 px free at the bottom. The digit areas below are then
                        // painted white over the bar ends.
                        g.FillRectangle(brushForeground, x - rctb.X, y - rctb.Y, barwidth, rctb.Height - 6);
                    }
                    x += barwidth;
                    int ti = i + 1;
                    if (ti < bitMatrix.Width)
                    {
                        if (!bitMatrix[i, 0] && bitMatrix[ti, 0])
                        {
                            n01 += 1;
                        }
                        if (bitMatrix[i, 0] && !bitMatrix[ti, 0])
                        {
                            n10 += 1;
                        }
                        // Each marker is reassigned on every step while its counter holds that
                        // value, so it ends at the last index before the next edge. In the EAN-13
                        // layout, the 2 start-guard bars plus 12 left-digit bars bring n01 to 14
                        // just before the middle guard. The 16 rises through the middle guard plus
                        // 12 right-digit bars reach 28 just before the end guard, which bounds the
                        // two digit areas.
                        if (n01 == 1) b1Start = i;
                        if (n10 == 1) b2Start = i + 2;
                        if (n01 == 14) b2End = i + 2;
                        if (n10 == 15) b3Start = i + 2;
                        if (n01 == 28) b3End = i + 2;
                    }
                }

                // Digits are drawn only when the box is taller than the font size and the font
                // size is positive.
                if (rctb.Height > fontsize && fontsize > 0)
                {
                    float offset = 0;
                    StringFormat stringFormat = StringFormat.GenericDefault;
                    stringFormat.LineAlignment = StringAlignment.Near;
                    stringFormat.Alignment = StringAlignment.Center;
                    y = rctb.Bottom - fontsize;
                    float per = rctb.Width / text.Length;
                    Font font = new Font("Arial", fontsize * 0.8f);
                    // The first digit fills the width from the left edge to b1Start, which is the
                    // quiet zone before the start guard.
                    g.DrawString(
                      text[0].ToString(),
                      font,
                      brushForeground,
                      new RectangleF(rctb.X - rctb.X, y + offset - rctb.Y, b1Start * barwidth, fontsize + offset),
                      stringFormat);
                    // Characters 2 to 7 go under the left half. The area between b2Start and b2End
                    // is cleared to white, then split into 6 equal whole-pixel cells.
                    string lftext = text.Substring(1, 6);
                    RectangleF lft = new RectangleF(rctb.X + b2Start * barwidth - rctb.X, y + offset - rctb.Y, (b2End - b2Start) * barwidth, fontsize + offset);
                    g.FillRectangle(brushBackground, lft);
                    int lftw = (int)lft.Width / 6;
                    for (int i = 0; i < lftext.Length; i++)
                    {
                        g.DrawString(
                       lftext[i].ToString(),
                       font,
                       brushForeground,
                       new RectangleF(lft.X + i * lftw, lft.Y, lftw, lft.Height),
                       stringFormat);
                    }

                    // Characters 8 to 12 plus the check digit go under the right half, in the area
                    // between b3Start and b3End. Computing the check digit from the same 12
                    // characters keeps it equal to the digit encoded in the bars.
                    string rgtext = text.Substring(7, 5).ToString() + CalcCheckDigit(text).ToString();
                    RectangleF rgt = new RectangleF(rctb.X + b3Start * barwidth - rctb.X, y + offset - rctb.Y, (b3End - b3Start) * barwidth, fontsize + offset);
                    g.FillRectangle(brushBackground, rgt);
                    int rgtw = (int)rgt.Width / 6;
                    for (int i = 0; i < rgtext.Length; i++)
                    {
                        g.DrawString(
                       rgtext[i].ToString(),
                       font,
                       brushForeground,
                       new RectangleF(rgt.X + i * rgtw, rgt.Y, rgtw, rgt.Height),
                       stringFormat);
                    }
                    font.Dispose();
                }
            }
            return bitmap;
        }

        /// <summary>
        /// 构建位码矩阵数据
        /// </summary>
        /// <param name="Content">条码或二维码文本字符串</param>
        /// <param name="barcodeFormat">条码格式</param>
        /// <param name="rctb">条码区域</param>
        private static BitMatrix BuildBitMatrix(string Content, BarcodeFormat barcodeFormat, RectangleF rctb)
        {
            // Blank or whitespace-only content yields null, so the callers return null and nothing
            // is drawn.
            if (string.IsNullOrWhiteSpace(Content))
            {
                return null;
            }
            BitMatrix bitMatrix = null;
            try
            {
                // Formats not listed here leave bitMatrix null. From this file only CODE_39,
                // CODE_128, EAN_13 and QR_CODE are requested.
                switch (barcodeFormat)
                {
                    case BarcodeFormat.CODE_39:
                        {
                            var @params = new Dictionary<EncodeHintType, object>();
                            @params[EncodeHintType.MARGIN] = 5;
                            @params[EncodeHintType.WIDTH] = rctb.Width;
                            @params[EncodeHintType.HEIGHT] = rctb.Height;
                            Code39Writer code39Writer = new Code39Writer();
                            // A requested size of 0 x 0 makes the writer return the matrix at its
                            // natural size, one column per module. The Draw methods then scale it
                            // to the box.
                            bitMatrix = code39Writer.encode(Content, BarcodeFormat.CODE_39, 0, 0, @params);
                        }
                        break;
                    case BarcodeFormat.CODE_93:
                        {
                            var @params = new Dictionary<EncodeHintType, object>();
                            @params[EncodeHintType.MARGIN] = 5;
                            @params[EncodeHintType.WIDTH] = rctb.Width;
                            @params[EncodeHintType.HEIGHT] = rctb.Height;
                            Code93Writer code93Writer = new Code93Writer();
                            bitMatrix = code93Writer.encode(Content, BarcodeFormat.CODE_93, 0, 0, @params);
                        }
                        break;
                    case BarcodeFormat.CODE_128:
                        {
                            var @params = new Dictionary<EncodeHintType, object>();
                            @params[EncodeHintType.MARGIN] = 5;
                            @params[EncodeHintType.WIDTH] = rctb.Width;
                            @params[EncodeHintType.HEIGHT] = rctb.Height;
                            Code128Writer code128Writer = new Code128Writer();
                            bitMatrix = code128Writer.encode(Content, BarcodeFormat.CODE_128, 0, 0, @params);
                        }
                        break;
                    case BarcodeFormat.CODABAR:
                        {
                            var @params = new Dictionary<EncodeHintType, object>();
                            @params[EncodeHintType.MARGIN] = 5;
                            @params[EncodeHintType.WIDTH] = rctb.Width;
                            @params[EncodeHintType.HEIGHT] = rctb.Height;
                            CodaBarWriter codaBarWriter = new CodaBarWriter();
                            bitMatrix = codaBarWriter.encode(Content, BarcodeFormat.CODABAR, 0, 0, @params);
                        }
                        break;
                    case BarcodeFormat.ITF:
                        {
                            var @params = new Dictionary<EncodeHintType, object>();
                            @params[EncodeHintType.MARGIN] = 5;
                            @params[EncodeHintType.WIDTH] = rctb.Width;
                            @params[EncodeHintType.HEIGHT] = rctb.Height;
                            ITFWriter itfWriter = new ITFWriter();
                            bitMatrix = itfWriter.encode(Content, BarcodeFormat.ITF, 0, 0, @params);
                        }
                        break;
                    case BarcodeFormat.UPC_A:
                        {
                            var @params = new Dictionary<EncodeHintType, object>();
                            @params[EncodeHintType.MARGIN] = 20;
                            @params[EncodeHintType.WIDTH] = rctb.Width;
                            @params[EncodeHintType.HEIGHT] = rctb.Height;
                            UPCAWriter upcaWriter = new UPCAWriter();
                            // UPC-A content is given without its check digit, and the digit is
                            // appended from CalcCheckDigit.
                            bitMatrix = upcaWriter.encode(Content + CalcCheckDigit(Content).ToString(), BarcodeFormat.UPC_A, 0, 0, @params);
                        }
                        break;
                    case BarcodeFormat.UPC_E:
                        {
                            var @params = new Dictionary<EncodeHintType, object>();
                            @params[EncodeHintType.MARGIN] = 10;
                            @params[EncodeHintType.WIDTH] = rctb.Width;
                            @params[EncodeHintType.HEIGHT] = rctb.Height;
                            UPCEWriter upceWriter = new UPCEWriter();
                            // UPC-E gets a leading 0 and a trailing check digit computed over
                            // Content without that 0.
                            bitMatrix = upceWriter.encode("0" + Content + CalcCheckDigit(Content).ToString(), BarcodeFormat.UPC_E, 0, 0, @params);
                        }
                        break;
                    case BarcodeFormat.EAN_8:
                        {
                            var @params = new Dictionary<EncodeHintType, object>();
                            @params[EncodeHintType.MARGIN] = 5;
                            @params[EncodeHintType.WIDTH] = rctb.Width;
                            @params[EncodeHintType.HEIGHT] = rctb.Height;
                            EAN8Writer ean8Writer = new EAN8Writer();
                            bitMatrix = ean8Writer.encode(Content + CalcCheckDigit(Content).ToString(), BarcodeFormat.EAN_8, 0, 0, @params);
                        }
                        break;
                    case BarcodeFormat.EAN_13:
                        {
                            var @params = new Dictionary<EncodeHintType, object>();
                            @params[EncodeHintType.MARGIN] = 20;
                            @params[EncodeHintType.WIDTH] = rctb.Width;
                            @params[EncodeHintType.HEIGHT] = rctb.Height;
                            EAN13Writer ean13Writer = new EAN13Writer();
                            // Exactly 13 characters are encoded as given, and any other length
                            // gets a computed check digit appended.
                            bitMatrix = ean13Writer.encode((Content.Length == 13 ? Content : Content + CalcCheckDigit(Content).ToString()), BarcodeFormat.EAN_13, 0, 0, @params);
                        }
                        break;
                    case BarcodeFormat.PDF_417:
                        {
                            var @params = new Dictionary<EncodeHintType, object>();
                            @params[EncodeHintType.CHARACTER_SET] = "UTF-8";
                            @params[EncodeHintType.DISABLE_ECI] = true;
                            @params[EncodeHintType.MARGIN] = 0;
                            @params[EncodeHintType.ERROR_CORRECTION] = ZXing.PDF417.Internal.PDF417ErrorCorrectionLevel.L0;
                            @params[EncodeHintType.PDF417_COMPACT] = false;
                            @params[EncodeHintType.PDF417_COMPACTION] = ZXing.PDF417.Internal.Compaction.AUTO; //Compaction.TEXT, Compaction.BYTE andCompaction.AUTO
                            ZXing.PDF417.PDF417Writer writer = new ZXing.PDF417.PDF417Writer();
                            bitMatrix = writer.encode(Content, BarcodeFormat.PDF_417, 0, 0, @params);

                        }
                        break;
                    case BarcodeFormat.QR_CODE:
                        {
                            var @params = new Dictionary<EncodeHintType, object>();
                            // The QR code uses a 1-module quiet zone, UTF-8 text with ECI
                            // disabled, and the lowest error correction level L.
                            @params[EncodeHintType.MARGIN] = 1;
                            @params[EncodeHintType.CHARACTER_SET] = "UTF-8";
                            @params[EncodeHintType.DISABLE_ECI] = true;
                            @params[EncodeHintType.ERROR_CORRECTION] = ZXing.QrCode.Internal.ErrorCorrectionLevel.L;
                            QRCodeWriter qRCodeWriter = new QRCodeWriter();
                            bitMatrix = qRCodeWriter.encode(Content, BarcodeFormat.QR_CODE, 0, 0, @params);
                        }
                        break;
                }
            }
            catch
            {
                // Encoder exceptions, such as invalid characters or a wrong length, are rethrown
                // unchanged to the caller.
                throw;
            }
            return bitMatrix;

        }


        /// <summary>
        /// 计算校验码
        /// </summary>
        /// <param name="text">条码或二维码文本</param>
        private static char CalcCheckDigit(string text)
        {
            // Computes the EAN/UPC modulo-10 check digit. The digit at the right end of the input,
            // and every second one from there, gets weight 3. Example: 400638133393 has even-index
            // digits summing to 20 and odd-index digits summing to 23. Its length is even, so they
            // swap, giving 23*3 + 20 = 89, which leaves 9 mod 10 and a check digit of 10 - 9 = 1.
            int sum = 0;
            int r = 0;
            int len = text.Length;
            for (int i = 0; i < len; i++)
            {
                if (i % 2 == 0)
                    sum += Char2Int(text[i]);
                else
                    r += Char2Int(text[i]);
            }
            // The swap for even lengths keeps the weight of 3 on positions counted from the right.
            // Odd-length inputs such as 7-digit EAN-8 or 11-digit UPC-A already weight the even
            // indexes.
            if (len % 2 == 0)
            {
                int t = sum;
                sum = r;
                r = t;
            }
            sum *= 3;
            sum += r;
            // A remainder of 0 gives check digit 0, and any other remainder r gives 10 - r.
            sum %= 10;
            if (sum != 0)
            {
                sum = 10 - sum;
            }
            // Adding 48 turns 0 to 9 into the characters '0' to '9'.
            return (char)(sum + 48);
        }

        /// <summary>
        /// 将字符转换为数字
        /// </summary>
        /// <param name="c">字符</param>
        /// <returns>若不是数字返回0</returns>
        private static int Char2Int(char c)
        {
            // Subtracting 48 maps '0' to '9' onto 0 to 9. Non-digit characters count as 0 in the
            // check-digit sum instead of raising an error.
            if (Char.IsDigit(c))
            {
                return c - 48;
            }
            return 0;
        }

        /// <summary>
        /// 获取图片流
        /// </summary>
        /// <param name="url">图片的URL</param>
        private static Stream GetImageStreamByUrl(string url)
        {
            try
            {
                // Makes a plain HTTP/1.0 GET with no proxy and no keep-alive. The URL is whatever
                // Content held when no local file matched it.
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Proxy = null;
                request.Accept = "*/*";
                request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                request.Referer = "";
                // The 30000 ms timeout raises a WebException that reaches DoPrint's catch.
                request.Timeout = 30000; request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.1; Trident/5.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0)"; 
                request.Method = "GET"; 
                request.KeepAlive = false;
                request.ProtocolVersion = System.Net.HttpVersion.Version10;
                System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();
                // Any status other than 200 closes the response and returns null, which DoPrint
                // treats as "draw nothing".
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    response.Close();
                    return null;
                }
                // The response stream is returned open. The caller reads it through CutForCustom
                // and then closes it.
                System.IO.Stream stream = response.GetResponseStream();

                return stream;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 图片抠图
        /// </summary>
        /// <param name="fromFile">图片流</param>
        /// <param name="maxWidth">缩略图宽度</param>
        /// <param name="maxHeight">缩略图高度</param>
        private static Image CutForCustom(Stream fromFile, int maxWidth, int maxHeight)
        {
            int quality = 100;
            // The image stays bound to fromFile, so the stream must remain open while this image
            // is used.
            Image image = Image.FromStream(fromFile, true);
            // Images that already fit within both limits are returned as they are, without
            // enlarging. DoPrint then draws them at native size.
            if (image.Width <= maxWidth && image.Height <= maxHeight)
            {
                return image;
            }
            // n1 is the target width/height ratio and n2 is the source's. Equal ratios skip
            // cropping and scale straight to the target size on white.
            double n1 = (double)maxWidth / maxHeight;
            double n2 = (double)image.Width / image.Height;
            if (n1 == n2)
            {
                Bitmap finalImage = new Bitmap(maxWidth, maxHeight);
                Graphics g2 = Graphics.FromImage(finalImage);
                g2.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                g2.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g2.Clear(Color.White);
                g2.DrawImage(image, new Rectangle(0, 0, maxWidth, maxHeight), new Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
                g2.Dispose();
                image.Dispose();
                return finalImage;
            }
            Image cutImage = null;
            Graphics g1 = null;
            Rectangle fromRec = new Rectangle(0, 0, 0, 0);
            Rectangle toRec = new Rectangle(0, 0, 0, 0);
            #region 缩略图物理抠图
            // A wider target keeps the full width and crops a centred band of height width / n1.
            // Example: a 400 x 400 image into 200 x 100 (n1 = 2) is cropped to 400 x 200 starting
            // at Y = 100.
            if (n1 > n2)
            {

                cutImage = new Bitmap(image.Width, (int)Math.Floor(image.Width / n1));

                g1 = Graphics.FromImage(cutImage);

                fromRec.X = 0;
                fromRec.Y = (int)Math.Floor((image.Height - image.Width / n1) / 2);
                fromRec.Width = image.Width;
                fromRec.Height = (int)Math.Floor(image.Width / n1);

                toRec.X = 0;
                toRec.Y = 0;
                toRec.Width = image.Width;
                toRec.Height = (int)Math.Floor(image.Width / n1);
            }
            else
            {
                // A taller target keeps the full height and crops a centred column of width height
                // * n1. Example: a 400 x 400 image into 100 x 200 (n1 = 0.5) is cropped to 200 x
                // 400 starting at X = 100.
                cutImage = new Bitmap((int)Math.Floor(image.Height * n1), image.Height);
                g1 = Graphics.FromImage(cutImage);
                fromRec.X = (int)Math.Floor((image.Width - image.Height * n1) / 2);
                fromRec.Y = 0;
                fromRec.Width = (int)Math.Floor(image.Height * n1);
                fromRec.Height = image.Height;

                toRec.X = 0;
                toRec.Y = 0;
                toRec.Width = (int)Math.Floor(image.Height * n1);
                toRec.Height = image.Height;
            }
            g1.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g1.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g1.DrawImage(image, toRec, fromRec, GraphicsUnit.Pixel);
            #endregion
            #region 缩略图压缩算法
            // The cropped image, now at the target aspect ratio, is scaled onto a white maxWidth x
            // maxHeight bitmap, which is the returned image.
            Image finalImage1 = new Bitmap(maxWidth, maxHeight);
            Graphics g = Graphics.FromImage(finalImage1);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.Clear(Color.White);
            g.DrawImage(cutImage, new Rectangle(0, 0, maxWidth, maxHeight), new Rectangle(0, 0, cutImage.Width, cutImage.Height), GraphicsUnit.Pixel);

            ImageCodecInfo[] info = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo ici in info)
            {
                if (ici.MimeType == "image/jpeg" || ici.MimeType == "image/bmp" || ici.MimeType == "image/png" || ici.MimeType == "image/gif")
                ;
            }
            EncoderParameters eps = new EncoderParameters(1);
            eps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
            // All intermediates and the source image are disposed. The returned bitmap no longer
            // depends on the stream, and the caller owns it.
            g.Dispose();
            g1.Dispose();
            cutImage.Dispose();
            image.Dispose();
            return finalImage1;
            #endregion
        }




    }
}
