// A plain stand-in for the VirtualDesktop library's VirtualDesktopProvider: Initialize has nothing
// to set up for the one desktop.
using System.Threading.Tasks;

namespace WindowsDesktop
{
    public class VirtualDesktopProvider
    {
        public static VirtualDesktopProvider Default { get; } = new VirtualDesktopProvider();

        public Task Initialize(TaskScheduler scheduler)
        {
            return Task.CompletedTask;
        }
    }
}
