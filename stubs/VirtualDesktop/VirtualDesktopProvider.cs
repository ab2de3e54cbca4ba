// A plain stand-in for the VirtualDesktop library's VirtualDesktopProvider: Initialize records the
// scheduler that CurrentChanged is raised on and sets up the first desktop.
using System.Threading.Tasks;

namespace WindowsDesktop
{
    public class VirtualDesktopProvider
    {
        public static VirtualDesktopProvider Default { get; } = new VirtualDesktopProvider();

        internal TaskScheduler Scheduler { get; private set; } = TaskScheduler.Default;

        public Task Initialize(TaskScheduler scheduler)
        {
            Scheduler = scheduler;
            VirtualDesktop.EnsureCurrent();
            return Task.CompletedTask;
        }
    }
}
