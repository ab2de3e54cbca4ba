using System;
using System.Runtime.InteropServices;
using LitJson;
using WebRtc.NET.Utils;

namespace LormeLix
{
    /// <summary>
    /// Plays a receiver's touch ({"x","y","action":"down|move|up"}, in screen pixels) as the left
    /// mouse button on this PC, so that the annotation canvas and its toolbar, which follow the
    /// mouse, can be drawn on and pressed from the receiver.
    /// </summary>
    public class TouchParser
    {
        private const int SM_XVIRTUALSCREEN = 76;
        private const int SM_YVIRTUALSCREEN = 77;
        private const int SM_CXVIRTUALSCREEN = 78;
        private const int SM_CYVIRTUALSCREEN = 79;

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        public void Parse(JsonData msgJson)
        {
            int x = (int)msgJson["x"];
            int y = (int)msgJson["y"];
            string action = msgJson[JsonConfig.LabelAction].ToString();

            uint flags = InputNative.MOUSEEVENTF_MOVE | InputNative.MOUSEEVENTF_ABSOLUTE | InputNative.MOUSEEVENTF_VIRTUALDESK;
            if (action == JsonConfig.ActionDown)
            {
                flags |= InputNative.MOUSEEVENTF_LEFTDOWN;
            }
            else if (action == JsonConfig.ActionUp)
            {
                flags |= InputNative.MOUSEEVENTF_LEFTUP;
            }

            // Absolute positions run from 0 to 65535 across the whole virtual screen.
            int left = GetSystemMetrics(SM_XVIRTUALSCREEN);
            int top = GetSystemMetrics(SM_YVIRTUALSCREEN);
            int width = Math.Max(GetSystemMetrics(SM_CXVIRTUALSCREEN) - 1, 1);
            int height = Math.Max(GetSystemMetrics(SM_CYVIRTUALSCREEN) - 1, 1);

            var input = new InputNative.INPUT
            {
                type = InputNative.INPUT_MOUSE,
                u = new InputNative.InputUnion
                {
                    mi = new InputNative.MOUSEINPUT
                    {
                        dx = (int)((x - left) * 65535L / width),
                        dy = (int)((y - top) * 65535L / height),
                        dwFlags = flags
                    }
                }
            };
            if (InputNative.Send(new[] { input }) == 0)
            {
                Log.srvlog.Debug($"[TouchParser.Parse] SendInput failed for {action} at {x},{y}");
            }
        }
    }
}
