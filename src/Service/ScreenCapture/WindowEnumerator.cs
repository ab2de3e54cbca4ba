using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using WebRtc.NET.Utils;

namespace LormeLix.Service.ScreenCapture
{
    /// <summary>
    /// Lists the top-level windows, in Z order from the top.
    /// </summary>
    public static class WindowEnumerator
    {
        /// <summary>
        /// Returning true moves EnumWindows on to the next window.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// Every top-level window, or those that filter accepts.
        /// </summary>
        public static IEnumerable<WindowInfo> FindAll(Func<WindowInfo, bool> filter = null)
        {
            var windows = new List<WindowInfo>();
            // EnumWindows returns after the last callback, so windows is complete when it returns.
            // Hidden windows are included unless filter drops them. Every window is queried in
            // full before filter sees it.
            EnumWindows((hWnd, lParam) =>
            {
                var info = GetWindowInfo(hWnd);
                if (filter == null || filter(info))
                {
                    windows.Add(info);
                }
                return true;
            }, IntPtr.Zero);
            return windows;
        }

        private static WindowInfo GetWindowInfo(IntPtr hWnd)
        {
            // Window class names are at most 256 characters.
            var className = new StringBuilder(256);
            GetClassName(hWnd, className, className.Capacity);

            // Adds one character for the terminating null. GetWindowText copies at most nMaxCount
            // - 1 characters, so a 12-character title needs a capacity of 13.
            var title = new StringBuilder(GetWindowTextLength(hWnd) + 1);
            GetWindowText(hWnd, title, title.Capacity);

            Util.GetWindowRect(hWnd, out Util.Rect bounds);
            return new WindowInfo(hWnd, className.ToString(), title.ToString(), IsWindowVisible(hWnd), bounds);
        }
    }
}
