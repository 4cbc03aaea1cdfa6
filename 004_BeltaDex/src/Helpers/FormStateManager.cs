using System;
using System.Windows.Forms;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// This is a single process-wide holder of one window state. Lazy's default mode creates the
    /// instance exactly once, even on concurrent first access.
    /// </summary>
    public class FormStateManager
    {
        // Singleton pattern with lazy initialization
        private static readonly Lazy<FormStateManager> instance = 
            new Lazy<FormStateManager>(() => new FormStateManager());

        private FormWindowState _windowState;

        // Make constructor private to enforce Singleton pattern
        private FormStateManager()
        {
            // The state starts as Normal until someone records another one.
            _windowState = FormWindowState.Normal;
        }

        // Singleton instance property
        public static FormStateManager Instance
        {
            get { return instance.Value; }
        }

        // Property to get and set the window state
        public FormWindowState WindowState
        {
            get { return _windowState; }
            set { _windowState = value; }
        }

        // Method to update the window state
        public void UpdateWindowState(FormWindowState newState)
        {
            // This has the same effect as the WindowState setter.
            _windowState = newState;
        }

    }
}
