// Stands in for the Managed Wifi API's WlanClient: a wlanapi.dll client handle and its wireless
// interfaces, each of which can request a scan and read the BSS list (Windows only).
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace NativeWifi
{
    public class WlanClient
    {
        private readonly IntPtr _clientHandle;

        public WlanClient()
        {
            Wlan.ThrowIfFailed(Wlan.WlanOpenHandle(Wlan.ClientVersion, IntPtr.Zero, out _, out _clientHandle));
        }

        ~WlanClient()
        {
            if (_clientHandle != IntPtr.Zero)
            {
                Wlan.WlanCloseHandle(_clientHandle, IntPtr.Zero);
            }
        }

        /// <summary>
        /// The wireless interfaces present now (WLAN_INTERFACE_INFO_LIST: two DWORDs, then the
        /// entries).
        /// </summary>
        public WlanInterface[] Interfaces
        {
            get
            {
                Wlan.ThrowIfFailed(Wlan.WlanEnumInterfaces(_clientHandle, IntPtr.Zero, out IntPtr list));
                try
                {
                    int count = Marshal.ReadInt32(list);
                    int size = Marshal.SizeOf<Wlan.WlanInterfaceInfo>();
                    var interfaces = new WlanInterface[count];
                    for (int i = 0; i < count; i++)
                    {
                        var info = Marshal.PtrToStructure<Wlan.WlanInterfaceInfo>(list + 8 + i * size);
                        interfaces[i] = new WlanInterface(this, info.interfaceGuid);
                    }
                    return interfaces;
                }
                finally
                {
                    Wlan.WlanFreeMemory(list);
                }
            }
        }

        public class WlanInterface
        {
            private readonly WlanClient _client;
            private Guid _interfaceGuid;

            internal WlanInterface(WlanClient client, Guid interfaceGuid)
            {
                _client = client;
                _interfaceGuid = interfaceGuid;
            }

            /// <summary>
            /// The adapter's connection name, as the network settings show it.
            /// </summary>
            public string InterfaceName
            {
                get
                {
                    string id = _interfaceGuid.ToString("B");
                    NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase));
                    return adapter != null ? adapter.Name : id;
                }
            }

            /// <summary>
            /// Asks the adapter to scan; the scan finishes in the background.
            /// </summary>
            public void Scan()
            {
                Wlan.ThrowIfFailed(Wlan.WlanScan(_client._clientHandle, ref _interfaceGuid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            }

            /// <summary>
            /// The access points of every kind from the adapter's last scan (WLAN_BSS_LIST: total
            /// size and count as two DWORDs, then the entries).
            /// </summary>
            public Wlan.WlanBssEntry[] GetNetworkBssList()
            {
                Wlan.ThrowIfFailed(Wlan.WlanGetNetworkBssList(_client._clientHandle, ref _interfaceGuid, IntPtr.Zero, Wlan.Dot11BssType.Any, false, IntPtr.Zero, out IntPtr list));
                try
                {
                    int count = Marshal.ReadInt32(list, 4);
                    int size = Marshal.SizeOf<Wlan.WlanBssEntry>();
                    var entries = new Wlan.WlanBssEntry[count];
                    for (int i = 0; i < count; i++)
                    {
                        entries[i] = Marshal.PtrToStructure<Wlan.WlanBssEntry>(list + 8 + i * size);
                    }
                    return entries;
                }
                finally
                {
                    Wlan.WlanFreeMemory(list);
                }
            }
        }
    }
}
