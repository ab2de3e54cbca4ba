// Stands in for the Managed Wifi API's Wlan class: the wlanapi.dll entry points and structures
// that WlanClient uses to scan and read the BSS list (Windows only).
using System;
using System.Runtime.InteropServices;

namespace NativeWifi
{
    public static class Wlan
    {
        internal const uint ClientVersion = 2;

        internal enum Dot11BssType
        {
            Infrastructure = 1,
            Independent = 2,
            Any = 3
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Dot11Ssid
        {
            public uint SSIDLength;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] SSID;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WlanRateSet
        {
            public uint rateSetLength;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 126)]
            public ushort[] rateSet;
        }

        /// <summary>
        /// WLAN_BSS_ENTRY: one basic service set (access point) seen by the last scan.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WlanBssEntry
        {
            public Dot11Ssid dot11Ssid;
            public uint phyId;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] dot11Bssid;

            public int dot11BssType;
            public int dot11BssPhyType;
            public int rssi;
            public uint linkQuality;

            [MarshalAs(UnmanagedType.U1)]
            public bool inRegDomain;

            public ushort beaconPeriod;
            public ulong timestamp;
            public ulong hostTimestamp;
            public ushort capabilityInformation;
            public uint chCenterFrequency;
            public WlanRateSet wlanRateSet;
            public uint ieOffset;
            public uint ieSize;
        }

        /// <summary>
        /// WLAN_INTERFACE_INFO: one wireless adapter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WlanInterfaceInfo
        {
            public Guid interfaceGuid;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string interfaceDescription;

            public int isState;
        }

        [DllImport("wlanapi.dll")]
        internal static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanScan(IntPtr clientHandle, [In] ref Guid interfaceGuid, IntPtr dot11Ssid, IntPtr ieData, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanGetNetworkBssList(IntPtr clientHandle, [In] ref Guid interfaceGuid, IntPtr dot11Ssid, Dot11BssType dot11BssType, [MarshalAs(UnmanagedType.Bool)] bool securityEnabled, IntPtr reserved, out IntPtr wlanBssList);

        [DllImport("wlanapi.dll")]
        internal static extern void WlanFreeMemory(IntPtr memory);

        /// <summary>
        /// Turns a non-zero wlanapi return code into the matching Win32Exception.
        /// </summary>
        internal static void ThrowIfFailed(int result)
        {
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }
        }
    }
}
