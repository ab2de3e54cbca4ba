using System;
using System.Runtime.InteropServices;
using Windows.System;

namespace LormeLix
{
    /// <summary>
    /// Gives the calling thread a DispatcherQueue (CoreMessaging.dll), which Windows.Graphics.Capture
    /// needs on the UI thread.
    /// </summary>
    public static class CoreMessagingHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct DispatcherQueueOptions
        {
            public int dwSize;
            public int threadType;
            public int apartmentType;
        }

        private const int DQTYPE_THREAD_CURRENT = 2;
        private const int DQTAT_COM_NONE = 0;

        [DllImport("CoreMessaging.dll")]
        private static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, out IntPtr dispatcherQueueController);

        public static DispatcherQueueController CreateDispatcherQueueControllerForCurrentThread()
        {
            var options = new DispatcherQueueOptions
            {
                dwSize = Marshal.SizeOf<DispatcherQueueOptions>(),
                threadType = DQTYPE_THREAD_CURRENT,
                apartmentType = DQTAT_COM_NONE
            };
            Marshal.ThrowExceptionForHR(CreateDispatcherQueueController(options, out IntPtr controllerPtr));
            // FromAbi takes its own reference, so the one the call returned is released.
            var controller = DispatcherQueueController.FromAbi(controllerPtr);
            Marshal.Release(controllerPtr);
            return controller;
        }
    }
}
