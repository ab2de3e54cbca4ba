// Stands in for CoreAudioApi's PolicyConfigClient and ERole: sets the default audio endpoint for a
// role through Windows' IPolicyConfig COM interface (Windows only).
using System;
using System.Runtime.InteropServices;

namespace CoreAudioApi
{
    /// <summary>
    /// The device roles of mmdeviceapi.h's ERole.
    /// </summary>
    public enum ERole
    {
        eConsole = 0,
        eMultimedia = 1,
        eCommunications = 2
    }

    public class PolicyConfigClient
    {
        private readonly IPolicyConfig _policyConfig;

        public PolicyConfigClient()
        {
            _policyConfig = (IPolicyConfig)new CPolicyConfigClient();
        }

        /// <summary>
        /// Makes the endpoint with this MMDevice ID the default one for the role.
        /// </summary>
        public void SetDefaultEndpoint(string deviceId, ERole role)
        {
            Marshal.ThrowExceptionForHR(_policyConfig.SetDefaultEndpoint(deviceId, role));
        }

        [ComImport]
        [Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
        private class CPolicyConfigClient
        {
        }

        /// <summary>
        /// IPolicyConfig as Windows 7 and later have it. Only SetDefaultEndpoint is called; the
        /// methods before it are declared so that it sits at its place in the vtable.
        /// </summary>
        [ComImport]
        [Guid("f8679f50-850a-41cf-9c72-430f290290c8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPolicyConfig
        {
            [PreserveSig]
            int GetMixFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, out IntPtr format);

            [PreserveSig]
            int GetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int isDefault, out IntPtr format);

            [PreserveSig]
            int ResetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId);

            [PreserveSig]
            int SetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr endpointFormat, IntPtr mixFormat);

            [PreserveSig]
            int GetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int isDefault, out long defaultPeriod, out long minimumPeriod);

            [PreserveSig]
            int SetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, ref long period);

            [PreserveSig]
            int GetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr mode);

            [PreserveSig]
            int SetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr mode);

            [PreserveSig]
            int GetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr key, IntPtr value);

            [PreserveSig]
            int SetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr key, IntPtr value);

            [PreserveSig]
            int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, ERole role);
        }
    }
}
