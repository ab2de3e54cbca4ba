/*
 * Immutable snapshot of one top-level window: handle, class name, title, visibility and bounds.
 */
using System;
using Windows.Foundation;
using WebRtc.NET.Utils;

namespace LormeLix
{
    public readonly struct WindowInfo
    {
        public WindowInfo(nint hWnd, string className, string title, bool isVisible, Util.Rect bounds)
        {
            this.Hwnd = hWnd;
            this.ClassName = className;
            this.Title = title;
            this.IsVisible = isVisible;
            this.Bounds = bounds;
        }

        public nint Hwnd { get; }

        public string ClassName { get; }

        public string Title { get; }

        public bool IsVisible { get; }

        public Util.Rect Bounds { get; }

        /// <summary>
        /// True only when both Left and Top equal the -32000 coordinate; no other position counts.
        /// </summary>
        public bool IsMinimized => Bounds.Left == -32000 && Bounds.Top == -32000;
    }
}
