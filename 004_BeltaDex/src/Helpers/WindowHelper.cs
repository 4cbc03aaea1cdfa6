using System;

namespace BeltaDex.Helpers
{
    public static class WindowHelper
    {
        /// <summary>
        /// True on Windows NT 6.1 (Windows 7) and older; false on any other OS.
        /// </summary>
        public static bool IsWindows7OrBelow()
        {
            var os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version < new Version(6, 2);
        }
    }
}
