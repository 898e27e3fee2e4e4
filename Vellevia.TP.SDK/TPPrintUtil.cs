/*
 * Renders label print jobs into bitmaps and passes them to per-device print controllers kept in
 * two static lists. GetDevicePaths must run first, because it clears and refills those lists with
 * one controller per matching HID or plain USB device. The path strings it returns are the exact
 * keys that DoPrint, GetPrintResult and CancelPrint later match. DoPrint walks each page and sizes
 * its text, and can read a spreadsheet to build one bitmap per data row. It draws text, symbols,
 * images, QR codes and 1D barcodes through ZXing-based helpers, then queues the bitmaps, their
 * widths and a copied PrintSetting on the controller that the path selects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vellevia.UsbDev;
using System.IO;
using System.Drawing;
using System.Resources;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Data;
using ExcelDataReader;
using ZXing;
using System.Net;

namespace Vellevia.TP.SDK
{
    public class TPPrintUtil
    {
        /// <summary>
        /// Controllers created for HID paths that GetDevicePaths recognises by a PID substring.
        /// DoPrint, GetPrintResult and CancelPrint search this list when the requested path
        /// contains "MI_00".
        /// </summary>
        static List<frmLibUsbPrintCrt> frmLibUsbPrintCrts = new List<frmLibUsbPrintCrt>();
        /// <summary>
        /// Controllers for plain USB devices that UsbCtrlFunc classifies as TP. These are searched
        /// for every path that does not contain "MI_00". Both lists are static, so every caller in
        /// the process shares them.
        /// </summary>
        static List<frmPrintCrt> frmPrintCrts = new List<frmPrintCrt>();

        #region 公共方法
        /// <summary>
        /// Returns true only when a matching controller accepted the queued bitmaps. It returns
        /// false for an empty path, for a null or empty parameter, when no controller matches, and
        /// on any exception, which is appended to error.txt in the working directory. Page widths
        /// and object positions and sizes are multiplied by PrintSet.DPI to get pixels, while
        /// PrintHeightdot is used directly as the bitmap height in pixels.
        /// </summary>
        public static bool DoPrint(SDKTPParamter paramter, string devicePath = "")
        {
            try
            {
                // cScale is the uniform shrink factor applied to TEXT objects of the current page.
                // It is reset to 1 for each page, and only the automatic font sizing branch lowers
                // it.
                float cScale = 1f;
                // Multiplier from a DrawObject FontSize string to the em size passed to AddString.
                // For example, FontSize "2" gives 23.6. Any result under 16, that is a FontSize
                // below about 1.36, is treated as too small to draw.
                float PrintPointScale = 11.8f;
                if (String.IsNullOrEmpty(devicePath))
                {
                    // An empty path cannot match any controller, so the job is refused before any
                    // drawing is done.
                    return false;
                }
                if (paramter != null && paramter.PrintSet != null && paramter.PrintPages != null && paramter.PrintPages.Count > 0)//打印
                {
                    // bmps and widthmms are parallel lists: entry i of widthmms is the page Width
                    // that produced bitmap i, and both lists go to the controller together.
                    List<Bitmap> bmps = new List<Bitmap>();
                    List<float> widthmms = new List<float>();

                    // Copies the print settings into a new PrintSetting, so the controller
                    // receives its own settings object rather than the caller's PrintSet.
                    PrintSetting ps = new PrintSetting()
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

                    //遍历打印页
                    foreach (var print_page in paramter.PrintPages)
                    {
                        //计算缩放
                        cScale = 1f;
                        // A zero page width means auto-width, which is handled only for a page
                        // whose single object is TEXT; any other zero-width page is skipped and
                        // produces no output. Pages that have a width read DrawObjects[0]
                        // directly, so such a page needs at least one object.
                        if (print_page.Width == 0)
                        {
                            if (print_page.DrawObjects.Count == 1 && print_page.DrawObjects[0].Format.ToUpper() == "TEXT")
                            {
                                if (print_page.Width == 0)
                                {
                                    // A font below the 16 threshold skips the whole page, matching
                                    // the per-object threshold used later when TEXT is drawn.
                                    float fontSize = float.Parse(print_page.DrawObjects[0].FontSize) * PrintPointScale;
                                    if (fontSize < 16)
                                    {
                                        continue;
                                    }
                                    using (GraphicsPath pen_path = new GraphicsPath())
                                    {
                                        StringFormat stringFormat = new StringFormat();
                                        // The string is laid out at the origin, so the path bounds
                                        // give the text width in pixels.
                                        string newContent = HandleReturnStr(print_page.DrawObjects[0].Content, print_page.DrawObjects[0].Align);
                                        pen_path.AddString(newContent, new FontFamily(print_page.DrawObjects[0].FontName), print_page.DrawObjects[0].FontStyle, fontSize, new Point(0, 0), stringFormat);

                                        var bounds = pen_path.GetBounds();

                                        // Divides the measured pixel width by DPI to get page
                                        // units, then makes the page wide enough for the text, the
                                        // object's X margin on both sides, and 2 more. Example:
                                        // bounds of 240 px, DPI 8 and X 2 give a text width of 30
                                        // and a page Width of (int)(30 + 4 + 2) = 36.
                                        print_page.DrawObjects[0].Width = (decimal)(bounds.Width / paramter.PrintSet.DPI);

                                        print_page.Width = (int)(bounds.Width / paramter.PrintSet.DPI + (float)print_page.DrawObjects[0].X * 2 + 2);
                                    }
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // An object without its own width inherits the page width, so the fit
                            // calculation below and the TEXT drawing rectangle have a width to
                            // work with.
                            if (print_page.DrawObjects[0].Width == 0)
                            {
                                print_page.DrawObjects[0].Width = print_page.Width;
                            }

                            //动态识别字号
                            if (float.Parse(print_page.DrawObjects[0].FontSize) == 0)
                            {
                                // A FontSize of "0" asks for automatic sizing. The text is
                                // measured at the fixed size "5", which is 59 em units, and cScale
                                // becomes the factor that fits it inside the object's width and
                                // height. The factor is capped at 1, so text is never enlarged.
                                print_page.DrawObjects[0].FontSize = "5";
                                float fontSize = float.Parse(print_page.DrawObjects[0].FontSize) * PrintPointScale;

                                using (GraphicsPath pen_path = new GraphicsPath())
                                {
                                    StringFormat stringFormat = new StringFormat();
                                    string newContent = HandleReturnStr(print_page.DrawObjects[0].Content, print_page.DrawObjects[0].Align);
                                    pen_path.AddString(newContent, new FontFamily(print_page.DrawObjects[0].FontName), print_page.DrawObjects[0].FontStyle, fontSize, new Point(0, 0), stringFormat);

                                    var bounds = pen_path.GetBounds();

                                    // Example: an object 40 wide and 10 high at DPI 8 is 320 by 80
                                    // px. If the text measures 400 by 50, the width gives 0.8 and
                                    // the height gives 1.6, so the minimum, 0.8, is kept.
                                    cScale = (float)print_page.DrawObjects[0].Width * paramter.PrintSet.DPI / bounds.Width;
                                    cScale = Math.Min((float)print_page.DrawObjects[0].Height * paramter.PrintSet.DPI / bounds.Height, cScale);
                                    cScale = Math.Min(cScale, 1);
                                }
                            }
                        }

                        //////////////////批量打印开始//////////////////////
                        int loopcount = 1;
                        DataTable dt = null;
                        // The spreadsheet path belongs to the page, so each page can read its own
                        // data file.
                        var excelPath = print_page.ExcelFilePath;
                        //Excel 批量处理
                        if (!string.IsNullOrEmpty(excelPath) && File.Exists(excelPath))
                        {
                            // The file is opened only when at least one object maps to a column.
                            // An empty or missing path simply prints the page once with its fixed
                            // contents.
                            if (print_page.DrawObjects.Exists(g => g.ColumnIndex > -1))
                            {
                                // FileShare.ReadWrite allows the file to be read while another
                                // program still has it open for writing.
                                using (FileStream stream = File.Open(excelPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    IExcelDataReader excelReader = null;
                                    // The reader is chosen only by the lower-cased extension. Any
                                    // other extension leaves excelReader null, and
                                    // ReadFromExcelStream then receives null.
                                    switch (Path.GetExtension(excelPath).ToLower())
                                    {
                                        case ".xls":
                                            excelReader = ExcelReaderFactory.CreateBinaryReader(stream);
                                            break;
                                        case ".xlsx":
                                        case ".xlsm":
                                            excelReader = ExcelReaderFactory.CreateOpenXmlReader(stream);
                                            break;
                                        case ".et":
                                            excelReader = ExcelReaderFactory.CreateReader(stream);
                                            break;
                                        case ".csv":
                                        case ".txt":
                                            excelReader = ExcelReaderFactory.CreateCsvReader(stream);
                                            break;
                                        default:
                                            break;
                                    }
                                    DataSet ds = ReadFromExcelStream(excelReader);
                                    if (ds != null && ds.Tables.Count > 0)
                                    {
                                        dt = ds.Tables[0];
                                        // Rows counts only data rows, because ReadFromExcelStream
                                        // uses the first sheet row as column names. A table with
                                        // no rows still prints the page once.
                                        loopcount = Math.Max(1, dt.Rows.Count);
                                    }
                                }
                            }
                        }

                        for (int m = 0; m < loopcount; m++)
                        {

                            // Each iteration creates a fresh bitmap of Width*DPI by PrintHeightdot
                            // pixels. It is not disposed here because it is handed on through
                            // bmps.
                            Bitmap bit = new Bitmap((int)(print_page.Width * paramter.PrintSet.DPI), paramter.PrintSet.PrintHeightdot);
                            // The Graphics is disposed at the end of this block, before the bitmap
                            // is saved or queued.
                            using (Graphics g = Graphics.FromImage(bit))
                            {
                                g.Clear(Color.White);
                                foreach (var drawObject in print_page.DrawObjects)
                                {
                                    string drawString = drawObject.Content;
                                    // For row m, an object with a valid column index takes that
                                    // cell's text as its content. The value is written back into
                                    // drawObject.Content, so after the call the object holds the
                                    // last row used.
                                    if (dt != null && dt.Rows.Count > m && dt.Columns.Count > drawObject.ColumnIndex && drawObject.ColumnIndex > -1)
                                    {
                                        drawString = dt.Rows[m][drawObject.ColumnIndex].ToString();
                                        drawObject.Content = drawString;
                                    }
                                    // Objects with empty content are skipped, whatever their
                                    // format.
                                    if (!String.IsNullOrEmpty(drawObject.Content))
                                    {
                                        // rectf is the object's box in page pixels, and rctb is
                                        // the same size placed at the origin. The barcode helpers
                                        // draw in rctb's local coordinates, and their bitmaps are
                                        // then placed at rectf's corner.
                                        var rectf = new RectangleF((float)drawObject.X * paramter.PrintSet.DPI, (float)drawObject.Y * paramter.PrintSet.DPI, (float)drawObject.Width * paramter.PrintSet.DPI,
                                            (float)drawObject.Height * paramter.PrintSet.DPI);
                                        RectangleF rctb = new RectangleF(0, 0, rectf.Width, rectf.Height);
                                        // Format matching ignores case, and formats not listed in
                                        // these branches draw nothing.
                                        if (drawObject.Format.ToUpper() == "EAN_13")
                                        {
                                            var fontSize = float.Parse(drawObject.FontSize) * PrintPointScale;
                                            // DrawEAN13Bitmap draws the digits as well as the
                                            // bars, and fontSize sets the height of the digit row.
                                            Bitmap EAN13bmp = DrawEAN13Bitmap(drawObject.Content, fontSize, rctb);

                                            if (EAN13bmp != null)
                                            {
                                                // The generated bitmap is drawn pixel for pixel at
                                                // the object's corner without further scaling, then
                                                // disposed.
                                                g.DrawImage(EAN13bmp, new RectangleF(rectf.X, rectf.Y, EAN13bmp.Width, EAN13bmp.Height), new Rectangle(0, 0, EAN13bmp.Width, EAN13bmp.Height), GraphicsUnit.Pixel);

                                                EAN13bmp.Dispose();
                                            }
                                        }
                                        else if (drawObject.Format.ToUpper() == "CODE_128" || drawObject.Format.ToUpper() == "CODE_39")
                                        {
                                            var fontSize = float.Parse(drawObject.FontSize) * PrintPointScale;
                                            // Only CODE_39 and CODE_128 reach this helper, and the
                                            // format string selects which ZXing writer
                                            // BuildBitMatrix uses.
                                            Bitmap barcodeBmp = DrawBarcodeBitmap(drawObject.Content, fontSize, rctb, drawObject.Format.ToUpper() == "CODE_39" ? BarcodeFormat.CODE_39 : BarcodeFormat.CODE_128);

                                            if (barcodeBmp != null)
                                            {
                                                g.DrawImage(barcodeBmp, new RectangleF(rectf.X, rectf.Y, barcodeBmp.Width, barcodeBmp.Height), new Rectangle(0, 0, barcodeBmp.Width, barcodeBmp.Height), GraphicsUnit.Pixel);

                                                barcodeBmp.Dispose();
                                            }
                                        }
                                        else if (drawObject.Format.ToUpper() == "QRCODE")
                                        {
                                            // QR codes have no text line, so no font size is
                                            // passed.
                                            Bitmap qrcodebmp = DrawQRCodeBitmap(drawObject.Content, rctb);
                                            if (qrcodebmp != null)
                                            {
                                                g.DrawImage(qrcodebmp, new RectangleF(rectf.X, rectf.Y, qrcodebmp.Width, qrcodebmp.Height), new Rectangle(0, 0, qrcodebmp.Width, qrcodebmp.Height), GraphicsUnit.Pixel);

                                                qrcodebmp.Dispose();
                                            }
                                        }
                                        else if (drawObject.Format.ToUpper() == "IMAGE")
                                        {
                                            // Content is first tried as a local file path, and a
                                            // file found there is drawn at its own pixel size.
                                            // Anything else is treated as a URL.
                                            if (File.Exists(drawObject.Content))
                                            {
                                                Bitmap bmp = new Bitmap(drawObject.Content);
                                                if (bmp != null)
                                                {
                                                    g.DrawImage(bmp, new RectangleF(rectf.X, rectf.Y, bmp.Width, bmp.Height), new Rectangle(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel);

                                                    bmp.Dispose();
                                                }
                                            }
                                            else
                                            {
                                                // A download or decode failure throws out to
                                                // DoPrint's catch, so one bad image URL fails the
                                                // whole job.
                                                var imgStream = GetImageStreamByUrl(drawObject.Content);
                                                if (imgStream != null)
                                                {
                                                    // CutForCustom crops and scales the downloaded image
                                                    // to the object's box in pixels. The result is
                                                    // copied into a Bitmap so the intermediate image can
                                                    // be disposed straight away.
                                                    Image cut = CutForCustom(imgStream, (int)(drawObject.Width * (decimal)paramter.PrintSet.DPI), (int)(drawObject.Height * (decimal)paramter.PrintSet.DPI));
                                                    Bitmap bmp = new Bitmap(cut);
                                                    cut.Dispose();
                                                    if (bmp != null)
                                                    {
                                                        g.DrawImage(bmp, new RectangleF(rectf.X, rectf.Y, bmp.Width, bmp.Height), new Rectangle(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel);
                                                    }
                                                    bmp.Dispose();
                                                    // The response stream from GetImageStreamByUrl is
                                                    // closed here, once the image has been decoded.
                                                    imgStream.Close();
                                                }
                                            }
                                        }
                                        else if (drawObject.Format.ToUpper() == "SYMBOL")
                                        {
                                            // SYMBOL draws a check mark glyph in the object's
                                            // font, stretched to fill rectf exactly. Fonts under
                                            // the 16 threshold draw nothing.
                                            var fontSize = float.Parse(drawObject.FontSize) * PrintPointScale;
                                            if (fontSize >= 16)
                                            {
                                                // The start point, rectf.Location, is cancelled by
                                                // the translate to the origin below, so only the
                                                // shape of the glyph affects where it ends up.
                                                GraphicsPath pen_path = new GraphicsPath();
                                                StringFormat stringFormat = new StringFormat();
                                                stringFormat.LineAlignment = StringAlignment.Center;

                                                //这两句要加
                                                try
                                                {
                                                    pen_path.AddString("√", new FontFamily(drawObject.FontName), drawObject.FontStyle, fontSize, rectf.Location,
                                                    stringFormat);
                                                }
                                                catch
                                                {
                                                    throw;
                                                }
                                                var bounds = pen_path.GetBounds();

                                                using (Matrix matrix = new Matrix())
                                                {
                                                    // Moves the glyph's bounds to the origin, scales
                                                    // them to rectf's size, then moves the result to
                                                    // rectf's corner. Example: bounds of 20 by 30 placed
                                                    // into a 40 by 40 box scale by 2 horizontally and
                                                    // about 1.33 vertically.
                                                    matrix.Translate(-bounds.X, -bounds.Y);
                                                    matrix.Scale(rectf.Width / bounds.Width, rectf.Height / bounds.Height, MatrixOrder.Append);
                                                    matrix.Translate(rectf.X, rectf.Y, MatrixOrder.Append);
                                                    pen_path.Transform(matrix);
                                                }
                                                g.FillPath(Brushes.Black, pen_path);
                                                pen_path.Dispose();
                                            }

                                        }
                                        else if (drawObject.Format.ToUpper() == "TEXT")
                                        {
                                            // TEXT objects are drawn as filled outline paths.
                                            // Fonts under the 16 threshold draw nothing.
                                            var fontSize = float.Parse(drawObject.FontSize) * PrintPointScale;
                                            if (fontSize >= 16)
                                            {
                                                using (GraphicsPath pen_path = new GraphicsPath())
                                                {
                                                    StringFormat stringFormat = new StringFormat();
                                                    // Each line of multi-line content is padded with
                                                    // spaces to imitate center or right alignment before
                                                    // layout.
                                                    string newContent = HandleReturnStr(drawObject.Content, drawObject.Align);
                                                    pen_path.AddString(newContent, new FontFamily(drawObject.FontName), drawObject.FontStyle, fontSize, new Point(0, 0), stringFormat);
                                                    // When automatic sizing produced a cScale below 1,
                                                    // the text shrinks uniformly. Otherwise, text wider
                                                    // than its box is squeezed horizontally only, and
                                                    // never to less than a tenth of its width.
                                                    if (cScale < 1)
                                                    {
                                                        using (Matrix matrix = new Matrix())
                                                        {
                                                            matrix.Scale(cScale, cScale);
                                                            pen_path.Transform(matrix);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        var bounds = pen_path.GetBounds();
                                                        if (rectf.Width < bounds.Width)
                                                        {
                                                            using (Matrix matrix = new Matrix())
                                                            {
                                                                matrix.Scale(Math.Max(0.1f, rectf.Width / bounds.Width), 1);
                                                                pen_path.Transform(matrix);
                                                            }
                                                        }
                                                    }

                                                    using (Matrix matrix = new Matrix())
                                                    {
                                                        var bounds = pen_path.GetBounds();
                                                        // Align 1 centers the text in the box and Align 2
                                                        // right-aligns it; 0 and any other value give no
                                                        // offset. Example: a box 200 wide with text 150 wide
                                                        // and Align 1 gives an xOff of 25. The vertical
                                                        // offset always centers the text in the box.
                                                        var xOff = drawObject.Align == 1 ? (rectf.Width - bounds.Width) / 2 : (drawObject.Align == 2 ? (rectf.Width - bounds.Width) : 0);
                                                        if (drawObject.Align == 0)
                                                        {
                                                            xOff = 0;
                                                        }
                                                        matrix.Translate(rectf.X + xOff, rectf.Y + (rectf.Height - bounds.Height) / 2, MatrixOrder.Append);
                                                        pen_path.Transform(matrix);
                                                    }
                                                    g.FillPath(Brushes.Black, pen_path);
                                                }
                                            }

                                        }
                                    }
                                }

                                // A Rotate value of 3 turns the finished bitmap by 180 degrees;
                                // other values leave it as drawn.
                                if (print_page.Rotate == 3)
                                {
                                    bit.RotateFlip(RotateFlipType.Rotate180FlipNone);
                                }

                            }
                            try
                            {
                                // Writes a copy of the latest bitmap to print.bmp in the working
                                // directory, replacing the previous copy. Save errors are ignored,
                                // so they cannot stop the print.
                                bit.Save("print.bmp");
                            }
                            catch { }
                            // The bitmap joins the job even when none of its objects drew
                            // anything.
                            bmps.Add(bit);
                            widthmms.Add(print_page.Width);

                            // Repeat adds the same Bitmap instance again rather than a new
                            // drawing, so Repeat 3 gives three entries that all refer to one
                            // bitmap.
                            if (print_page.Repeat > 1)
                            {
                                for (int i = 1; i < print_page.Repeat; i++)
                                {
                                    bmps.Add(bit);
                                    widthmms.Add(print_page.Width);
                                }
                            }
                        }
                    }

                    // The device path decides which list is searched. The match is an exact,
                    // case-sensitive string comparison, so the path must be one returned by
                    // GetDevicePaths.
                    if (devicePath.ToUpper().Contains("MI_00"))
                    {
                        frmLibUsbPrintCrt frmlibusbprintcrt = frmLibUsbPrintCrts.Where(g => g.DevPath.Equals(devicePath)).FirstOrDefault();
                        if (frmlibusbprintcrt != null)
                        {
                            // On success the controller takes the bitmaps, and nothing here
                            // disposes them.
                            frmlibusbprintcrt.AddPrintTask(bmps, widthmms, ps);
                            return true;
                        }
                    }
                    else
                    {
                        frmPrintCrt frmprintcrt = frmPrintCrts.Where(g => g.DevPath.Equals(devicePath)).FirstOrDefault();
                        if (frmprintcrt != null)
                        {
                            frmprintcrt.AddPrintTask(bmps, widthmms, ps);
                            return true;
                        }
                    }
                    // No controller matched, so the bitmaps built for this call are disposed
                    // before false is returned.
                    bmps.ForEach(b => b.Dispose());


                }


            }
            catch (Exception ex)
            {
                File.AppendAllText("error.txt", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Finds the controller with the same "MI_00" routing and exact path match as DoPrint and
        /// returns its printResult. Returns null when no controller matches, including before
        /// GetDevicePaths has run.
        /// </summary>
        public static PrintResult GetPrintResult(string devicePath = "")
        {
            if (devicePath.ToUpper().Contains("MI_00"))
            {
                frmLibUsbPrintCrt frmlibusbprintcrt = frmLibUsbPrintCrts.Where(g => g.DevPath.Equals(devicePath)).FirstOrDefault();
                if (frmlibusbprintcrt != null)
                {
                    return frmlibusbprintcrt.printResult;
                }
            }
            else
            {
                frmPrintCrt frmprintcrt = frmPrintCrts.Where(g => g.DevPath.Equals(devicePath)).FirstOrDefault();
                if (frmprintcrt != null)
                {
                    return frmprintcrt.printResult;
                }
            }
            return null;
        }

        /// <summary>
        /// Forwards the cancel to the matching controller and returns its result, or false when the
        /// path matches no controller.
        /// </summary>
        public static bool CancelPrint(string devicePath = "")
        {
            if (devicePath.ToUpper().Contains("MI_00"))
            {
                frmLibUsbPrintCrt frmlibusbprintcrt = frmLibUsbPrintCrts.Where(g => g.DevPath.Equals(devicePath)).FirstOrDefault();
                if (frmlibusbprintcrt != null)
                {
                    return frmlibusbprintcrt.CancelPrint();
                }
            }
            else
            {
                frmPrintCrt frmprintcrt = frmPrintCrts.Where(g => g.DevPath.Equals(devicePath)).FirstOrDefault();
                if (frmprintcrt != null)
                {
                    return frmprintcrt.CancelPrint();
                }
            }
            return false;
        }

        public static List<string> GetDevicePaths()
        {
            // Rebuilds both controller lists from scratch. Controllers from a previous call are
            // dropped, and a path returned earlier stays usable only if it is found again.
            frmLibUsbPrintCrts.Clear();
            frmPrintCrts.Clear();

            List<string> list = new List<string>();

            //获取所有USB设备路径
            List<string> devicePaths = HidUsbCtrlFunc.GetDevPaths();
            if (devicePaths != null && devicePaths.Count > 0)
            {
                foreach (string devicePath in devicePaths)
                {
                    // Matching uses the upper-cased path, so case in the raw path does not matter,
                    // but the original path string is stored and returned.
                    var path = devicePath.ToUpper();
                    if (path.Contains("PID_3104") || path.Contains("PID_202C")
                            || path.Contains("PID_202E") || path.Contains("PID_202F")
                        || path.Contains("PID_2080") || path.Contains("PID_2081"))
                    {
                        // One controller is created for each matching path on every call, and that
                        // same path string is returned as its key.
                        frmLibUsbPrintCrts.Add(new frmLibUsbPrintCrt(devicePath));
                        list.Add(devicePath);
                    }
                }
            }

            //USB(非HID)设备
            foreach (string devicePath in UsbCtrlFunc.GetDevPaths())
            {
                // Plain USB paths are kept only when their device type is classified as TP. They
                // are appended after the HID matches, so the returned list puts HID devices first.
                if (UsbCtrlFunc.IsTP(UsbCtrlFunc.GetDevType(devicePath)))
                {
                    frmPrintCrts.Add(new frmPrintCrt(devicePath));
                    list.Add(devicePath);
                }
            }

            return list;
        }
        #endregion

        #region 私有方法
        #region 换行处理
        /// <summary>
        /// 换行处理
        /// </summary>
        /// <param name="str"></param>
        /// <param name="align">对齐方式 0 左对齐 1 居中  2右对齐</param>
        /// <returns></returns>
        public static String HandleReturnStr(String str, int align = 1)
        {
            // Single-line text and left-aligned text are returned unchanged. Otherwise each line
            // is prefixed with spaces so it is centred or right-aligned against the longest line,
            // with length measured in bytes under code page 936. Example: lines "AB" and "ABCDEF"
            // with align 1 give maxLen 6 and (6 - 2 + 1) / 2 = 2 spaces, so "  AB"; align 2 gives
            // 4 spaces.
            if (!str.Contains('\n') || align == 0)
                return str;

            //替换换行
            str = str.Replace("\r\n", "\n");
            // CRLF was turned into LF just before this split, so no line keeps a trailing carriage
            // return. The result is joined with LF only.
            string[] strArr = str.Split('\n');
            // 最长字符串
            int maxLen = strArr.Max(g => Encoding.GetEncoding(936).GetByteCount(g));
            //替换所有的字符串为最长的字符串
            for (int i = 0; i < strArr.Length; i++)
            {
                int strlen = Encoding.GetEncoding(936).GetByteCount(strArr[i]);
                if (maxLen > strlen)
                {
                    // The space string is the single byte 32 decoded with the same code page.
                    string space = Encoding.GetEncoding(936).GetString(new byte[] { 32 });

                    // Align values other than 1 and 2 leave the line unpadded, and no trailing
                    // spaces are ever added.
                    if (align == 1)
                    {
                        int l = (maxLen - strlen + 1) / 2;
                        for (int j = 0; j < l; j++)
                        {
                            strArr[i] = space + strArr[i];
                        }
                    }
                    else if (align == 2)
                    {
                        int l = (maxLen - strlen);
                        for (int j = 0; j < l; j++)
                        {
                            strArr[i] = space + strArr[i];
                        }
                    }

                }
            }

            return String.Join("\n", strArr);
        }
        #endregion

        #region 批量打印EXCEL导入读取数据
        /// <summary>
        /// Builds a DataSet holding at most one table from the reader. The first sheet row becomes
        /// the column names, at most 10 columns wide, and up to 999 following rows become string
        /// rows. Reading stops at the first row whose cells are all empty. If the reader reports no
        /// rows, fields or results, an empty DataSet is returned.
        /// </summary>
        public static DataSet ReadFromExcelStream(IExcelDataReader excelReader)
        {

            DataSet dataSetResult = new DataSet();
            try
            {
                const int maxRowCount = 1000;
                const int maxColCount = 10;
                const int maxTableCount = 1;

                // The three counts are read before the first Read call. With a null reader this
                // throws, and the filter on the catch below swallows only that case, so the empty
                // DataSet is returned. Exceptions raised with a non-null reader propagate to the
                // caller.
                if (excelReader.RowCount > 0 && 0 < excelReader.FieldCount && 0 < excelReader.ResultsCount)
                {
                    for (int i = 0; i < excelReader.ResultsCount && i < maxTableCount; i++)
                    {
                        DataTable dt = new DataTable();

                        if (excelReader.Read()) //从第一行取标题
                        {
                            dt.TableName = excelReader.Name;
                            List<String> colList = new List<String>();

                            for (int col = 0; col < excelReader.FieldCount && col < maxColCount; col++)
                            {
                                object valObj = excelReader.GetValue(col);
                                // Blank header cells are named "F", and every name is trimmed
                                // before the duplicate check.
                                if (valObj == null || string.IsNullOrEmpty(valObj.ToString()))
                                {
                                    valObj = "F";
                                }
                                valObj = valObj.ToString().Trim(); //去掉前后的空格
                                String refStr = valObj.ToString();

                                // Duplicate names and the literal "行号" get a numeric suffix added
                                // to the raw name. Each pass over the existing names can raise the
                                // suffix again. Headers A, A, A become A, A1, A2: the third header
                                // tries A1 at r = 0, then A2 at r = 1 because A1 already exists.
                                for (int r = 0; r < colList.Count; r++)
                                {
                                    if (colList.Exists(x => x.Equals(valObj.ToString())) || valObj.Equals("行号"))
                                    {
                                        valObj = refStr.ToString() + (r + 1).ToString();
                                    }
                                }
                                // The loop above cannot rename a first header, because colList is
                                // still empty, so a first header of "行号" is renamed here.
                                if (colList.Count == 0 && valObj.Equals("行号"))
                                {
                                    valObj = "行号0";
                                }
                                colList.Add(valObj.ToString());
                                dt.Columns.Add(valObj.ToString());
                            }
                            //DataRow
                            DataRow newRow = dt.NewRow();
                            for (int i2 = 0; i2 < colList.Count; i2++)
                            {
                                newRow[i2] = colList[i2];
                            }

                            // row starts at 1 because the header row has already been read. The
                            // bound of 1000 limits the table to 999 data rows.
                            for (int row = 1; row < excelReader.RowCount && row < maxRowCount; row++)
                            {
                                //逐行读
                                if (excelReader.Read())
                                {
                                    List<String> rowStr = new List<string>();
                                    // Only as many cells as there are columns are read, so cells
                                    // beyond the tenth column are ignored. Null cells become empty
                                    // strings.
                                    for (int col = 0; col < colList.Count; col++)
                                    {
                                        object rowcolVal = excelReader.GetValue(col);
                                        rowStr.Add(rowcolVal == null ? "" : rowcolVal.ToString());
                                    }
                                    // Joining with commas and then removing every comma tests
                                    // whether all cells are empty. An all-empty row ends the
                                    // table, so rows after a blank gap are not read. A cell
                                    // holding only commas also counts as empty.
                                    if (String.IsNullOrEmpty(String.Join(",", rowStr.ToArray()).Replace(",", "")))
                                    {
                                        break;
                                    }
                                    newRow = dt.NewRow();
                                    for (int i2 = 0; i2 < colList.Count; i2++)
                                    {
                                        newRow[i2] = rowStr[i2];
                                    }
                                    dt.Rows.Add(newRow);
                                }
                            }

                            dataSetResult.Tables.Add(dt);
                        }
                        // With maxTableCount at 1, the loop only ever reads the first result set.
                        // NextResult is still called, and a false return ends the loop early.
                        if (!excelReader.NextResult())
                        {
                            break;
                        };
                    }
                }
            }
            catch when (excelReader == null)
            {

            }

            return dataSetResult;
        }
        #endregion
        #region Code39
        /// <summary>
        /// Renders a one-dimensional barcode into a bitmap the size of rctb, stretching each matrix
        /// column to rctb.Width divided by the matrix width. When rctb is taller than fontsize, the
        /// plain text is drawn under the bars. Returns null when BuildBitMatrix produces no matrix,
        /// for example for blank content.
        /// </summary>
        static Bitmap DrawBarcodeBitmap(string text, float fontsize, RectangleF rctb, BarcodeFormat barcodeFormat)
        {
            ZXing.Common.BitMatrix bitMatrix = BuildBitMatrix(text, barcodeFormat, rctb);
            if (bitMatrix == null)
            {
                return null;
            }

            Bitmap image = new Bitmap((int)rctb.Width, (int)rctb.Height);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Save();
                Brush whiteBrush = Brushes.White;
                Brush blackBrush = Brushes.Black;

                var x = rctb.X;
                var y = rctb.Y;
                // The module width is fractional, so bars can start at fractional x positions.
                // Example: a 300 px box and a 150-column matrix give 2 px per module.
                var width = rctb.Width / bitMatrix.Width;
                var height = rctb.Height;

                #region 需要画数字
                // Bars are shortened by fontsize to leave room for the text line only when the box
                // is taller than the font size. Otherwise the bars fill the height and no text is
                // drawn.
                if (rctb.Height > fontsize)
                {
                    height = height - fontsize;
                }

                g.FillRectangle(whiteBrush, new Rectangle(0, 0, image.Width, image.Height));
                for (int col = 0; col < bitMatrix.Width; col++)
                {
                    // Only row 0 of the matrix is read, since a 1D code has the same value in
                    // every row of a column.
                    if (bitMatrix[col, 0])
                    {
                        // x and y start at rctb.X and rctb.Y, so subtracting those values gives
                        // positions relative to the bitmap.
                        g.FillRectangle(blackBrush, new RectangleF(x - rctb.X, y - rctb.Y, width, height));
                    }
                    x = x + width;
                }

                if (rctb.Height > fontsize)
                {
                    if (fontsize > 0)
                    {
                        StringFormat sf = StringFormat.GenericDefault;
                        sf.LineAlignment = StringAlignment.Near;
                        sf.Alignment = StringAlignment.Center;
                        x = rctb.X;
                        // The text box starts 1.2 font sizes above the bottom and is centred
                        // across the full width. It uses an Arial font at 0.8 of fontsize.
                        y = rctb.Bottom - (fontsize * 1.2f);
                        Font font = new Font("Arial", fontsize * 0.8f);
                        g.DrawString(text, font, blackBrush, new RectangleF(x - rctb.X, y - rctb.Y, rctb.Width, fontsize), sf);//文字上浮
                        font.Dispose();
                    }
                }
                #endregion
            }
            return image;
        }
        #endregion

        #region  二维码
        /// <summary>
        /// Renders a QR code into a bitmap of rctb's size, using square modules of rctb.Width
        /// divided by the matrix width. The code therefore fills the width, and its height follows
        /// from the module size. Returns null for blank content.
        /// </summary>
        static Bitmap DrawQRCodeBitmap(string text, RectangleF rctb)
        {
            ZXing.Common.BitMatrix bitMatrix = BuildBitMatrix(text, BarcodeFormat.QR_CODE, rctb);
            if (bitMatrix == null)
            {
                return null;
            }

            Bitmap image = new Bitmap((int)rctb.Width, (int)rctb.Height);
            using (Graphics g = Graphics.FromImage(image))
            {
                Brush whiteBrush = Brushes.White;
                Brush blackBrush = Brushes.Black;

                var x = rctb.X;
                var y = rctb.Y;
                var width = rctb.Width / bitMatrix.Width;

                // rctb is a struct parameter, so this changes only the local copy; the bitmap has
                // already been created with the original height.
                rctb.Height = rctb.Width;

                g.FillRectangle(whiteBrush, new Rectangle(0, 0, image.Width, image.Height));
                // The outer index walks x columns and the inner index walks y rows, and y returns
                // to the top after each column. Each loop uses one dimension of the matrix, which
                // is square for QR codes.
                for (int row = 0; row < bitMatrix.Width; row++)
                {
                    for (int col = 0; col < bitMatrix.Height; col++)
                    {
                        if (bitMatrix[row, col])
                        {
                            g.FillRectangle(blackBrush, new RectangleF(x - rctb.X, y - rctb.Y, width, width));
                        }
                        y = y + width;
                    }
                    x = x + width;
                    y = rctb.Y;
                }
            }
            return image;
        }
        #endregion

        #region EAN-13 
        /// <summary>
        /// Renders an EAN-13 barcode with the readable digits in three groups under the bars. The
        /// first digit sits to the left, six digits sit under the left half, and five digits plus a
        /// recomputed check digit sit under the right half. Text of 13 or more characters is cut to
        /// its first 12, and BuildBitMatrix then appends the check digit. The digit row calls
        /// Substring(7, 5), so the text needs at least 12 characters whenever that row is drawn.
        /// </summary>
        static Bitmap DrawEAN13Bitmap(string text, float fontsize, RectangleF rctb)
        {
            if (text.Length >= 13)
            {
                text = text.Substring(0, 12);
            }
            ZXing.Common.BitMatrix bitMatrix = BuildBitMatrix(text, BarcodeFormat.EAN_13, rctb);
            if (bitMatrix == null)
            {
                return null;
            }

            Bitmap image = new Bitmap((int)rctb.Width, (int)rctb.Height);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Save();

                // The font is created at 0.8 of fontsize so the digits fit inside their band,
                // which is fontsize pixels high.
                var heightWordRatio = 0.8f; //数字高度比例

                var x = rctb.X;
                var y = rctb.Y;
                var f_width = rctb.Width / bitMatrix.Width;

                Brush whiteBrush = Brushes.White;
                Brush blackBrush = Brushes.Black;

                #region 条码绘制
                g.FillRectangle(whiteBrush, new Rectangle(0, 0, image.Width, image.Height));
                int n01 = 0;
                int n10 = 0;
                int b2Start = 0;
                int b1Start = 0;
                int b2End = 0;
                int b3Start = 0;
                int b3End = 0;
                for (int col = 0; col < bitMatrix.Width; col++)
                {
                    if (bitMatrix[col, 0])
                    {
                        // Every bar is drawn 6 px short of the full height. The white boxes drawn
                        // later behind the digit groups shorten the data bars further, which
                        // leaves the guard bars longer.
                        g.FillRectangle(blackBrush, new RectangleF(x - rctb.X, y - rctb.Y, f_width, rctb.Height - 6));
                    }
                    x = x + f_width;
                    //获取位置

                    var tempL = col + 1;
                    // n01 counts white-to-black transitions and n10 counts black-to-white
                    // transitions seen so far. Each marker below is rewritten on every column
                    // while its counter holds the given value, so it ends at the last column
                    // before that counter moves on.
                    if (tempL < bitMatrix.Width)
                    {
                        //计算单竖杠
                        if (!bitMatrix[col, 0] && bitMatrix[tempL, 0])
                        {
                            n01++;
                        }
                        //计算断竖杠
                        if (bitMatrix[col, 0] && !bitMatrix[tempL, 0])
                        {
                            n10++;
                        }
                        // In matrix columns, b1Start bounds the first digit's cell, b2Start to
                        // b2End span the left group of six digits, and b3Start to b3End span the
                        // right group. The counts 1, 14, 15 and 28 pick columns relative to the
                        // bars of the start guard, the left digits, the middle guard and the right
                        // digits.
                        if (n01 == 1)
                        {
                            b1Start = col;
                        }
                        if (n10 == 1)
                        {
                            b2Start = col + 2;
                        }
                        if (n01 == 14)
                        {
                            b2End = col + 2;
                        }
                        if (n10 == 15)
                        {
                            b3Start = col + 2;
                        }
                        if (n01 == 28)
                        {
                            b3End = col + 2;
                        }
                    }
                }
                #endregion

                #region 绘制数字
                // Digits are drawn only when the box is taller than the font and the font size is
                // positive; otherwise the bitmap holds bars only.
                if (rctb.Height > fontsize)
                {
                    if (fontsize > 0)
                    {
                        float singleLen = 0;
                        StringFormat sf = StringFormat.GenericDefault;
                        sf.LineAlignment = StringAlignment.Near;
                        sf.Alignment = StringAlignment.Center;
                        // The text band is the bottom fontsize pixels of the box. singleLen stays
                        // 0, so it adds no offset.
                        y = rctb.Bottom - fontsize;
                        Font font = new Font("Arial", fontsize * heightWordRatio);
                        // The first digit is centred in a cell that runs from the left edge to
                        // column b1Start.
                        g.DrawString(text[0].ToString(), font, blackBrush, new RectangleF(rctb.X - rctb.X, y + singleLen - rctb.Y, b1Start * f_width, fontsize + singleLen), sf);//文字上浮

                        var lftext = text.Substring(1, 6);

                        var lft = new RectangleF(rctb.X + b2Start * f_width - rctb.X, y + singleLen - rctb.Y, (b2End - b2Start) * f_width, fontsize + singleLen);

                        // The white fill clears the bars behind the left group so its digits are
                        // readable.
                        g.FillRectangle(whiteBrush, lft);

                        // The cell width is truncated to whole pixels, so six cells can stop a few
                        // pixels short of the end of the band. Example: a 100 px band gives 16 px
                        // cells, which cover 96 px.
                        int lftw = (int)lft.Width / 6;

                        for (int i = 0; i < lftext.Length; i++)
                        {
                            g.DrawString(lftext[i].ToString(), font, blackBrush,
                                new RectangleF(lft.X + (i) * lftw, (lft.Y), lftw, lft.Height), sf);//文字上浮
                        }

                        // The right group uses characters 7 to 11 plus a check digit computed from
                        // the text. With 12-digit text, the printed check digit therefore matches
                        // the one BuildBitMatrix encoded.
                        string rgtext = text.Substring(7, 5).ToString() + CalcCheckDigit(text).ToString();

                        var rgt = new RectangleF(rctb.X + b3Start * f_width - rctb.X, y + singleLen - rctb.Y, (b3End - b3Start) * f_width, fontsize + singleLen);

                        g.FillRectangle(whiteBrush, rgt);

                        int rgtw = (int)rgt.Width / 6;
                        for (int i = 0; i < rgtext.Length; i++)
                        {
                            g.DrawString(rgtext[i].ToString(), font, blackBrush,
                                new RectangleF(rgt.X + (i) * rgtw, rgt.Y, rgtw, rgt.Height), sf);//文字上浮
                        }
                        font.Dispose();
                    }
                }
                #endregion
            }
            return image;
        }
        #endregion

        /// <summary>
        /// 构建BitMatrix
        /// </summary>
        /// <param name="Content"></param>
        /// <param name="barcodeFormat"></param>
        /// <param name="rctb"></param>
        /// <returns></returns>
        static ZXing.Common.BitMatrix BuildBitMatrix(string Content, ZXing.BarcodeFormat barcodeFormat, RectangleF rctb)
        {
            // Blank or whitespace-only content returns null, and so does any format the switch
            // does not handle. Encoder exceptions, such as those for characters a symbology cannot
            // encode, are rethrown to the caller.
            if (string.IsNullOrWhiteSpace(Content))
            {
                return null;
            }
            ZXing.Common.BitMatrix bitMatrix = null;
            try
            {
                // The 1D formats pass a quiet-zone margin and the target size as hints, and pass 0
                // for encode's width and height. The drawing helpers then stretch each matrix
                // column to fit the box.
                switch (barcodeFormat)
                {
                    case BarcodeFormat.CODE_39:
                        {
                            var hintsCode39 = new System.Collections.Generic.Dictionary<EncodeHintType, object>()
                            {
                                [EncodeHintType.MARGIN] = 5,
                                [EncodeHintType.WIDTH] = rctb.Width,
                                [EncodeHintType.HEIGHT] = rctb.Height
                            };
                            bitMatrix = new ZXing.OneD.Code39Writer().encode(Content, ZXing.BarcodeFormat.CODE_39, 0, 0, hintsCode39);
                            break;
                        }
                    case BarcodeFormat.CODE_93:
                        {
                            var hintsCode93 = new System.Collections.Generic.Dictionary<EncodeHintType, object>()
                            {
                                [EncodeHintType.MARGIN] = 5,
                                [EncodeHintType.WIDTH] = rctb.Width,
                                [EncodeHintType.HEIGHT] = rctb.Height
                            };
                            bitMatrix = new ZXing.OneD.Code93Writer().encode(Content, ZXing.BarcodeFormat.CODE_93, 0, 0, hintsCode93);
                            break;
                        }
                    case BarcodeFormat.CODE_128:
                        {
                            var hintsCode128 = new System.Collections.Generic.Dictionary<EncodeHintType, object>()
                            {
                                [EncodeHintType.MARGIN] = 5,
                                [EncodeHintType.WIDTH] = rctb.Width,
                                [EncodeHintType.HEIGHT] = rctb.Height
                            };
                            bitMatrix = new ZXing.OneD.Code128Writer().encode(Content, ZXing.BarcodeFormat.CODE_128, 0, 0, hintsCode128);
                            break;
                        }
                    case BarcodeFormat.CODABAR:
                        {
                            var hintsCodaBar = new System.Collections.Generic.Dictionary<EncodeHintType, object>()
                            {
                                [EncodeHintType.MARGIN] = 5,
                                [EncodeHintType.WIDTH] = rctb.Width,
                                [EncodeHintType.HEIGHT] = rctb.Height
                            };
                            bitMatrix = new ZXing.OneD.CodaBarWriter().encode(Content, ZXing.BarcodeFormat.CODABAR, 0, 0, hintsCodaBar);
                            break;
                        }
                    case BarcodeFormat.ITF:
                        {
                            var hintsITF = new System.Collections.Generic.Dictionary<EncodeHintType, object>()
                            {
                                [EncodeHintType.MARGIN] = 5,
                                [EncodeHintType.WIDTH] = rctb.Width,
                                [EncodeHintType.HEIGHT] = rctb.Height
                            };
                            bitMatrix = new ZXing.OneD.ITFWriter().encode(Content, ZXing.BarcodeFormat.ITF, 0, 0, hintsITF);
                            break;
                        }
                    case BarcodeFormat.UPC_A:
                        {
                            var hintsUPCA = new System.Collections.Generic.Dictionary<EncodeHintType, object>()
                            {
                                [EncodeHintType.MARGIN] = 20,
                                [EncodeHintType.WIDTH] = rctb.Width,
                                [EncodeHintType.HEIGHT] = rctb.Height
                            };
                            // UPC-A, EAN-8 and UPC-E get a check digit from CalcCheckDigit
                            // appended to the content, and UPC-E also gets a leading "0".
                            bitMatrix = new ZXing.OneD.UPCAWriter().encode(Content + CalcCheckDigit(Content), ZXing.BarcodeFormat.UPC_A, 0, 0, hintsUPCA);
                            break;
                        }
                    case BarcodeFormat.UPC_E:
                        {
                            var hintsUPCE = new System.Collections.Generic.Dictionary<EncodeHintType, object>()
                            {
                                [EncodeHintType.MARGIN] = 10,
                                [EncodeHintType.WIDTH] = rctb.Width,
                                [EncodeHintType.HEIGHT] = rctb.Height
                            };
                            bitMatrix = new ZXing.OneD.UPCEWriter().encode("0" + Content + CalcCheckDigit(Content), ZXing.BarcodeFormat.UPC_E, 0, 0, hintsUPCE);
                            break;
                        }
                    case BarcodeFormat.EAN_8:
                        {
                            var hintsEAN8 = new System.Collections.Generic.Dictionary<EncodeHintType, object>()
                            {
                                [EncodeHintType.MARGIN] = 5,
                                [EncodeHintType.WIDTH] = rctb.Width,
                                [EncodeHintType.HEIGHT] = rctb.Height
                            };
                            bitMatrix = new ZXing.OneD.EAN8Writer().encode(Content + CalcCheckDigit(Content), BarcodeFormat.EAN_8, 0, 0, hintsEAN8);
                            break;
                        }
                    case BarcodeFormat.EAN_13:
                        {
                            var hintsEAN13 = new System.Collections.Generic.Dictionary<EncodeHintType, object>()
                            {
                                [EncodeHintType.MARGIN] = 20,
                                [EncodeHintType.WIDTH] = rctb.Width,
                                [EncodeHintType.HEIGHT] = rctb.Height
                            };
                            // Content of exactly 13 characters is treated as already carrying its
                            // check digit. Any other length gets one computed and appended, so 12
                            // digits become 13.
                            bitMatrix = new ZXing.OneD.EAN13Writer().encode((Content.Length == 13 ? Content : (Content + CalcCheckDigit(Content))), BarcodeFormat.EAN_13, 0, 0, hintsEAN13);
                            break;
                        }
                    case BarcodeFormat.PDF_417:
                        {
                            // PDF417 and QR both use UTF-8 with ECI disabled and the lowest error
                            // correction level, which keeps the symbol small for a given text.
                            var hintsPDF417 = new System.Collections.Generic.Dictionary<EncodeHintType, object>()
                            {
                                [EncodeHintType.CHARACTER_SET] = "UTF-8",
                                [EncodeHintType.DISABLE_ECI] = true,
                                [EncodeHintType.MARGIN] = 0,
                                [EncodeHintType.ERROR_CORRECTION] = ZXing.PDF417.Internal.PDF417ErrorCorrectionLevel.L0,
                                [EncodeHintType.PDF417_COMPACT] = false,
                                [EncodeHintType.PDF417_COMPACTION] = ZXing.PDF417.Internal.Compaction.AUTO
                            };
                            bitMatrix = new ZXing.PDF417.PDF417Writer().encode(@Content, ZXing.BarcodeFormat.PDF_417, 0, 0, hintsPDF417);
                            break;
                        }
                    case BarcodeFormat.QR_CODE:
                        {
                            // QR codes keep a margin of one module, so the bitmap drawn from the
                            // matrix has a thin white border.
                            var hintsQRCode = new System.Collections.Generic.Dictionary<EncodeHintType, object>()
                            {
                                [EncodeHintType.MARGIN] = 1,
                                [EncodeHintType.CHARACTER_SET] = "UTF-8",
                                [EncodeHintType.DISABLE_ECI] = true,
                                [EncodeHintType.ERROR_CORRECTION] = ZXing.QrCode.Internal.ErrorCorrectionLevel.L
                            };
                            bitMatrix = new ZXing.QrCode.QRCodeWriter().encode(@Content, ZXing.BarcodeFormat.QR_CODE, 0, 0, hintsQRCode);
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            catch
            {
                throw;
            }
            return bitMatrix;
        }
        #region 校验数值计算
        /// <summary>
        /// Computes the mod-10 check digit used by EAN and UPC codes. Digits take weights 3 and 1
        /// alternately, starting from the rightmost digit. The weighted sum is taken mod 10 and
        /// subtracted from 10, and a result of 10 becomes 0. Example: "400638133393" has an
        /// even-index sum of 20 and an odd-index sum of 23. The length is even, so the sums swap;
        /// 23 * 3 + 20 = 89, 89 mod 10 = 9, and the result is '1'.
        /// </summary>
        static char CalcCheckDigit(String text)
        {
            int nEvenSum = 0;
            int nOddSum = 0;
            int _length = text.Length;
            for (int i = 0; i < _length; ++i)
            {
                if (i % 2 == 0)
                    nEvenSum += Char2Int(text[i]);
                else
                    nOddSum += Char2Int(text[i]);
            }

            // Swapping for even lengths makes the tripled sum the one that contains the last
            // character, whatever the length.
            if (_length % 2 == 0)
            {
                var temp = nEvenSum;
                nEvenSum = nOddSum;
                nOddSum = temp;
            }
            nEvenSum *= 3;
            nEvenSum += nOddSum;
            nEvenSum %= 10;
            if (nEvenSum != 0)
                nEvenSum = 10 - nEvenSum;
            return (char)(nEvenSum + '0');
        }

        /// <summary>
        /// Non-digit characters count as 0 rather than throwing, so a check digit is still produced
        /// for mixed input.
        /// </summary>
        static int Char2Int(char c)
        {
            if (Char.IsDigit(c))
                return c - '0';
            return 0;
        }
        #endregion
        /// <summary>
        /// 获取网络图片
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        static Stream GetImageStreamByUrl(string url)
        {
            // Sends a plain HTTP/1.0 GET with no proxy, no keep-alive and a 30 second timeout, and
            // returns the open response stream for the caller to read and close. A status other
            // than 200 closes the response and returns null. Request errors, including a string
            // that is not a valid URL, are rethrown.
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Proxy = null;
                httpWebRequest.Accept = "*/*";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                httpWebRequest.Referer = "";
                httpWebRequest.Timeout = 30 * 1000;
                httpWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.1; Trident/5.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0)";
                httpWebRequest.Method = "GET";
                httpWebRequest.KeepAlive = false;
                httpWebRequest.ProtocolVersion = HttpVersion.Version10;
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                {
                    httpWebResponse.Close();
                    return null;
                }

                // The response object is not closed here; closing the returned stream is what
                // releases it.
                return httpWebResponse.GetResponseStream();
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Fits an image from a stream to maxWidth by maxHeight pixels. An image that already fits
        /// both limits is returned at its own size. One with exactly the box's ratio is scaled to
        /// the box. Any other is centre-cropped to the box ratio and then scaled, so it always
        /// comes back at the box size with no letterboxing.
        /// </summary>
        static Image CutForCustom(Stream fromFile, int maxWidth, int maxHeight)
        {
            int quality = 100;
            Image image = Image.FromStream(fromFile, true);

            // The caller owns the returned image in every path; the source image is disposed in
            // the two paths that build a new bitmap.
            if (image.Width <= maxWidth && image.Height <= maxHeight)
            {
                return image;
            }
            //模板的宽高比例
            double templateRate = (double)maxWidth / maxHeight;
            //原图片的宽高比例
            double imgRate = Convert.ToDouble(image.Width) / Convert.ToDouble(image.Height);

            // This is an exact floating-point comparison, so ratios that differ only by rounding
            // take the crop path, which then trims at most a pixel or so.
            if (templateRate == imgRate)
            {
                //原图片等于模板比例，等比例缩放

                Bitmap result = new Bitmap(maxWidth, maxHeight);
                Graphics g = Graphics.FromImage(result);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.Clear(Color.White);
                //上下左右全部等比例缩小
                g.DrawImage(image, new Rectangle(0, 0, maxWidth, maxHeight), new Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
                g.Dispose();
                image.Dispose();
                return result;

            }
            // 裁剪后的图片
            Image cutresult = null;
            Graphics CutG = null;
            // 原图截取区域
            System.Drawing.Rectangle CutFromRectangle = new System.Drawing.Rectangle(0, 0, 0, 0);
            // 中间裁剪图截取区域
            System.Drawing.Rectangle CutToRectangle = new System.Drawing.Rectangle(0, 0, 0, 0);

            //原始图片比模版的比例要大，那它只需要按照比例截取原始图片的下标范围中间部分，就可以等比缩放了
            if (templateRate > imgRate)
            {
                // 原图片按比例截取矩形框
                cutresult = new System.Drawing.Bitmap(image.Width, (int)System.Math.Floor(image.Width / templateRate));
                // Here the box is wider for its height than the image, so the full width is kept
                // and a centred band of height width / templateRate is cut. Example: a 200 by 100
                // box (ratio 2) and a 400 by 400 image give a 400 by 200 band taken from y = 100.
                CutG = Graphics.FromImage(cutresult);

                // 截取矩形框 x轴坐标
                CutFromRectangle.X = 0;
                // 截取矩形框 y轴坐标
                CutFromRectangle.Y = (int)System.Math.Floor((image.Height - image.Width / templateRate) / 2);
                // 截取矩形框 宽度
                CutFromRectangle.Width = image.Width;
                // 截取矩形框 高度
                CutFromRectangle.Height = (int)System.Math.Floor(image.Width / templateRate);

                // 所需 中间裁剪图 x轴坐标
                CutToRectangle.X = 0;
                // 所需 中间裁剪图 y轴坐标
                CutToRectangle.Y = 0;
                // 所需 中间裁剪图 宽度
                CutToRectangle.Width = image.Width;
                // 所需 中间裁剪图 高度
                CutToRectangle.Height = (int)System.Math.Floor(image.Width / templateRate);
            }
            else
            {
                //原图片按比例截取矩形框
                cutresult = new System.Drawing.Bitmap((int)System.Math.Floor(image.Height * templateRate), image.Height);
                // Here the image is relatively wider, so the full height is kept and a centred
                // strip of width height * templateRate is cut. Example: a 100 by 100 box and a 400
                // by 200 image take a 200 by 200 area from x = 100.
                CutG = Graphics.FromImage(cutresult);
                //截取矩形框 x轴坐标
                CutFromRectangle.X = (int)System.Math.Floor((image.Width - image.Height * templateRate) / 2);
                //截取矩形框 y轴坐标
                CutFromRectangle.Y = 0;
                //截取矩形框 宽度
                CutFromRectangle.Width = (int)System.Math.Floor(image.Height * templateRate);
                //截取矩形框 高度
                CutFromRectangle.Height = image.Height;

                //所需要的中间裁剪图 x轴坐标
                CutToRectangle.X = 0;
                //所需要的中间裁剪图 y轴坐标
                CutToRectangle.Y = 0;
                //所需要中间裁剪图 宽度
                CutToRectangle.Width = (int)System.Math.Floor(image.Height * templateRate);
                //所需要中间裁剪图 高度
                CutToRectangle.Height = image.Height;
            }
            //质量
            CutG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            CutG.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            //将截取的写到裁剪图片上
            CutG.DrawImage(image, CutToRectangle, CutFromRectangle, GraphicsUnit.Pixel);

            // The crop is scaled to exactly maxWidth by maxHeight on a white background, so the
            // result matches the box.
            Image result1 = new Bitmap(maxWidth, maxHeight);//实例一个图片对象
            Graphics g1 = Graphics.FromImage(result1);
            g1.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            g1.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g1.Clear(Color.White);
            g1.DrawImage(cutresult, new Rectangle(0, 0, maxWidth, maxHeight), new Rectangle(0, 0, cutresult.Width, cutresult.Height), GraphicsUnit.Pixel);//第一二个参数是绘图的左上角，第三个是原来位图内的截取,第四个
            //保存
            ImageCodecInfo[] info = ImageCodecInfo.GetImageEncoders();
            ImageCodecInfo myimgCodecInfo = null;
            foreach (ImageCodecInfo infos in info)
            {
                if (infos.MimeType == "image/jpeg")
                {
                    myimgCodecInfo = infos;
                }
                if (infos.MimeType == "image/bmp")
                {
                    myimgCodecInfo = infos;
                }
                if (infos.MimeType == "image/png")
                {
                    myimgCodecInfo = infos;
                }
                if (infos.MimeType == "image/gif")
                {
                    myimgCodecInfo = infos;
                }
            }

            System.Drawing.Imaging.EncoderParameters myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
            myEncoderParameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
            // All intermediate graphics and bitmaps and the source image are released here, and
            // only result1 is returned to the caller.
            g1.Dispose();
            CutG.Dispose();
            cutresult.Dispose();
            image.Dispose();
            return result1;
        }
        #endregion




    }


}
