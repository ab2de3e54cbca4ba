// A plain stand-in for the VirtualDesktop library's VirtualDesktop: there is one desktop and
// nothing switches it, so CurrentChanged is never raised and keeps no handlers.
using System;

namespace WindowsDesktop
{
    public class VirtualDesktop
    {
        public static event EventHandler<VirtualDesktopChangedEventArgs> CurrentChanged { add { } remove { } }

        public Guid Id { get; }
    }

    public class VirtualDesktopChangedEventArgs : EventArgs
    {
        public VirtualDesktop NewDesktop { get; }
    }
}
