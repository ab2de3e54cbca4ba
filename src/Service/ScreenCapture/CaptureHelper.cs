using System;
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using WinRT;

namespace LormeLix.Service.ScreenCapture
{
    /// <summary>
    /// Creates GraphicsCaptureItems for a window or monitor handle and owns the system capture
    /// picker by a window, through the Win32 interop interfaces of Windows.Graphics.Capture.
    /// </summary>
    public static class CaptureHelper
    {
        private static readonly Guid GraphicsCaptureItemGuid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");

        [ComImport]
        [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComVisible(true)]
        private interface IGraphicsCaptureItemInterop
        {
            IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);

            IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
        }

        /// <summary>
        /// The picker has no window of its own, so a desktop program must name its owner before
        /// PickSingleItemAsync.
        /// </summary>
        public static void SetWindow(this GraphicsCapturePicker picker, IntPtr hwnd)
        {
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        }

        public static GraphicsCaptureItem CreateItemForWindow(IntPtr hwnd)
        {
            var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
            Guid iid = GraphicsCaptureItemGuid;
            IntPtr itemPointer = interop.CreateForWindow(hwnd, ref iid);
            return FromPointer(itemPointer);
        }

        public static GraphicsCaptureItem CreateItemForMonitor(IntPtr hmon)
        {
            var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
            Guid iid = GraphicsCaptureItemGuid;
            IntPtr itemPointer = interop.CreateForMonitor(hmon, ref iid);
            return FromPointer(itemPointer);
        }

        private static GraphicsCaptureItem FromPointer(IntPtr itemPointer)
        {
            var item = MarshalInspectable<GraphicsCaptureItem>.FromAbi(itemPointer);
            Marshal.Release(itemPointer);
            return item;
        }
    }
}
