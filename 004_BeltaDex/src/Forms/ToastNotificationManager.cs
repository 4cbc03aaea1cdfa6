using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NLog;

namespace BeltaDex
{
    /// <summary>
    /// Shows toast notifications from any thread. Each toast is created on the UI thread of an open
    /// window (or, before any window is open, on a thread of its own) and stacked upward from the
    /// bottom-right corner of the screen; a closed toast leaves the stack, which then closes up.
    /// </summary>
    public static class ToastNotificationManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly List<ToastNotification> notifications = new List<ToastNotification>();
        private static readonly object sync = new object();
        private const int Margin = 10;

        public static void ShowError(string message, int duration = 3000) =>
            Show(message, ToastNotification.NotificationType.Error, duration, null);

        public static void ShowWarning(string message, int duration = 3000) =>
            Show(message, ToastNotification.NotificationType.Warning, duration, null);

        public static void ShowInfo(string message, int duration = 3000) =>
            Show(message, ToastNotification.NotificationType.Info, duration, null);

        /// <summary>An info toast that opens launchUrl in the browser when clicked.</summary>
        public static void ShowInfo(string message, Uri launchUrl, int duration = 3000) =>
            Show(message, ToastNotification.NotificationType.Info, duration, launchUrl);

        public static void ShowPrint(string message, int duration = 3000) =>
            Show(message, ToastNotification.NotificationType.Print, duration, null);

        /// <summary>Takes a closed toast out of the stack and moves the others down.</summary>
        public static void RemoveNotification(ToastNotification notification)
        {
            lock (sync)
            {
                if (!notifications.Remove(notification)) return;
            }
            Restack();
        }

        private static void Show(string message, ToastNotification.NotificationType type, int duration, Uri launchUrl)
        {
            try
            {
                var host = FindHostForm();
                if (host == null)
                {
                    // No window runs a message loop yet: the toast gets a thread and loop of its own.
                    var thread = new Thread(() => Application.Run(Create(message, type, duration, launchUrl)));
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.IsBackground = true;
                    thread.Start();
                }
                else if (host.InvokeRequired)
                {
                    host.BeginInvoke(new Action(() => Create(message, type, duration, launchUrl).Show()));
                }
                else
                {
                    Create(message, type, duration, launchUrl).Show();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to show toast notification: " + message);
            }
        }

        private static ToastNotification Create(string message, ToastNotification.NotificationType type, int duration, Uri launchUrl)
        {
            var toast = new ToastNotification(message, type, duration, launchUrl);
            lock (sync)
            {
                notifications.Add(toast);
            }
            toast.Shown += (s, e) => toast.StartAutoCloseTimer();
            Restack();
            return toast;
        }

        /// <summary>
        /// A window whose thread keeps running for the life of the program. The splash screen and
        /// toasts are left out, because their threads end when they close.
        /// </summary>
        private static Form FindHostForm()
        {
            try
            {
                return Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f =>
                    !(f is ToastNotification) && !(f is SplashForm) && f.IsHandleCreated && !f.IsDisposed);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>Places the toasts the user has not moved, newest at the top of the stack.</summary>
        private static void Restack()
        {
            List<ToastNotification> snapshot;
            lock (sync)
            {
                snapshot = notifications.ToList();
            }

            var area = Screen.PrimaryScreen.WorkingArea;
            int bottom = area.Bottom - Margin;
            foreach (var toast in snapshot)
            {
                if (toast.IsDisposed || toast.IsManuallyMoved || toast.IsPinned)
                {
                    continue;
                }
                var location = new Point(area.Right - toast.Width - Margin, bottom - toast.Height);
                bottom -= toast.Height + Margin;

                if (toast.IsHandleCreated && toast.InvokeRequired)
                {
                    toast.BeginInvoke(new Action(() => { if (!toast.IsDisposed) toast.Location = location; }));
                }
                else
                {
                    toast.Location = location;
                }
            }
        }
    }
}
