/*
 * Collects hardware and Windows details from the registry, WMI queries, .NET environment
 * properties and kernel32 calls made through P/Invoke. RecordDeviceInfo calls the individual
 * getters and writes their results as one multi-line log entry. Most getters catch their own
 * failures and fall back to a placeholder such as "NA", an empty list or a freshly generated GUID.
 * That way a missing registry value or an unavailable WMI class does not stop the others. The
 * native architecture lookup prefers IsWow64Process2 and drops to GetNativeSystemInfo when that
 * call is missing or returns false.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using WebRtc.NET.Utils;

namespace LormeLix.Service
{
    public class SystemDeviceInfo
    {
        // https://learn.microsoft.com/en-us/windows/win32/sysinfo/image-file-machine-constants
        private const ushort IMAGE_FILE_MACHINE_AMD64 = 0x8664;
        /// <summary>
        /// Machine type codes that IsWow64Process2 returns in nativeMachine; the first switch in
        /// GetNativeOSArchitecture maps them to names.
        /// </summary>
        private const ushort IMAGE_FILE_MACHINE_ARM64 = 0xaa64;
        private const ushort IMAGE_FILE_MACHINE_I386 = 0x14c;

        /// <summary>
        /// Processor architecture codes from SYSTEM_INFO.wProcessorArchitecture. They use a
        /// numbering separate from the machine type codes above and are read only by the fallback
        /// switch.
        /// </summary>
        internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
        internal const ushort PROCESSOR_ARCHITECTURE_ARM64 = 12;
        internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;

        // CPU Architecture
        // https://learn.microsoft.com/en-us/windows/win32/api/processthreadsapi/nf-processthreadsapi-iswow64process2
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process2(
            IntPtr processHandle,
            out ushort processMachine,
            out ushort nativeMachine);

        // https://learn.microsoft.com/en-us/windows/win32/api/processthreadsapi/nf-processthreadsapi-getcurrentprocess
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        // https://learn.microsoft.com/en-us/windows/win32/api/sysinfoapi/ns-sysinfoapi-system_info
        [StructLayout(LayoutKind.Sequential)]
        internal struct SYSTEM_INFO
        {
            /// <summary>
            /// Sequential layout marshals these fields in declared order and size to match the
            /// native structure, so reordering them or changing a type misaligns every later field.
            /// The pointer-sized members are IntPtr so the layout holds in both 32- and 64-bit
            /// processes. Only wProcessorArchitecture is read here.
            /// </summary>
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        };

        // https://learn.microsoft.com/en-us/windows/win32/api/sysinfoapi/nf-sysinfoapi-getnativesysteminfo
        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(out SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// 暫時使用情境，使用log紀錄目前設備資訊
        /// Output Manufacturer, Model, Windows Version, Codenamed(release version), Windows Version Number(.Net OSVersion), OS Bit
        /// </summary>
        public static void RecordDeviceInfo()
        {
            // Each line ends with a newline except the last. The GPU names are joined with commas,
            // and an empty list leaves the GPU line blank after its label.
            string result = string.Empty;
            result += string.Format("Manufacturer: {0}\n", GetManufacturer());  // Output Manufacturer(e.g Dell)
            result += string.Format("Model:  {0}\n", GetModel());               // Output Model(e.g Dell 7010)
            result += string.Format("Windows Version:  {0}\n", GetWindowsVersion());    // Output Windows Version(e.g Windows 10)
            result += string.Format("Windows Codenamed:  {0}\n", GetWindowsCodenamed()); // Output Windows Codenamed(e.g 22H2)
            result += string.Format("Windows OS Version:  {0}\n", GetWindowsOSVersion());   // Output Windows OS Version(e.g 10.0.16299.0)
            result += string.Format("OS Bit: {0}\n", GetOSBit());      // Output OS Bit(e.g x64)
            result += string.Format("Process Architecture: {0}\n", GetProcessArchitecture());
            result += string.Format("OS Architecture: {0}\n", GetNativeOSArchitecture());
            result += string.Format("GPU: {0}", string.Join(", ", GetGpuNames()));
            Log.srvlog.Info(result);
        }

        /// <summary>
        /// Returns the UUID property of the Win32_ComputerSystemProduct WMI class, or a newly
        /// generated GUID when the query returns no rows or throws. The fallback GUID is new on
        /// every call, so it is not stable across calls or runs.
        /// </summary>
        public static string GetUUID()
        {
            string UUID = "";
            try
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct");
                using ManagementObjectCollection instances = searcher.Get();

                if (instances.Count == 0)
                {
                    Log.srvlog.Info("searcher.Get().Count is 0");
                    UUID = Guid.NewGuid().ToString();
                    Log.srvlog.Info("Create new Uid instead of UUID: " + UUID);
                }
                else
                {
                    using ManagementObjectCollection results = searcher.Get();
                    // The query is run a second time for enumeration. If several rows come back,
                    // each one overwrites UUID and the last one wins.
                    foreach (ManagementObject obj in results)
                    {
                        using (obj)
                        {
                            Log.srvlog.Info(string.Format("Find UUID: {0}", obj["UUID"]));
                            // A null UUID property makes ToString throw, which the catch answers
                            // with a random GUID.
                            UUID = obj["UUID"].ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.srvlog.Error("Can not find UUID: " + e.Message);
                UUID = Guid.NewGuid().ToString();
                Log.srvlog.Debug("Create new Uid instead of UUID: " + UUID);
            }

            return UUID;
        }

        public static string GetManufacturer()
        {
            string manufacturer = "NA";
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                // A missing BIOS key leaves key null, and a missing value returns null; both throw
                // NullReferenceException here. The catch logs it and "NA" is returned.
                manufacturer = key.GetValue("SystemManufacturer").ToString();
            }
            catch (Exception e)
            {
                Log.srvlog.Error("Exception: " + e.Message);
            }
            return manufacturer;
        }

        public static string GetModel()
        {
            string model = "NA";
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                // Same failure handling as GetManufacturer, returning "NA" on a missing key or
                // value.
                model = key.GetValue("SystemProductName").ToString();
            }
            catch (Exception e)
            {
                Log.srvlog.Error("Exception: " + e.Message);
            }
            return model;
        }

        public static string GetBuildModel()
        {
            string BuildModel = "NA";
            try
            {
                // Both getters catch their own exceptions, so this concatenation yields at least
                // "NA NA". For example, manufacturer "NA" and model "X" give "NA X".
                BuildModel = GetManufacturer() + " " + GetModel();                
            }
            catch (Exception e)
            {
                Log.srvlog.Error("Exception: " + e.Message);
            }
            return BuildModel;
        }

        public static string GetWindowsVersion()
        {
            // Build numbers:
            //  Win7    = 7601
            //  Win8    = 9200
            //  Win8.1  = 9600
            //  Win10   = 10240 - 19045
            //  Win11   = 22000 and later
            string WindowsBuildNum = System.Environment.OSVersion.Version.Build.ToString();
            int windowsBuildVersion = 0;
            windowsBuildVersion = int.Parse(WindowsBuildNum);

            if (windowsBuildVersion == 7601)
            {
                return "Windows 7";
            }
            else if (windowsBuildVersion == 9200)
            {
                return "Windows 8";
            }
            else if (windowsBuildVersion == 9600)
            {
                return "Windows 8.1";
            }
            else if (windowsBuildVersion >= 10240 && windowsBuildVersion <= 19045)
            {
                return "Windows 10";
            }
            else if (windowsBuildVersion >= 22000)
            {
                return "Windows 11";
            }
            else
            {
                return "Windows Older version";
            }
        }

        public static string GetWindowsCodenamed()
        {
            string WindowsCodenamed = "NA";
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                // DisplayVersion may be absent, in which case GetValue returns null and ToString
                // throws; the catch then leaves "NA".
                WindowsCodenamed = key.GetValue("DisplayVersion").ToString();
            }
            catch (Exception e)
            {
                Log.srvlog.Error("Exception: " + e.Message);
            }
            return WindowsCodenamed;
        }

        public static string GetWindowsOSVersion()
        {
            return System.Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// Get Windows OS bit version                
        /// </summary>
        /// <returns>OS bit</returns>
        public static string GetOSBit()
        {
            // Get OS bit version                
            if (System.Environment.Is64BitOperatingSystem)
            {
                // Reports the operating system's bitness, not the process's. Any 64-bit Windows,
                // including Arm64, is reported as "x64" here; only GetNativeOSArchitecture tells
                // Arm64 apart.
                return "x64";
            }
            else
            {
                return "x86";
            }
        }

        public static string GetProcessArchitecture()
        {
            // Describes the running process, which can differ from the OS under emulation, e.g.
            // X86 for a 32-bit process on a 64-bit system.
            return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        }

        public static List<string> GetGpuNames()
        {
            List<string> gpuNames = new List<string>();

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                {
                    // Each result object is disposed after reading, and controllers with a null or
                    // empty Name are skipped. Any WMI failure still returns the names gathered so
                    // far.
                    foreach (var obj in searcher.Get())
                    {
                        using (obj)
                        {
                            string name = obj["Name"]?.ToString();
                            if (!string.IsNullOrEmpty(name))
                            {
                                gpuNames.Add(name);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.srvlog.Error("GetGpuNames Exception: " + e.Message);
            }

            return gpuNames;
        }

        public static string GetNativeOSArchitecture()
        {
            try
            {                
                // First attempt with IsWow64Process2, which older Windows versions do not provide.
                IntPtr processHandle = GetCurrentProcess();
                ushort nativeMachine; ushort processMachine;
                // IsWow64Process2 reports the host's native machine even for an emulated process.
                // If the call returns false, the code falls through to the fallback below.
                if (IsWow64Process2(processHandle, out processMachine, out nativeMachine))
                {
                    switch (nativeMachine)
                    {
                        case IMAGE_FILE_MACHINE_AMD64: return "X64";
                        case IMAGE_FILE_MACHINE_ARM64: return "Arm64";
                        case IMAGE_FILE_MACHINE_I386 : return "X86";
                        // Machine types other than the three named constants map to "Unknown"
                        // rather than going to the fallback.
                        default:                       return "Unknown";
                    }
                }
            }
            catch (DllNotFoundException)
            {
                // Both catches cover Windows versions whose kernel32 lacks the function. Other
                // exceptions are not caught and propagate to the caller.
                Log.srvlog.Debug("IsWow64Process2 DllNotFoundException");
            }
            catch (EntryPointNotFoundException)
            {
                Log.srvlog.Debug("IsWow64Process2 EntryPointNotFoundException");
            }

            // Fallback. GetNativeSystemInfo does not work this way for emulation.
            GetNativeSystemInfo(out var systemInfo);
            // Notes: While PROCESSOR_ARCHITECTURE_AMD64 is unique, PROCESSOR_ARCHITECTURE_INTEL
            // is overloaded for both x64 and *x86*, so it's a false-positive
            // arm64 process emulates x64 and x86, while x64 emulates x86
            switch (systemInfo.wProcessorArchitecture)
            {
                // Reached only when IsWow64Process2 is missing or returned false; unmatched codes
                // give "Unknown".
                case PROCESSOR_ARCHITECTURE_AMD64: return "X64";
                case PROCESSOR_ARCHITECTURE_ARM64: return "Arm64";
                case PROCESSOR_ARCHITECTURE_INTEL: return "X86";
                default                          : return "Unknown";
            }
        }
    }
}
