// A plain stand-in for VirtualDesktop.WPF's Window extensions (namespace WindowsDesktop, as in the
// library): MoveToDesktop records which desktop the window is on.
using System.Runtime.CompilerServices;
using System.Windows;

namespace WindowsDesktop
{
    public static class WindowExtensions
    {
        private static readonly ConditionalWeakTable<Window, VirtualDesktop> Placements = new ConditionalWeakTable<Window, VirtualDesktop>();

        public static void MoveToDesktop(this Window window, VirtualDesktop virtualDesktop)
        {
            Placements.AddOrUpdate(window, virtualDesktop);
        }
    }
}
