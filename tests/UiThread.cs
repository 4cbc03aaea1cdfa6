using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Tests
{
    /// <summary>
    /// The test run's one UI thread, as Program.Main's thread is the program's. Mono's WindowsFormsSynchronizationContext
    /// posts every callback to the thread that made the first control of the process, so that thread is made here, before
    /// any test runs, and keeps its message loop for the whole run; the windows the tests show run on it.
    /// </summary>
    public static class UiThread
    {
        private static Control _invoker;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    _invoker = new Control();
                    _invoker.CreateControl();
                }
                catch (Exception) { return; } // no display: the tests without windows still run
                finally { ready.Set(); }
                Application.Run();
            }) { IsBackground = true, Name = "UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait(TimeSpan.FromSeconds(30));
        }

        public static T Invoke<T>(Func<T> f) => (T)_invoker.Invoke(f);

        public static void Post(Action a) => _invoker.BeginInvoke(a);

        /// <summary>
        /// Closes the program's windows as a system shutdown closes them (the main window stops its background work and
        /// leaves the process-wide events) and frees them, as Mono's Application.ExitThread does; the UI thread stays.
        /// </summary>
        public static void CloseWindows() => Invoke(() =>
        {
            var closing = typeof(Form).GetMethod("OnFormClosing", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form is BeltaDex.MainForm)
                    closing.Invoke(form, new object[] { new FormClosingEventArgs(CloseReason.WindowsShutDown, false) });
                form.Dispose();
            }
            return 0;
        });
    }
}
