using System.Runtime.InteropServices;

namespace WebRtc.NET.Utils
{
    /// <summary>
    /// The program's shared helpers: Win32 calls, screen and display facts, the pairing code, and
    /// values shared between the connection's parts.
    /// </summary>
    public static class Util
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public Rect(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }
        }
    }
}
