using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using WebRtc.NET.Utils;

namespace LormeLix.Service
{
    /// <summary>
    /// Saves the thumbnail that Windows Explorer shows for a file (a video's frame, a picture's
    /// preview, or else the file type's icon) as a JPEG in Config.ThumbnailFolder.
    /// </summary>
    public static class ThumbnailHelper
    {
        /// <summary>
        /// Requested width and height in pixels. The shell fits the image into this box and keeps
        /// its aspect ratio.
        /// </summary>
        private const int ThumbnailSize = 256;
        /// <summary>
        /// RESIZETOFIT is zero, so the flags combined below equal BIGGERSIZEOK alone. The shell may
        /// then return a cached image larger than ThumbnailSize, and that image is saved at the
        /// size returned.
        /// </summary>
        private const int SIIGBF_RESIZETOFIT = 0x00;
        private const int SIIGBF_BIGGERSIZEOK = 0x01;

        [StructLayout(LayoutKind.Sequential)]
        private struct SIZE
        {
            public int cx;
            public int cy;
        }

        [ComImport]
        [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            /// <summary>
            /// PreserveSig keeps a failing HRESULT as the return value, so SaveShellThumbnail
            /// checks it instead of catching an exception.
            /// </summary>
            [PreserveSig]
            int GetImage(SIZE size, int flags, out IntPtr phbm);
        }

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT, such as for a path that does not exist,
        /// into an exception that the catch below logs.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(string pszPath, IntPtr pbc, [In] ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Returns the saved file's full path, named after the file ("clip.mp4" gives
        /// "clip.mp4.jpg"), or an empty string when Windows gives no thumbnail.
        /// </summary>
        public static string SaveShellThumbnail(string path)
        {
            IntPtr hBitmap = IntPtr.Zero;
            try
            {
                Guid iid = typeof(IShellItemImageFactory).GUID;
                SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out IShellItemImageFactory factory);
                int hr = factory.GetImage(new SIZE { cx = ThumbnailSize, cy = ThumbnailSize }, SIIGBF_RESIZETOFIT | SIIGBF_BIGGERSIZEOK, out hBitmap);
                // The factory is released as soon as the bitmap handle is out, before any return.
                // The handle itself is freed in finally.
                Marshal.ReleaseComObject(factory);
                // An HRESULT other than zero, or no handle, means Windows gave no image.
                if (hr != 0 || hBitmap == IntPtr.Zero)
                {
                    Log.srvlog.Warn($"[SaveShellThumbnail] no thumbnail for {path}, hr=0x{hr:X}");
                    return string.Empty;
                }

                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Config.ThumbnailFolder);
                // Only the file name is used. Files with the same name in different folders map to
                // one path, and the later save replaces the earlier one.
                string thumbnailPath = Path.Combine(Config.ThumbnailFolder, Path.GetFileName(path) + ".jpg");
                // FromHbitmap copies the pixels into a GDI+ bitmap, so the HBITMAP still has to be
                // deleted in finally.
                using (Bitmap bitmap = Image.FromHbitmap(hBitmap))
                {
                    bitmap.Save(thumbnailPath, ImageFormat.Jpeg);
                }
                return thumbnailPath;
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[SaveShellThumbnail] {path}: {ex.Message}");
                return string.Empty;
            }
            finally
            {
                // Runs on every path, including an exception thrown after GetImage returned a
                // handle.
                if (hBitmap != IntPtr.Zero)
                {
                    DeleteObject(hBitmap);
                }
            }
        }
    }
}
