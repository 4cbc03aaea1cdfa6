using System;
using System.Windows.Forms;

namespace BeltaDex.Helpers
{
    public static class ControlExtensions
    {
        /// <summary>
        /// BeginInvoke that drops the action when the control has no live handle, or is disposed
        /// between the check and the call.
        /// </summary>
        public static void SafeBeginInvoke(this Control control, Action action)
        {
            if (control == null || control.IsDisposed || control.Disposing || !control.IsHandleCreated)
                return;

            try
            {
                control.BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
