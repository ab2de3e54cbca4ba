// Stands in for SoftcamAPI, the import class over the softcam virtual camera DLL (a DirectShow
// camera that other programs see), which no registry serves. This is a plain stand-in device: it
// keeps each camera's format and the last frame sent to it, and no other program sees it.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

namespace LormeLix
{
    public static class SoftcamAPI
    {
        private sealed class Camera
        {
            public int Width;
            public int Height;
            public float Framerate;
            public byte[] Frame;
        }

        private static readonly ConcurrentDictionary<IntPtr, Camera> _cameras = new ConcurrentDictionary<IntPtr, Camera>();
        private static long _lastHandle;

        /// <summary>
        /// Makes a camera of the given size and frame rate; frames are 24-bit B,G,R rows with no
        /// padding. Returns zero when the size is not positive.
        /// </summary>
        public static IntPtr scCreateCamera(int width, int height, float framerate)
        {
            if (width <= 0 || height <= 0)
            {
                return IntPtr.Zero;
            }
            var handle = new IntPtr(Interlocked.Increment(ref _lastHandle));
            _cameras[handle] = new Camera { Width = width, Height = height, Framerate = framerate, Frame = new byte[width * height * 3] };
            return handle;
        }

        /// <summary>
        /// Copies one frame of the camera's size from image. An unknown camera is ignored.
        /// </summary>
        public static void scSendFrame(IntPtr camera, IntPtr image)
        {
            if (image != IntPtr.Zero && _cameras.TryGetValue(camera, out Camera cam))
            {
                lock (cam)
                {
                    Marshal.Copy(image, cam.Frame, 0, cam.Frame.Length);
                }
            }
        }

        /// <summary>
        /// Removes the camera; an unknown or zero handle is ignored.
        /// </summary>
        public static void scDeleteCamera(IntPtr camera)
        {
            _cameras.TryRemove(camera, out _);
        }
    }
}
