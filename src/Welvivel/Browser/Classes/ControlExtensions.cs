/*
 * Runs an action on a control's UI thread. It runs directly when already on that thread, and is
 * otherwise queued with BeginInvoke without waiting. Nothing runs for a disposed control or one
 * without a handle.
 */
using System;
using System.Windows.Forms;

namespace Welvivel.Browser.Classes {
    static class ControlExtensions {
        public static void InvokeOnUiThreadIfRequired(this Control control, Action action) {
            if (control.Disposing || control.IsDisposed || !control.IsHandleCreated) {
                return;
            }
            if (control.InvokeRequired) {
                control.BeginInvoke((Action)(() => {
                    // Checked again because the control can be disposed between queuing and
                    // running.
                    if (control.Disposing || control.IsDisposed || !control.IsHandleCreated) {
                        return;
                    }
                    action();
                }));
            }
            else {
                action();
            }
        }
    }
}
