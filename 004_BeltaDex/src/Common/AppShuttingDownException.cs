using System;

namespace BeltaDex.Common
{
    /// <summary>
    /// Thrown when a service is asked for after the program started shutting down; callers treat
    /// it as a normal end of their work.
    /// </summary>
    public class AppShuttingDownException : InvalidOperationException
    {
        public AppShuttingDownException()
            : base("The application is shutting down.")
        {
        }
    }
}
