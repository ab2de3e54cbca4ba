using System.Collections.Generic;
using System.Linq;
using LitJson;
using WebRtc.NET.Utils;

namespace LormeLix
{
    /// <summary>
    /// Turns a receiver's keyboard message ({"type":"keyboard","action":"VK_CONTROL_C"}) into key
    /// presses on this PC: the name is looked up in KeyCodeConfig, and a held modifier is pressed
    /// around the key.
    /// </summary>
    public class KeyParser
    {
        /// <summary>
        /// Keys that Windows reports with the extended-key flag; without it some programs read
        /// the arrows and the navigation keys as their numeric-keypad twins.
        /// </summary>
        private static readonly HashSet<int> ExtendedKeys = new HashSet<int>
        {
            33, 34, 35, 36, 37, 38, 39, 40, 44, 45, 46, 91, 92, 93, 111, 144, 163, 165
        };

        private readonly KeyCodeConfig _keyCodeConfig;

        public KeyParser(KeyCodeConfig keyCodeConfig)
        {
            _keyCodeConfig = keyCodeConfig;
        }

        public void ParseKeyCode(JsonData msgJson)
        {
            var sequence = GetKeySequence(msgJson);
            if (sequence.Count == 0)
            {
                return;
            }

            var inputs = sequence.Select(k => new InputNative.INPUT
            {
                type = InputNative.INPUT_KEYBOARD,
                u = new InputNative.InputUnion
                {
                    ki = new InputNative.KEYBDINPUT
                    {
                        wVk = (ushort)k.key,
                        dwFlags = (k.keyUp ? InputNative.KEYEVENTF_KEYUP : 0) | (ExtendedKeys.Contains(k.key) ? InputNative.KEYEVENTF_EXTENDEDKEY : 0)
                    }
                }
            }).ToArray();
            uint sent = InputNative.Send(inputs);
            Log.srvlog.Debug($"[ParseKeyCode] {msgJson[JsonConfig.LabelAction]} sent {sent}/{inputs.Length}");
        }

        /// <summary>
        /// The virtual keys to press (keyUp false) and release (keyUp true), in order. Empty when
        /// the message names no known key.
        /// </summary>
        public List<(int key, bool keyUp)> GetKeySequence(JsonData msgJson)
        {
            var sequence = new List<(int key, bool keyUp)>();
            string name = msgJson.ContainsKey(JsonConfig.LabelAction) ? msgJson[JsonConfig.LabelAction]?.ToString() : null;
            if (string.IsNullOrEmpty(name) || !_keyCodeConfig.KeyMapping.TryGetValue(name, out var mapping))
            {
                Log.srvlog.Warn($"[ParseKeyCode] unknown key: {name}");
                return sequence;
            }

            if (mapping.modifier != 0)
            {
                sequence.Add((mapping.modifier, false));
            }
            sequence.Add((mapping.key, false));
            sequence.Add((mapping.key, true));
            if (mapping.modifier != 0)
            {
                sequence.Add((mapping.modifier, true));
            }
            return sequence;
        }
    }
}
