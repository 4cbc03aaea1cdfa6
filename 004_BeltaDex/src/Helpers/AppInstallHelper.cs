/*
 * Manages a first-run marker file, install.flag, in the application's base directory: whether it
 * exists and the short text state written into it. Every public method catches its own errors, so
 * callers never see an exception. Failures are logged and become a fallback return of false or
 * null, or simply end the call.
 */
using NLog;
using System;
using System.IO;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// first-run flag 파일(install.flag)의 경로·존재·상태를 관리하는 유틸 클래스.
    /// </summary>
    public static class AppInstallHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private static string GetFlagPath()
        {
            try
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install.flag");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while getting path to the first-run flag file.");
                // Rethrown so that each public caller's own catch decides the fallback.
                throw;
            }
        }

        public static void CreateFlag()
        {
            // Flags created this way hold the literal text installed, which GetFlagState then
            // returns.
            WriteFlag("installed");
        }

        public static void DeleteFlag()
        {
            try
            {
                string path = GetFlagPath();
                // Deleting a flag that doesn't exist does nothing and logs nothing.
                if (File.Exists(path))
                {
                    File.Delete(path);

                    logger.Info("First-run flag file deleted from: {0}", path);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to delete the first-run flag file.");
            }
        }

        public static bool FlagExists()
        {
            try
            {
                string path = GetFlagPath();
                bool exists = File.Exists(path);

                logger.Debug("Checked for first-run flag file: exists = {0}", exists);
                return exists;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to check existence of the first-run flag file.");
                // An error reads the same as an absent flag, so callers cannot tell the two apart.
                return false;
            }
        }

        /// <summary>
        /// 플래그 파일에 기록된 상태 조회
        /// </summary>
        /// <returns></returns>
        public static string GetFlagState()
        {
            try
            {
                string path = GetFlagPath();
                if (!File.Exists(path))
                {
                    return null;
                }

                // The text is trimmed, so surrounding whitespace or a trailing newline doesn't
                // change the state; null means absent or unreadable.
                return File.ReadAllText(path)?.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 플래그 파일에 상태 기록
        /// </summary>
        /// <param name="state"></param>
        public static void WriteFlag(string state)
        {
            try
            {
                string path = GetFlagPath();
                // Makes sure the directory exists before writing; WriteAllText then replaces any
                // previous state entirely.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, state);

                logger.Info("Flag updated to '{State}' at {Path}", state, path);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to write flag file.");
            }
        }
    }
}
