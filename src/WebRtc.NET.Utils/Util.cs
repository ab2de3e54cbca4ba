using LormeLix;
using LormeLix.Service;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WebRtc.NET.Utils
{
    /// <summary>
    /// The program's shared helpers: Win32 calls, screen and display facts, the pairing code, and
    /// values shared between the connection's parts.
    /// </summary>
    public static class Util
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public Rect(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }

        [Flags]
        public enum EXECUTION_STATE : uint
        {
            ES_SYSTEM_REQUIRED = 0x00000001,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_CONTINUOUS = 0x80000000
        }

        public delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

        /// <summary>
        /// Keeps the main window's hook delegate referenced while native code holds it.
        /// </summary>
        public static WinEventDelegate ProcDelegate;

        public static readonly Guid GUID_LIDSWITCH_STATE_CHANGE = new Guid("BA3E0F4D-B817-4094-A2D1-D56379E6A0F3");

        private static int _wmShowMe;

        /// <summary>
        /// The registered message a second instance broadcasts so that the running one shows
        /// itself. Registered on first use.
        /// </summary>
        public static int WM_SHOWME
        {
            get
            {
                if (_wmShowMe == 0)
                {
                    _wmShowMe = RegisterWindowMessage("WM_SHOWME");
                }
                return _wmShowMe;
            }
        }

        /// <summary>
        /// This client's address as the connected host sees it (clientIP of the host's reply).
        /// </summary>
        public static string IPByHost { get; set; } = string.Empty;

        /// <summary>
        /// This client's address as the host under network test sees it; empty when unknown.
        /// </summary>
        public static string TestIPByHost { get; set; } = string.Empty;

        /// <summary>
        /// The host display this client is shown on.
        /// </summary>
        public static int ClientDisplayIndex { get; set; }

        public static int ScreenResolutionWidth { get; set; }

        public static int ScreenResolutionHeight { get; set; }

        private static string _uid;

        /// <summary>
        /// This PC's identity towards hosts: the hardware UUID, read once.
        /// </summary>
        public static string Uid => _uid ??= SystemDeviceInfo.GetUUID();

        #region Win32

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, [MarshalAs(UnmanagedType.LPStruct)] Guid powerSettingGuid, int flags);

        [DllImport("kernel32.dll")]
        public static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        public static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnhookWinEvent(IntPtr hWinEventHook);

        [DllImport("user32.dll")]
        private static extern int SetDisplayConfig(uint numPathArrayElements, IntPtr pathArray, uint numModeInfoArrayElements, IntPtr modeInfoArray, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public ushort dmSpecVersion;
            public ushort dmDriverVersion;
            public ushort dmSize;
            public ushort dmDriverExtra;
            public uint dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public uint dmDisplayOrientation;
            public uint dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public ushort dmLogPixels;
            public uint dmBitsPerPel;
            public uint dmPelsWidth;
            public uint dmPelsHeight;
            public uint dmDisplayFlags;
            public uint dmDisplayFrequency;
            public uint dmICMMethod;
            public uint dmICMIntent;
            public uint dmMediaType;
            public uint dmDitherType;
            public uint dmReserved1;
            public uint dmReserved2;
            public uint dmPanningWidth;
            public uint dmPanningHeight;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_PROPCHANGE_PARAMS
        {
            public uint cbSize;
            public uint InstallFunction;
            public uint StateChange;
            public uint Scope;
            public uint HwProfile;
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property, out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, ref SP_PROPCHANGE_PARAMS classInstallParams, uint classInstallParamsSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(uint installFunction, IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        private const int EnumCurrentSettings = -1;
        private const uint SdcTopologyExtend = 0x00000004;
        private const uint SdcApply = 0x00000080;
        private const uint DigcfPresent = 0x00000002;
        private const uint SpdrpDeviceDesc = 0x00000000;
        private const uint SpdrpFriendlyName = 0x0000000C;
        private const uint DifPropertyChange = 0x00000012;
        private const uint DicsEnable = 1;
        private const uint DicsDisable = 2;
        private const uint DicsFlagGlobal = 1;
        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);
        private static Guid DisplayClassGuid = new Guid("4d36e968-e325-11ce-bfc1-08002be10318");
        private static Guid MediaClassGuid = new Guid("4d36e96c-e325-11ce-bfc1-08002be10318");

        /// <summary>
        /// The virtual display adapter is the display-class device whose name ends so; the virtual
        /// audio device is the media-class device whose name ends in "Vad".
        /// </summary>
        private const string IddNameSuffix = "Idd Device";
        private const string VadNameSuffix = "Vad";

        #endregion

        public static bool IsRunningAsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// True when the user belongs to Administrators, elevated or not (under UAC the group is
        /// in the token as deny-only until elevation).
        /// </summary>
        public static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                string administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
                    || identity.Claims.Any(c => c.Type == ClaimTypes.DenyOnlySid && c.Value == administrators);
            }
        }

        /// <summary>
        /// The full path of the exe that owns the window; empty when it cannot be read.
        /// </summary>
        public static string GetMainModuleFileName(IntPtr hWnd)
        {
            GetWindowThreadProcessId(hWnd, out uint processId);
            return LormeLix.Service.WindowHandler.GetProcessExePath((int)processId);
        }

        /// <summary>
        /// Stores the primary screen's size in physical pixels.
        /// </summary>
        public static void CalculateScreenResolution()
        {
            var devMode = new DEVMODE { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };
            if (EnumDisplaySettings(null, EnumCurrentSettings, ref devMode))
            {
                ScreenResolutionWidth = (int)devMode.dmPelsWidth;
                ScreenResolutionHeight = (int)devMode.dmPelsHeight;
            }
            Log.srvlog.Debug($"[CalculateScreenResolution] {ScreenResolutionWidth}x{ScreenResolutionHeight}");
        }

        /// <summary>
        /// Physical pixels per WPF unit on the primary screen, across and down.
        /// </summary>
        public static (double, double) GetPrimaryScreenScale()
        {
            CalculateScreenResolution();
            return (ScreenResolutionWidth / System.Windows.SystemParameters.PrimaryScreenWidth,
                ScreenResolutionHeight / System.Windows.SystemParameters.PrimaryScreenHeight);
        }

        /// <summary>
        /// The top-left corner of the first screen in desktop coordinates.
        /// </summary>
        public static (int, int) GetFirsetScreenLeftTop()
        {
            var bounds = System.Windows.Forms.Screen.AllScreens[0].Bounds;
            return (bounds.Left, bounds.Top);
        }

        public static bool IsIddInstalled()
        {
            return WithDevice(DisplayClassGuid, IddNameSuffix, (set, data) => true);
        }

        public static bool IsVirtualAudioInstalled()
        {
            return WithDevice(MediaClassGuid, VadNameSuffix, (set, data) => true);
        }

        /// <summary>
        /// Enables or disables the virtual display adapter (needs administrator rights).
        /// </summary>
        public static void EnableIdd(bool enable)
        {
            bool done = WithDevice(DisplayClassGuid, IddNameSuffix, (set, data) =>
            {
                var param = new SP_PROPCHANGE_PARAMS
                {
                    cbSize = 8,
                    InstallFunction = DifPropertyChange,
                    StateChange = enable ? DicsEnable : DicsDisable,
                    Scope = DicsFlagGlobal,
                    HwProfile = 0
                };
                return SetupDiSetClassInstallParams(set, ref data, ref param, (uint)Marshal.SizeOf<SP_PROPCHANGE_PARAMS>())
                    && SetupDiCallClassInstaller(DifPropertyChange, set, ref data);
            });
            Log.srvlog.Debug($"[EnableIdd] enable: {enable} result: {done}");
        }

        /// <summary>
        /// Sets the desktop topology to "extend" so that the virtual display gets its own area.
        /// </summary>
        public static void ExtendDisplays()
        {
            int result = SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, SdcTopologyExtend | SdcApply);
            Log.srvlog.Debug($"[ExtendDisplays] SetDisplayConfig: {result}");
        }

        /// <summary>
        /// Runs action on the first present device of the class whose name ends with suffix;
        /// false when there is none or the action fails.
        /// </summary>
        private static bool WithDevice(Guid classGuid, string suffix, Func<IntPtr, SP_DEVINFO_DATA, bool> action)
        {
            IntPtr set = SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, DigcfPresent);
            if (set == InvalidHandleValue)
            {
                return false;
            }
            try
            {
                var data = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
                for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref data); i++)
                {
                    string name = GetDeviceProperty(set, ref data, SpdrpFriendlyName) ?? GetDeviceProperty(set, ref data, SpdrpDeviceDesc);
                    if (name != null && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        return action(set, data);
                    }
                }
                return false;
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(set);
            }
        }

        private static string GetDeviceProperty(IntPtr set, ref SP_DEVINFO_DATA data, uint property)
        {
            byte[] buffer = new byte[1024];
            if (!SetupDiGetDeviceRegistryProperty(set, ref data, property, out _, buffer, (uint)buffer.Length, out uint size))
            {
                return null;
            }
            return Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0');
        }

        /// <summary>
        /// True when the soft camera's COM class is registered.
        /// </summary>
        public static bool IsSoftcamRegistered(string clsid)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey($@"CLSID\{{{clsid}}}\InprocServer32"))
            {
                return key != null;
            }
        }

        /// <summary>
        /// True when this user may listen on the HTTP server's URL: an administrator, or a URL
        /// reservation for it exists.
        /// </summary>
        public static bool IsHttpUrlReserved()
        {
            if (IsRunningAsAdministrator())
            {
                return true;
            }
            string url = $"http://+:{Config.HttpServerPort}/";
            try
            {
                var info = new ProcessStartInfo("netsh", $"http show urlacl url={url}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output.IndexOf(url, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch (Exception e)
            {
                Log.srvlog.Error($"[IsHttpUrlReserved] {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// True for a path inside the Windows folder.
        /// </summary>
        public static bool IsWindowsSystemPath(string path)
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return !string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(windows)
                && path.StartsWith(windows.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives the apps listed in Config.LocalizedNameOverrides their localized name, when that
        /// is switched on.
        /// </summary>
        public static void ApplyLocalizedNameOverrides(List<InstalledAppItem> items)
        {
            if (!Config.EnableLocalizedNameOverrides || items == null)
            {
                return;
            }
            foreach (InstalledAppItem item in items)
            {
                foreach (var (appPath, localizedName) in Config.LocalizedNameOverrides)
                {
                    if (string.Equals(item.ExecutablePath, appPath, StringComparison.OrdinalIgnoreCase))
                    {
                        item.LocalizedName = localizedName;
                    }
                }
            }
        }

        public static string FormatFileSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return $"{size:0.##} {units[unit]}";
        }

        public static ImageSource ImageSourceFromUri(Uri uri)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = uri;
            image.EndInit();
            image.Freeze();
            return image;
        }

        /// <summary>
        /// The bitmap as a frozen BitmapImage, turned by rotation degrees (0, 90, 180 or 270).
        /// </summary>
        public static BitmapImage BitmapToImageSource(Bitmap bitmap, int rotation)
        {
            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                memory.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = memory;
                image.Rotation = (Rotation)((rotation / 90) % 4);
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Copies a BGRA frame of width x height pixels from native memory.
        /// </summary>
        public static BitmapSource FromNativePointer(IntPtr pointer, int width, int height, int bytesPerPixel)
        {
            int stride = width * bytesPerPixel;
            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pointer, stride * height, stride);
        }

        #region Pairing code

        private const long CodeDigits = 10000000;
        private const int CodeLetters = 26;

        /// <summary>
        /// The IPv4 address as its pairing code: a letter, seven digits and a letter, read as one
        /// number in the mixed base 26 x 10^7 x 26 (first letter most significant). Empty when ip
        /// is not an IPv4 address.
        /// </summary>
        public static string IpToShortCode(string ip)
        {
            if (!IPAddress.TryParse(ip ?? string.Empty, out IPAddress address) || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return string.Empty;
            }
            byte[] bytes = address.GetAddressBytes();
            long value = ((long)bytes[0] << 24) | ((long)bytes[1] << 16) | ((long)bytes[2] << 8) | bytes[3];
            long last = value % CodeLetters;
            long digits = value / CodeLetters % CodeDigits;
            long first = value / CodeLetters / CodeDigits;
            return $"{(char)('A' + first)}{digits:D7}{(char)('A' + last)}";
        }

        /// <summary>
        /// The address a pairing code stands for, as the 32-bit number whose decimal text
        /// IPAddress parses; -1 when the code is not valid.
        /// </summary>
        public static long ShortCodeToLong(string code)
        {
            code = (code ?? string.Empty).Trim().ToUpperInvariant();
            if (code.Length != 9 || code[0] < 'A' || code[0] > 'Z' || code[8] < 'A' || code[8] > 'Z'
                || !long.TryParse(code.Substring(1, 7), System.Globalization.NumberStyles.None, null, out long digits))
            {
                return -1;
            }
            long value = ((code[0] - 'A') * CodeDigits + digits) * CodeLetters + (code[8] - 'A');
            return value <= uint.MaxValue ? value : -1;
        }

        /// <summary>
        /// The text a host is searched by: its name and its pairing code.
        /// </summary>
        public static string MergeNameAndParingCode(string name, string ip)
        {
            return $"{name} ({IpToShortCode(ip)})";
        }

        #endregion
    }
}
