using System;
using System.Drawing;
using WebRtc.NET.Utils;

namespace LormeLix.Service.ScreenCapture
{
    /// <summary>
    /// One display monitor. A MonitorInfo with a zero Hmon stands for a monitor that was not
    /// found.
    /// </summary>
    public class MonitorInfo
    {
        public IntPtr Hmon { get; set; }

        /// <summary>
        /// The GDI device name, such as "\\.\DISPLAY1".
        /// </summary>
        public string DeviceName { get; set; }

        public bool IsPrimary { get; set; }

        /// <summary>
        /// The monitor's size in pixels.
        /// </summary>
        public Size ScreenSize { get; set; }

        /// <summary>
        /// The monitor's rectangle in virtual-screen coordinates.
        /// </summary>
        public Util.Rect MonitorArea { get; set; }
    }
}
