using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using WebRtc.NET.Utils;

namespace LormeLix.Service.ScreenCapture
{
    /// <summary>
    /// Lists the display monitors and finds the monitor of a display device by its device string
    /// (the name that Device Manager shows, such as a virtual display driver's name).
    /// </summary>
    public static class MonitorEnumerationHelper
    {
        /// <summary>
        /// Bit in MONITORINFOEX.dwFlags that is set only for the primary monitor.
        /// </summary>
        private const uint MONITORINFOF_PRIMARY = 1;
        /// <summary>
        /// Length in characters of szDevice, the GDI device name. An adapter's DeviceName holds the
        /// same name, which is how HasDeviceString pairs a monitor with its adapter.
        /// </summary>
        private const int CCHDEVICENAME = 32;

        /// <summary>
        /// Called once per monitor. Returning false would end the enumeration early.
        /// </summary>
        private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref Util.Rect lprcMonitor, IntPtr dwData);

        /// <summary>
        /// Sequential layout with Unicode strings, so it matches the wide structure that
        /// GetMonitorInfo fills through the Unicode entry point.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITORINFOEX
        {
            public int cbSize;
            public Util.Rect rcMonitor;
            public Util.Rect rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string szDevice;
        }

        /// <summary>
        /// Matches the wide DISPLAY_DEVICE. cb must hold the marshalled size before each
        /// EnumDisplayDevices call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public uint StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        /// <summary>
        /// The monitors in the order Windows enumerates them.
        /// </summary>
        public static IEnumerable<MonitorInfo> GetMonitors()
        {
            var result = new List<MonitorInfo>();
            // A zero hdc and a zero clip rectangle enumerate every monitor on the virtual desktop.
            // The call returns only after the last callback, so result is complete and the lambda
            // stays referenced throughout.
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMonitor, IntPtr hdcMonitor, ref Util.Rect lprcMonitor, IntPtr dwData) =>
            {
                var mi = new MONITORINFOEX();
                // Setting the size of the extended structure makes GetMonitorInfo fill szDevice as
                // well as the rectangles.
                mi.cbSize = Marshal.SizeOf(typeof(MONITORINFOEX));
                // A monitor whose information cannot be read is left out, not added with empty
                // fields.
                if (GetMonitorInfo(hMonitor, ref mi))
                {
                    result.Add(new MonitorInfo
                    {
                        Hmon = hMonitor,
                        DeviceName = mi.szDevice,
                        IsPrimary = (mi.dwFlags & MONITORINFOF_PRIMARY) != 0,
                        ScreenSize = new Size(mi.rcMonitor.Right - mi.rcMonitor.Left, mi.rcMonitor.Bottom - mi.rcMonitor.Top),
                        MonitorArea = mi.rcMonitor
                    });
                }
                return true;
            }, IntPtr.Zero);
            return result;
        }

        /// <summary>
        /// The monitor whose display adapter, or the monitor device on it, has the device string
        /// deviceString. When none has, a MonitorInfo with a zero Hmon is returned.
        /// </summary>
        public static MonitorInfo GetTargetDevice(string deviceString)
        {
            // The first match in enumeration order wins. If several monitors match, only the first
            // is returned.
            foreach (var monitor in GetMonitors())
            {
                if (HasDeviceString(monitor.DeviceName, deviceString))
                {
                    Log.srvlog.Debug($"[GetTargetDevice] {deviceString} is {monitor.DeviceName}, handle {monitor.Hmon}");
                    return monitor;
                }
            }
            return new MonitorInfo();
        }

        /// <summary>
        /// True when deviceString is reported by the adapter whose DeviceName equals gdiDeviceName,
        /// or by any monitor device attached to it. The string comparison is exact and
        /// case-sensitive.
        /// </summary>
        private static bool HasDeviceString(string gdiDeviceName, string deviceString)
        {
            var adapter = NewDisplayDevice();
            // A null device name lists the adapters. The call returns false past the last index,
            // which ends the loop.
            for (uint i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++)
            {
                if (adapter.DeviceName == gdiDeviceName)
                {
                    if (adapter.DeviceString == deviceString)
                    {
                        return true;
                    }
                    var monitor = NewDisplayDevice();
                    // Passing the adapter's name lists the monitor devices attached to that
                    // adapter.
                    for (uint j = 0; EnumDisplayDevices(adapter.DeviceName, j, ref monitor, 0); j++)
                    {
                        if (monitor.DeviceString == deviceString)
                        {
                            return true;
                        }
                        // Each call gets a fresh structure with cb set, so no field of the
                        // previous device carries over.
                        monitor = NewDisplayDevice();
                    }
                    // Only one adapter is checked once its name matches.
                    return false;
                }
                adapter = NewDisplayDevice();
            }
            return false;
        }

        private static DISPLAY_DEVICE NewDisplayDevice()
        {
            var device = new DISPLAY_DEVICE();
            // EnumDisplayDevices reads cb to learn the structure size and fails when it is not
            // set.
            device.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
            return device;
        }
    }
}
