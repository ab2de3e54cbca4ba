/*
 * Builds WPF BitmapImage thumbnails from GDI+ bitmaps, either by asking a window to paint itself
 * or by copying a screen region. Both paths pass through ConvertToBitmapImage, which encodes the
 * bitmap to PNG in memory and decodes it fully, so the source bitmap and stream can be disposed
 * right after. CaptureWindow logs errors and returns null; CaptureScreen lets exceptions
 * propagate.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public class ThumbnailImageCapture
    {
        /// <summary>
        /// The values are cast to uint for PrintWindow; this class passes only
        /// PW_RENDERFULLCONTENT.
        /// </summary>
        [Flags]
        private enum PrintWindowFlags : int
        {
            /// <summary>
            /// 預設模式，將整個指定的視窗呈現至指定的裝置上下文或點陣圖。
            /// </summary>
            WM_PRINT_WM_PRINTCLIENT = 0x00000000,

            /// <summary>
            /// 只將視窗的使用者端區域繪製至裝置上下文或點陣圖。
            /// </summary>
            PW_CLIENTONLY = 0x00000001,

            /// <summary>
            /// 完整呈現視窗內容，包含硬體加速繪製的內容。
            /// Windows 8.1 起支援。
            /// </summary>
            PW_RENDERFULLCONTENT = 0x00000002
        }

        public static BitmapImage CaptureWindow(IntPtr handle, int w, int h, System.Drawing.Bitmap icon)
        {
            try
            {
                // The new bitmap is disposed on return; a replacing icon stays the caller's.
                using Bitmap canvas = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                // bmp may be replaced by icon below, but the using above still disposes only
                // canvas.
                Bitmap bmp = canvas;

                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // The Graphics object cannot draw while the HDC is held, so it is released
                    // right after PrintWindow.
                    IntPtr hdc = g.GetHdc();

                    // A minimized window is not painted. If icon is null, the blank canvas is
                    // returned.
                    if (Util.IsIconic(handle))
                    {
                        if (icon != null)
                        {
                            bmp = icon;
                        }
                    }
                    else
                    {
                        Util.PrintWindow(handle, hdc, (uint)PrintWindowFlags.PW_RENDERFULLCONTENT);
                    }

                    g.ReleaseHdc(hdc);
                }
                // Conversion runs inside the using scope, before canvas is disposed.
                return ConvertToBitmapImage(bmp);
            }
            catch (Exception ex)
            {
                Log.srvlog.Error("ThumbnailImageCapture Error: " + ex.ToString());
                return null;
            }            
        }

        public static BitmapImage CaptureScreen(IntPtr handle, Size size, Util.Rect location)
        {
            int width = size.Width;
            int height = size.Height; // 設置輸出圖片的固定大小
            // The region's top-left corner maps to the bitmap origin. size sets both the copied
            // area and the output size, so location's other edges are not read.
            Point topLeft = new Point(location.Left, location.Top); // 擷取區域左上角
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // 捕捉屏幕
                graphics.CopyFromScreen(topLeft, Point.Empty, size);
                // 轉換為 BitmapImage

                return ConvertToBitmapImage(bitmap);
            }
        }

        public static BitmapImage ConvertToBitmapImage(Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // 將 Bitmap 保存到 MemoryStream
                bitmap.Save(memory, ImageFormat.Png);
                // Save leaves the stream at its end, so it is rewound; otherwise BitmapImage would
                // read no bytes.
                memory.Position = 0;

                // 創建 BitmapImage
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad makes EndInit decode the whole stream, so the image remains usable after
                // the using disposes memory.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                return bitmapImage;
            }
        }

    }
}
