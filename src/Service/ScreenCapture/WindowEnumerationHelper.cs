using System;
using System.Runtime.InteropServices;

namespace LormeLix.Service.ScreenCapture
{
    /// <summary>
    /// Decides whether a window is one that Windows.Graphics.Capture can usefully capture: a
    /// visible, enabled, uncloaked top-level window other than the desktop.
    /// </summary>
    public static class WindowEnumerationHelper
    {
        private const int GWL_STYLE = -16;
        private const uint WS_DISABLED = 0x08000000;
        private const uint GA_ROOT = 2;
        private const int DWMWA_CLOAKED = 14;

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

        public static bool IsWindowValidForCapture(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero || hwnd == GetShellWindow())
            {
                return false;
            }
            if (!IsWindowVisible(hwnd))
            {
                return false;
            }
            if (GetAncestor(hwnd, GA_ROOT) != hwnd)
            {
                return false;
            }
            uint style = (uint)GetWindowLongPtr(hwnd, GWL_STYLE).ToInt64();
            if ((style & WS_DISABLED) != 0)
            {
                return false;
            }
            // Windows on another virtual desktop and suspended UWP frames are cloaked: visible
            // to the window manager but not drawn.
            if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
            {
                return false;
            }
            return true;
        }
    }
}
