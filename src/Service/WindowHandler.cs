using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using WebRtc.NET.Utils;

namespace LormeLix.Service
{
    /// <summary>
    /// Window queries behind the allowlist: display affinity (whether a window shows up in screen
    /// capture), the executable of a window's process, the hosted app of an ApplicationFrameHost
    /// frame, and per-window decision versions so that an older queued decision never overwrites
    /// a newer one.
    /// </summary>
    public static class WindowHandler
    {
        public const uint WdaDefault = 0x00000000;
        public const uint WdaExcludeFromCapture = 0x00000011;

        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint GA_ROOT = 2;
        private const string ApplicationFrameHostExe = "ApplicationFrameHost.exe";
        private const string ApplicationFrameWindowClass = "ApplicationFrameWindow";
        private const string CoreWindowClass = "Windows.UI.Core.CoreWindow";
        private const string ExplorerExe = "explorer.exe";

        /// <summary>
        /// explorer.exe windows that are parts of the shell (taskbar, desktop, tray, menus, tips)
        /// rather than File Explorer windows.
        /// </summary>
        private static readonly HashSet<string> ExplorerNoiseClassNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Shell_TrayWnd",
            "Shell_SecondaryTrayWnd",
            "Progman",
            "WorkerW",
            "NotifyIconOverflowWindow",
            "TopLevelWindowForOverflowXamlIsland",
            "TaskListThumbnailWnd",
            "TaskListOverlayWnd",
            "Shell_InputSwitchTopLevelWindow",
            "tooltips_class32",
            "SysShadow",
            "#32768",
            "ForegroundStaging",
            "MultitaskingViewFrame",
            "XamlExplorerHostIslandWindow",
        };

        private static readonly ConcurrentDictionary<IntPtr, long> _decisionVersions = new ConcurrentDictionary<IntPtr, long>();
        private static long _lastDecisionVersion;

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint dwAffinity);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        /// <summary>
        /// The window's current affinity, or WdaDefault when it cannot be read.
        /// </summary>
        public static uint GetDisplayAffinity(IntPtr hWnd)
        {
            return GetWindowDisplayAffinity(hWnd, out uint affinity) ? affinity : WdaDefault;
        }

        /// <summary>
        /// Writes the affinity without any decision version. Windows allows this only for windows
        /// of the calling process; for others it fails and false is returned.
        /// </summary>
        public static bool SetWindowDisplayAffinityDirect(IntPtr hWnd, uint affinity)
        {
            bool result = SetWindowDisplayAffinity(hWnd, affinity);
            if (!result)
            {
                Log.srvlog.Debug($"[SetWindowDisplayAffinityDirect] hwnd={hWnd}, affinity=0x{affinity:X} failed, error={Marshal.GetLastWin32Error()}");
            }
            return result;
        }

        /// <summary>
        /// Writes the affinity only while version is still the newest one issued for the window.
        /// </summary>
        public static bool SetDisplayAffinity(IntPtr hWnd, uint affinity, long version)
        {
            if (IsDecisionStale(hWnd, version))
            {
                Log.srvlog.Debug($"[SetDisplayAffinity] hwnd={hWnd}, version={version} superseded, skip.");
                return false;
            }
            return SetWindowDisplayAffinityDirect(hWnd, affinity);
        }

        /// <summary>
        /// Each call gives the window a new version, higher than every version issued before, and
        /// makes the window's earlier versions stale.
        /// </summary>
        public static long IssueDecisionVersion(IntPtr hWnd)
        {
            long version = Interlocked.Increment(ref _lastDecisionVersion);
            _decisionVersions[hWnd] = version;
            return version;
        }

        public static bool IsDecisionStale(IntPtr hWnd, long version)
        {
            return _decisionVersions.TryGetValue(hWnd, out long current) && current != version;
        }

        /// <summary>
        /// This program's own windows whose titles are allowed in capture: the ones that show
        /// what is being shared (the camera and the picture windows).
        /// </summary>
        public static bool IsAllowTitle(string title)
        {
            if (string.IsNullOrEmpty(title))
            {
                return false;
            }
            return title == Properties.Resources.Window_Camera_Title || title == Properties.Resources.Window_Picture_Title;
        }

        /// <summary>
        /// The full path of the process's executable, or an empty string when the process cannot
        /// be opened (protected system processes, exited processes).
        /// </summary>
        public static string GetProcessExePath(int pid)
        {
            IntPtr hProcess = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (hProcess == IntPtr.Zero)
            {
                return string.Empty;
            }
            try
            {
                var buffer = new StringBuilder(1024);
                uint size = (uint)buffer.Capacity;
                return QueryFullProcessImageName(hProcess, 0, buffer, ref size) ? buffer.ToString() : string.Empty;
            }
            finally
            {
                CloseHandle(hProcess);
            }
        }

        public static bool IsApplicationFrameHostWindow(string exeName)
        {
            return string.Equals(exeName, ApplicationFrameHostExe, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A UWP app's content is a CoreWindow child of the ApplicationFrameHost frame that
        /// belongs to the app's own process. False while no such child is attached.
        /// </summary>
        public static bool TryFindApplicationFrameContentPid(IntPtr frameHWnd, out int contentPid)
        {
            GetWindowThreadProcessId(frameHWnd, out int framePid);
            int found = 0;
            EnumChildWindows(frameHWnd, (hWnd, lParam) =>
            {
                if (GetWindowClassName(hWnd) == CoreWindowClass)
                {
                    GetWindowThreadProcessId(hWnd, out int childPid);
                    if (childPid != 0 && childPid != framePid)
                    {
                        found = childPid;
                        return false;
                    }
                }
                return true;
            }, IntPtr.Zero);
            contentPid = found;
            return found != 0;
        }

        /// <summary>
        /// The ApplicationFrameWindow that hosts hWnd, when hWnd is the content of a UWP frame.
        /// </summary>
        public static bool TryGetApplicationFrameAncestor(IntPtr hWnd, out IntPtr frameHWnd)
        {
            frameHWnd = IntPtr.Zero;
            IntPtr root = GetAncestor(hWnd, GA_ROOT);
            if (root == IntPtr.Zero || root == hWnd || GetWindowClassName(root) != ApplicationFrameWindowClass)
            {
                return false;
            }
            frameHWnd = root;
            return true;
        }

        public static bool IsExplorerNoiseWindow(IntPtr hWnd, string exeName)
        {
            return IsExplorerNoiseWindowByClassName(exeName, GetWindowClassName(hWnd));
        }

        /// <summary>
        /// A shell part of explorer.exe (taskbar, desktop, tray, menus), not a File Explorer
        /// window.
        /// </summary>
        public static bool IsExplorerNoiseWindowByClassName(string exeName, string className)
        {
            return string.Equals(exeName, ExplorerExe, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(className)
                && ExplorerNoiseClassNames.Contains(className);
        }

        private static string GetWindowClassName(IntPtr hWnd)
        {
            var buffer = new StringBuilder(256);
            return GetClassName(hWnd, buffer, buffer.Capacity) > 0 ? buffer.ToString() : string.Empty;
        }
    }
}
