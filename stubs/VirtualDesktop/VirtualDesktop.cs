// A plain stand-in for the VirtualDesktop library's VirtualDesktop: the desktops are kept here, and
// switching to one makes it current and raises CurrentChanged on the provider's scheduler.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WindowsDesktop
{
    public class VirtualDesktop
    {
        private static readonly object Gate = new object();
        private static VirtualDesktop _current;

        public static event EventHandler<VirtualDesktopChangedEventArgs> CurrentChanged;

        public Guid Id { get; }

        private VirtualDesktop(Guid id)
        {
            Id = id;
        }

        public static VirtualDesktop Create()
        {
            return new VirtualDesktop(Guid.NewGuid());
        }

        public void Switch()
        {
            VirtualDesktop old;
            lock (Gate)
            {
                old = EnsureCurrent();
                if (old == this)
                {
                    return;
                }
                _current = this;
            }
            var args = new VirtualDesktopChangedEventArgs(old, this);
            Task.Factory.StartNew(() => CurrentChanged?.Invoke(this, args), CancellationToken.None, TaskCreationOptions.None, VirtualDesktopProvider.Default.Scheduler);
        }

        internal static VirtualDesktop EnsureCurrent()
        {
            lock (Gate)
            {
                return _current ?? (_current = Create());
            }
        }
    }

    public class VirtualDesktopChangedEventArgs : EventArgs
    {
        public VirtualDesktop OldDesktop { get; }

        public VirtualDesktop NewDesktop { get; }

        public VirtualDesktopChangedEventArgs(VirtualDesktop oldDesktop, VirtualDesktop newDesktop)
        {
            OldDesktop = oldDesktop;
            NewDesktop = newDesktop;
        }
    }
}
