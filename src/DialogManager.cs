/*
 * Keeps one tracked dialog at a time. Registering a window closes the previous one, tags the new
 * one with its Type and makes it topmost once its content has rendered.
 */
using System.Windows;

namespace LormeLix {
    public static class DialogManager {
        public enum Type {
            Password,
            WaitCast,
            WaitControl,
            Floating,
            Others,
        }

        public static void Register(Window dialog, Type type = Type.Others) {
            Dialog.Close();

            Dialog = dialog;
            Dialog.ContentRendered += (object o, System.EventArgs e) => {
                Dialog.Topmost = true;
            };
            Dialog.Closed += (object o, System.EventArgs e) => {
                // When the window closes, its tag falls back to Others, so it no longer reports
                // its type.
                Dialog.Tag = Type.Others;
            };
            Dialog.Tag = type;
        }

        /// <summary>
        /// Starts as an unshown placeholder, so the first Register has a window to close.
        /// </summary>
        public static Window Dialog { private set; get; } = new Window { Tag = Type.Others };
    }
}
