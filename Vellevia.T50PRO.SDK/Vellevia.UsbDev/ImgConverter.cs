/*
 * Turns a bitmap into one-bit-per-pixel rows for a printer, and offers a few static drawing
 * helpers. SetImg or SetImgLcp must run first: each rotates the image, locks it as 32-bit pixels
 * and keeps a private copy of the pixel bytes together with its size and stride. The GetBytes
 * methods then read a band of rows from that copy and pack each pixel into one bit, either by
 * darkness against a threshold or by closeness to a colour; the threshold GetBytes also records
 * which rows held dark pixels. Dispose drops the copy. The static methods crop, resize, locate a
 * colour and build a rounded-rectangle path, and do not touch the stored pixels.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Vellevia.UsbDev
{
    public class ImgConverter
    {
        /// <summary>
        /// Win32 local-heap allocation; a block obtained from LocalAlloc is released with
        /// LocalFree.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalAlloc(int flags, int size);


        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalFree(IntPtr memBlock);

        /// <summary>
        /// All three CopyMemory overloads bind to RtlMoveMemory, which copies count bytes from src
        /// to dst and tolerates overlapping ranges; the pointer parameters require an unsafe
        /// caller.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static unsafe extern void CopyMemory(byte* dst, byte* src, int count);
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static unsafe extern void CopyMemory(byte* dst, IntPtr src, int count);
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static unsafe extern void CopyMemory(byte* dst, byte[] src, int count);


        /// <summary>
        /// GDI block transfer between device contexts; dwRop takes a raster-operation code such as
        /// SRCAND or SRCINVERT below.
        /// </summary>
        [DllImport("gdi32.dll")]

        public static extern int BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, uint dwRop);
        public const uint SRCAND = 0x008800C6;
        public const uint SRCINVERT = 6684742;

        /// <summary>
        /// Pack = 1 keeps these layouts byte-for-byte equal to the BMP file and info headers, so
        /// 32-bit fields sit directly after 16-bit ones with no padding (14 bytes for the file
        /// header, 40 for the info header).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagBITMAPFILEHEADER
        {
            public Int16 bfType;
            public Int32 bfSize;
            public Int16 bfReserved1;
            public Int16 bfReserved2;
            public Int32 bfOffBits;
        };
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagBITMAPINFOHEADER
        {
            public Int32 biSize;
            public Int32 biWidth;
            public Int32 biHeight;
            public Int16 biPlanes;
            public Int16 biBitCount;
            public Int32 biCompression;
            public Int32 biSizeImage;
            public Int32 biXPelsPerMeter;
            public Int32 biYPelsPerMeter;
            public Int32 biClrUsed;
            public Int32 biClrImportant;
        };
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagRGBQUAD
        {
            public byte rgbBlue;	//该颜色的蓝色分量
            public byte rgbGreen;	//该颜色的绿色分量
            public byte rgbRed;	//该颜色的红色分量
            public byte rgbReserved;	//保留值
        };
        /// <summary>
        /// Holds the info header followed by room for exactly one palette entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tagBITMAPINFO
        {
            public tagBITMAPINFOHEADER bmiHeader;

            public tagRGBQUAD bmiColors;
        };

        private tagBITMAPFILEHEADER _tagFileHeader;
        private tagBITMAPINFOHEADER _tagInfoHeader;
        /// <summary>
        /// Size of the rotated image; its Height is the number of rows the GetBytes methods can
        /// read.
        /// </summary>
        private Size _szBmp;
        /// <summary>
        /// Bytes per row in _btData as reported by LockBits; with four bytes per pixel this equals
        /// Width * 4.
        /// </summary>
        private int _nStride;
        /// <summary>
        /// Pixel bytes of the rotated image, rows top to bottom, four bytes per pixel in blue,
        /// green, red, alpha order; null before SetImg and after Dispose.
        /// </summary>
        private byte[] _btData;
        public tagBITMAPFILEHEADER FileHeader
        {
            get { return _tagFileHeader; }
        }
        public tagBITMAPINFOHEADER InfoHeader
        {
            get { return _tagInfoHeader; }
        }
        public Size ImageSize { get { return _szBmp; } }


        /// <summary>
        /// Set only by the threshold GetBytes: the first and last row, counted from that call's
        /// nIndex, that held a dark pixel. A band with no dark pixel leaves both at their values
        /// from the previous call.
        /// </summary>
        int marginPrevIndex = 0;
        public int MarginPrevIndex { get { return marginPrevIndex; } }
        int marginBackIndex = 0;
        public int MarginBackIndex { get { return marginBackIndex; } }


        public ImgConverter()
        {
        }

        /// <summary>
        /// Works on a copy, so the caller's bitmap is neither rotated nor disposed; only the copy
        /// is released at the end.
        /// </summary>
        public void SetImg(Bitmap bmp)
        {
            Dispose();
            bmp = new Bitmap(bmp); // 先转成32位图: libgdiplus 对画过的24位图做90度旋转会崩溃
            bmp.RotateFlip(RotateFlipType.Rotate90FlipX); // 灵光的图片翻转, 翻转后平移到只能有头面才能后印到相应位置。具体看界面打印图片
            _szBmp = bmp.Size;
            // Locking as Format32bppArgb fixes the layout at four bytes per pixel, which the 4 *
            // nCol indexing in the GetBytes methods depends on.
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, _szBmp.Width, _szBmp.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            this._nStride = bd.Stride;
            _btData = new byte[_nStride * bmp.Height];
            // With the bytes copied out, the bitmap can be released at once; later reads use only
            // _btData.
            Marshal.Copy(bd.Scan0, _btData, 0, _btData.Length);
            // Failures while unlocking or disposing are swallowed, so the stored data stays usable
            // either way.
            try
            {
                bmp.UnlockBits(bd);
                bmp.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same capture as SetImg but without the copy: the caller's bitmap is rotated in place
        /// with Rotate90FlipNone and disposed here, so the caller must not use it afterwards.
        /// </summary>
        public void SetImgLcp(Bitmap bmp)
        {
            Dispose();
            bmp.RotateFlip(RotateFlipType.Rotate90FlipNone); // 灵光的图片翻转, 翻转后平移到只能有头面才能后印到相应位置。具体看界面打印图片
            _szBmp = bmp.Size;
            // Format32bppRgb still gives four bytes per pixel; the fourth byte is never read by
            // the GetBytes methods.
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, _szBmp.Width, _szBmp.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            this._nStride = bd.Stride;
            _btData = new byte[_nStride * bmp.Height];
            Marshal.Copy(bd.Scan0, _btData, 0, _btData.Length);
            try
            {
                bmp.UnlockBits(bd);
                bmp.Dispose();
            }
            catch (Exception)
            {
            }
        }

        ~ImgConverter()
        {
            Dispose();
        }

        /// <summary>
        /// Drops the pixel buffer and forces a full garbage collection. Size and stride stay set,
        /// so a later GetBytes call fails inside Array.Copy on the null buffer and returns null.
        /// </summary>
        public void Dispose()
        {
            if (_btData != null)
            {
                _btData = null;
            }
            GC.Collect(); //人工回收内存垃圾
        }

        /// <summary>
        /// Packs rows nIndex to nIndex + nCnt - 1 into one bit per pixel, setting a bit when the
        /// pixel is darker than threshold. Output rows are nBitByteWidth bytes apart, and the
        /// lowest bit of each byte is the leftmost pixel.
        /// </summary>
        public byte[] GetBytes(int threshold, int nIndex, int nCnt)
        {
            // The count is clipped to the rows left: with Height 200, nIndex 180 and nCnt 64 only
            // 20 rows are read, and an nIndex at or past Height returns null.
            nCnt = Math.Min(this._szBmp.Height - nIndex, nCnt);
            if (nCnt <= 0) return null;
            // Bytes per output row, rounded up: a width of 50 gives (50 + 7) / 8 = 7 bytes, with
            // only the two low bits of the last byte used.
            int nBitByteWidth = (this._szBmp.Width + 7) / 8;
            byte[] data = new byte[nBitByteWidth * nCnt];
            if (data == null || data.Length != nBitByteWidth * nCnt)
            {
                return null;
            }
            // Copies just the band out of the stored pixels; a negative nIndex or a missing buffer
            // throws here and the method returns null.
            byte[] srcBuffer = new byte[this._nStride * nCnt];
            try
            {
                Array.Copy(this._btData, this._nStride * nIndex, srcBuffer, 0, srcBuffer.Length);
            }
            catch (Exception)
            {
                return null;
            }
            // Marks that no dark pixel has been seen yet in this band, so marginPrevIndex is set
            // only once.
            bool bEmpty = true;
            for (int nRow = 0; nRow < nCnt; nRow++)
            {
                for (int nCol = 0; nCol < this._szBmp.Width; nCol++)
                {
                    // Weighted brightness from red (offset 2), green (offset 1) and blue (offset
                    // 0). A grey pixel of 100,100,100 scores 100 and is set when threshold is 128,
                    // while 200,200,200 is not.
                    if ((0.3 * srcBuffer[nRow * this._nStride + 4 * nCol + 2]
                        + 0.59 * srcBuffer[nRow * this._nStride + 4 * nCol + 1]
                        + 0.11 * srcBuffer[nRow * this._nStride + 4 * nCol]) < threshold)
                    {
                        // Column 10 lands in byte 1 of its row with mask 1 << 2 = 4.
                        data[nRow * nBitByteWidth + (nCol / 8)] |= (byte)(1 << (nCol % 8));

                        if (bEmpty)
                        {
                            marginPrevIndex = nRow;
                            bEmpty = false;
                        }
                        marginBackIndex = nRow; //有数据的行
                    }
                }
            }
            return data;
        }

        //lcp
        public byte[] GetBytesLcp(int threshold, int nIndex, int nCnt)
        {
            // Same packing as the threshold GetBytes, but with no margin tracking and no early
            // return: a zero count gives an empty array rather than null.
            nCnt = Math.Min(this._szBmp.Height - nIndex, nCnt);
            int nBitByteWidth = (this._szBmp.Width + 7) / 8;
            byte[] data = new byte[nBitByteWidth * nCnt];
            if (data == null || data.Length != nBitByteWidth * nCnt)
            {
                return null;
            }
            byte[] srcBuffer = new byte[this._nStride * nCnt];
            try
            {
                Array.Copy(this._btData, this._nStride * nIndex, srcBuffer, 0, srcBuffer.Length);
            }
            catch (Exception)
            {
                return null;
            }

            for (int nRow = 0; nRow < nCnt; nRow++)
            {
                for (int nCol = 0; nCol < this._szBmp.Width; nCol++)
                {
                    if ((0.3 * srcBuffer[nRow * this._nStride + 4 * nCol + 2]
                        + 0.59 * srcBuffer[nRow * this._nStride + 4 * nCol + 1]
                        + 0.11 * srcBuffer[nRow * this._nStride + 4 * nCol]) < threshold)
                    {
                        data[nRow * nBitByteWidth + (nCol / 8)] |= (byte)(1 << (nCol % 8));

                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Sets a bit where red, green and blue are each within 13 of clr, ignoring alpha: for clr
        /// 200,0,0 the pixel 210,5,0 is set but 214,0,0 is not.
        /// </summary>
        public byte[] GetBytes(System.Drawing.Color clr, int nIndex, int nCnt)
        {
            nCnt = Math.Min(this._szBmp.Height - nIndex, nCnt);
            int nBitByteWidth = (this._szBmp.Width + 7) / 8;
            byte[] data = new byte[nBitByteWidth * nCnt];
            if (data == null || data.Length != nBitByteWidth * nCnt)
            {
                return null;
            }
            byte[] srcBuffer = new byte[this._nStride * nCnt];
            try
            {
                Array.Copy(this._btData, this._nStride * nIndex, srcBuffer, 0, srcBuffer.Length);
            }
            catch (Exception)
            {
                return null;
            }

            for (int nRow = 0; nRow < nCnt; nRow++)
            {
                for (int nCol = 0; nCol < this._szBmp.Width; nCol++)
                {
                    Color c = Color.FromArgb(srcBuffer[nRow * this._nStride + 4 * nCol + 2], srcBuffer[nRow * this._nStride + 4 * nCol + 1],
                        srcBuffer[nRow * this._nStride + 4 * nCol]);
                    if (Math.Abs(c.R - clr.R) <= 13 && Math.Abs(c.G - clr.G) <= 13 && Math.Abs(c.B - clr.B) <= 13)
                    {
                        data[nRow * nBitByteWidth + (nCol / 8)] |= (byte)(1 << (nCol % 8));

                    }
                }
            }
            return data;
        }







        //原size只是最大尺寸
        //缺点图片比原来小
        //保持比例
        public static Bitmap SizeImageWithOldPercent(Image srcImage, int iWidth, int iHeight)
        {
            // Crops the source around its centre according to the ratio below, then stretches the
            // crop onto a new iWidth by iHeight bitmap; any exception, including a null crop
            // reaching DrawImage, returns null.
            try
            {
                int tPropW = srcImage.Width;
                int tPropH = srcImage.Height;
                int marginX = 0;
                int marginY = 0;
                // dWidthCom is the target aspect ratio divided by the source one. A 300 by 300
                // source with a 200 by 100 target gives 2, so tPropW becomes 150; a 400 by 300
                // source with a 200 by 200 target gives 0.75, so tPropH becomes 225.
                double dWidthCom = ((double)iWidth / iHeight) * ((double)srcImage.Height / srcImage.Width);
                if (dWidthCom > 1)
                {
                    tPropW = int.Parse(Math.Round(srcImage.Width / dWidthCom).ToString());
                }
                else if (dWidthCom < 1)
                {
                    tPropH = int.Parse(Math.Round(srcImage.Height * dWidthCom).ToString());
                }
                // Only one margin is set, which centres the crop: 300 - 150 gives marginX 75, and
                // (300 - 225) / 2 = 37.5 becomes marginY 38 under Math.Round's round-half-to-even.
                if (tPropW != srcImage.Width)
                {
                    marginX = Math.Abs(int.Parse(Math.Round((srcImage.Width - tPropW) / 2.0).ToString()));
                }
                else if (tPropH != srcImage.Height)
                {
                    marginY = Math.Abs(int.Parse(Math.Round((srcImage.Height - tPropH) / 2.0).ToString()));
                }

                // CutImage clamps the crop to the source bounds.
                System.Drawing.Bitmap tBitmap = CutImage(srcImage, marginX, marginY, tPropW, tPropH);

                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(iWidth, iHeight);

                System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Default;
                // Draws the whole crop into the whole target, so the crop is scaled to exactly
                // iWidth by iHeight.
                graphics.DrawImage(tBitmap, new Rectangle(0, 0, iWidth, iHeight), new Rectangle(0, 0, tBitmap.Width, tBitmap.Height), System.Drawing.GraphicsUnit.Pixel);
                graphics.Dispose();
                // The crop is disposed here; the returned bitmap belongs to the caller.
                tBitmap.Dispose();
                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Copies the iWidth by iHeight region that starts at StartX, StartY into a new bitmap;
        /// returns null for a null source, a start outside the image or a failed draw.
        /// </summary>
        public static Bitmap CutImage(Image srcImage, int StartX, int StartY, int iWidth, int iHeight)
        {
            if (srcImage == null)
            {
                return null;
            }
            int w = srcImage.Width;
            int h = srcImage.Height;
            if (StartX >= w || StartY >= h)
            {
                return null;
            }
            // The size is clipped at the image edge: on a 100 by 80 image, StartX 90 with iWidth
            // 20 gives a result 10 pixels wide.
            if (StartX + iWidth > w)
            {
                iWidth = w - StartX;
            }
            if (StartY + iHeight > h)
            {
                iHeight = h - StartY;
            }

            try
            {
                Bitmap bitmap = new Bitmap(iWidth, iHeight);
                Graphics g = Graphics.FromImage(bitmap);
                g.DrawImage(srcImage, new Rectangle(0, 0, iWidth, iHeight), new Rectangle(StartX, StartY, iWidth, iHeight), GraphicsUnit.Pixel);
                g.Dispose();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Finds the smallest rectangle covering every pixel whose ARGB matches targetColor
        /// exactly, or an empty rectangle at 0,0 when none matches. Each pixel is read with
        /// GetPixel, so the cost grows with the pixel count.
        /// </summary>
        public static Rectangle GetColorRect(Bitmap sourceImage, Color targetColor)
        {
            Rectangle result = new Rectangle(0, 0, 0, 0);
            if (sourceImage != null && sourceImage.Width > 0 && sourceImage.Height > 0)
            {
                // The bounds start inverted, with the minimum at the far edge and the maximum at
                // 0, so the first match sets all four.
                int x0 = sourceImage.Width, y0 = sourceImage.Height, x1 = 0, y1 = 0;
                Color pixColor = Color.Black;
                for (int i = 0; i < sourceImage.Width; i++)
                {
                    for (int j = 0; j < sourceImage.Height; j++)
                    {
                        pixColor = sourceImage.GetPixel(i, j);
                        if (pixColor.A == targetColor.A && pixColor.B == targetColor.B && pixColor.G == targetColor.G && pixColor.R == targetColor.R)
                        {
                            if (i < x0) x0 = i;
                            if (j < y0) y0 = j;
                            if (i > x1) x1 = i;
                            if (j > y1) y1 = j;
                        }
                    }
                }
                // x1 >= x0 holds only after a match; sizes are inclusive, so matches at x 3 and x
                // 5 give width 3.
                if (x1 >= x0)
                {
                    result = new Rectangle(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
                }
            }
            return result;
        }


        /// <summary>
        /// Builds a closed path clockwise from the top-left corner: each corner is a 90-degree arc
        /// inside a square of side 2 * cornerRadius, joined by straight edges. The caller owns and
        /// disposes the path.
        /// </summary>
        public static System.Drawing.Drawing2D.GraphicsPath DrawRoundRect(System.Drawing.RectangleF rect, float cornerRadius)
        {
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(rect.X, rect.Y, cornerRadius * 2, cornerRadius * 2, 180, 90);
            path.AddLine(rect.X + cornerRadius, rect.Y, rect.Right - cornerRadius, rect.Y);
            path.AddArc(rect.X + rect.Width - cornerRadius * 2, rect.Y, cornerRadius * 2, cornerRadius * 2, 270, 90);
            path.AddLine(rect.Right, rect.Y + cornerRadius, rect.Right, rect.Y + rect.Height - cornerRadius);
            path.AddArc(rect.X + rect.Width - cornerRadius * 2, rect.Y + rect.Height - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2, 0, 90);
            path.AddLine(rect.Right - cornerRadius, rect.Bottom, rect.X + cornerRadius, rect.Bottom);
            path.AddArc(rect.X, rect.Bottom - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2, 90, 90);
            path.AddLine(rect.X, rect.Bottom - cornerRadius, rect.X, rect.Y + cornerRadius);
            path.CloseFigure();
            return path;
        }

    }
}
