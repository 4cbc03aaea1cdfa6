using Microsoft.Win32;
using NLog;
using System;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// Runs the program when the user signs in to Windows, through the current user's Run key.
    /// </summary>
    public static class StartupManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static void AddApplicationToStartup(string appName, string executablePath)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    key?.SetValue(appName, $"\"{executablePath}\"");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to add {appName} to startup");
            }
        }

        public static void RemoveApplicationFromStartup(string appName)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
                {
                    if (key?.GetValue(appName) != null)
                    {
                        key.DeleteValue(appName);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to remove {appName} from startup");
            }
        }
    }
}
