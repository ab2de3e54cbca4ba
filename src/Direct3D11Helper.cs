using System;
using System.Runtime.InteropServices;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace LormeLix
{
    /// <summary>
    /// Moves Direct3D 11 objects between SharpDX and the WinRT types that Windows.Graphics.Capture
    /// takes: a WinRT IDirect3DDevice over a SharpDX device, and SharpDX objects over the WinRT
    /// device and the surfaces of captured frames.
    /// </summary>
    public static class Direct3D11Helper
    {
        private static Guid ID3D11Device = new Guid("db6f6ddb-ac77-4e88-8253-819df9bbf140");
        private static Guid ID3D11Texture2D = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

        [ComImport]
        [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComVisible(true)]
        private interface IDirect3DDxgiInterfaceAccess
        {
            IntPtr GetInterface([In] ref Guid iid);
        }

        [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern uint CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

        /// <summary>
        /// A hardware device with BGRA support, which the B8G8R8A8 frame pool needs.
        /// </summary>
        public static IDirect3DDevice CreateDevice()
        {
            using (var d3dDevice = new SharpDX.Direct3D11.Device(SharpDX.Direct3D.DriverType.Hardware, SharpDX.Direct3D11.DeviceCreationFlags.BgraSupport))
            {
                return CreateDirect3DDeviceFromSharpDXDevice(d3dDevice);
            }
        }

        /// <summary>
        /// The WinRT device holds its own reference to the DXGI device, so the SharpDX device may be
        /// disposed afterwards. Returns null when the conversion fails.
        /// </summary>
        public static IDirect3DDevice CreateDirect3DDeviceFromSharpDXDevice(SharpDX.Direct3D11.Device d3dDevice)
        {
            IDirect3DDevice device = null;
            using (var dxgiDevice = d3dDevice.QueryInterface<SharpDX.DXGI.Device>())
            {
                uint hr = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out IntPtr pUnknown);
                if (hr == 0)
                {
                    device = MarshalInterface<IDirect3DDevice>.FromAbi(pUnknown);
                    Marshal.Release(pUnknown);
                }
            }
            return device;
        }

        public static SharpDX.Direct3D11.Device CreateSharpDXDevice(IDirect3DDevice device)
        {
            var access = device.As<IDirect3DDxgiInterfaceAccess>();
            IntPtr d3dPointer = access.GetInterface(ref ID3D11Device);
            return new SharpDX.Direct3D11.Device(d3dPointer);
        }

        public static SharpDX.Direct3D11.Texture2D CreateSharpDXTexture2D(IDirect3DSurface surface)
        {
            var access = surface.As<IDirect3DDxgiInterfaceAccess>();
            IntPtr d3dPointer = access.GetInterface(ref ID3D11Texture2D);
            return new SharpDX.Direct3D11.Texture2D(d3dPointer);
        }
    }
}
