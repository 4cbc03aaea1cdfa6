/*
 * Checks whether a specific font is available on Windows, first among the installed font families
 * and then in the machine and user font registry keys. On request it downloads an installer from a
 * configured URL and runs it with elevation. The installer is saved under a configured file name
 * in the temp folder, run through the shell with the runas verb, and awaited off the calling
 * thread. On exit code 0 the user is told, and the application restarts itself. The downloaded
 * file is deleted in a finally block whatever the outcome. Errors are logged and rethrown, except
 * a declined elevation prompt or a nonzero exit code, which only show a message.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.ComponentModel;
using NLog;
using BeltaDex.Properties;
using System.Windows.Forms;

namespace BeltaDex.Helpers
{
    public static class FontHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Both values are read from application settings once, when the class is first used, so
        /// later changes to the settings do not affect them.
        /// </summary>
        private static readonly string FONT_DOWNLOAD_URL = Settings.Default.FontDownloadUrl;
        private static readonly string TEMP_INSTALLER_NAME = Settings.Default.FontTemplateInstallerName;
        
        /// <summary>
        /// Check if Font is installed on the system
        /// </summary>
        /// <returns>True if Font is installed, false otherwise</returns>
        public static bool IsFontInstalled()
        {
            // Returns true as soon as either check finds the font. Any unexpected exception is
            // logged and treated as not installed, so a caller may offer an install even when the
            // font exists.
            try
            {
                logger.Info("Checking if Nanum Barun Gothic font is installed");

                using (var installedFonts = new System.Drawing.Text.InstalledFontCollection())
                {
                    var fontFamilies = installedFonts.Families;
                    // Matching is by substring on the family name, so any family whose name
                    // contains one of the three spellings counts as installed.
                    if (fontFamilies.Any(f => f.Name.Contains("NanumBarunGothic") || 
                                              f.Name.Contains("나눔바른고딕") || 
                                              f.Name.Contains("Nanum Barun Gothic")))
                    {
                        // The count logged covers all installed families, not just the matching
                        // ones.
                        logger.Info($"Found {fontFamilies.Length} font families installed");
                        return true;
                    }
                    else
                    {
                        logger.Info("Font NOT found via InstalledFontCollection");
                    }
                }
                
                // Check for font registry entries
                logger.Info("Checking Windows Registry...");
                // Reached only when no family name matched; the registry lookup can still find the
                // font by a value name.
                if (CheckFontInRegistry())
                {
                    logger.Info("Nanum Barun Gothic font found in Windows Registry");
                    return true;
                }
                else
                {
                    logger.Info("Font NOT found in Registry");
                }
                
                logger.Info("Font not found on system");
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error checking for Font installation");
                return false; // Assume not installed if we can't determine
            }
        }
        
        /// <summary>
        /// Check Windows Registry for Nanum Barun Gothic font entries
        /// </summary>
        private static bool CheckFontInRegistry()
        {
            // Searches value names, not the file names they point to, under the Fonts key of the
            // machine hive and then the user hive. A permission error on one hive is logged as a
            // warning and does not stop the check of the other.
            try
            {
                // Check HKEY_LOCAL_MACHINE first (system-wide fonts)
                try
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"))
                    {
                        // A missing key is not an error; the search just moves on.
                        if (key != null)
                        {
                            foreach (string valueName in key.GetValueNames())
                            {
                                if (valueName.Contains("NanumBarunGothic") || 
                                    valueName.Contains("나눔바른고딕") || 
                                    valueName.Contains("Nanum Barun Gothic"))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                catch (System.Security.SecurityException ex)
                {
                    logger.Warn(ex, "Cannot access HKEY_LOCAL_MACHINE registry - insufficient permissions");
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Warn(ex, "Unauthorized access to HKEY_LOCAL_MACHINE registry");
                }
                
                // Also check HKEY_CURRENT_USER (user-specific fonts)
                try
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"))
                    {
                        if (key != null)
                        {
                            foreach (string valueName in key.GetValueNames())
                            {
                                if (valueName.Contains("NanumBarunGothic") || 
                                    valueName.Contains("나눔바른고딕") || 
                                    valueName.Contains("Nanum Barun Gothic"))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                catch (System.Security.SecurityException ex)
                {
                    logger.Warn(ex, "Cannot access HKEY_CURRENT_USER registry - insufficient permissions");
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Warn(ex, "Unauthorized access to HKEY_CURRENT_USER registry");
                }
                
                // False means no readable hive held a matching value name.
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error checking font in registry");
                return false;
            }
        }
        
        /// <summary>
        /// Download and install Font if needed
        /// This should be called on first startup
        /// </summary>
        public static async Task DownloadAndInstallFontAsync()
        {
            // Declared outside the try so the finally block can delete whatever was written, even
            // when the download or the installer fails.
            string? tempFilePath = null;
            
            try
            {
                logger.Info("Downloading font installer from: " + FONT_DOWNLOAD_URL);
                
                // Create a temporary file path
                tempFilePath = Path.Combine(Path.GetTempPath(), TEMP_INSTALLER_NAME);
                
                // The temp path uses a fixed configured name, so WriteAllBytes overwrites a
                // leftover file from an earlier run.
                using (var httpClient = new HttpClient())
                {
                    // Five minutes covers the whole GetAsync call. With the default completion
                    // option that includes buffering the body, so ReadAsByteArrayAsync then reads
                    // from memory.
                    httpClient.Timeout = TimeSpan.FromMinutes(5); // Set a reasonable timeout
                    
                    var response = await httpClient.GetAsync(FONT_DOWNLOAD_URL);
                    // A non-success status throws HttpRequestException, which the catch below logs
                    // as a network error before rethrowing.
                    response.EnsureSuccessStatusCode();
                    
                    var fileBytes = await response.Content.ReadAsByteArrayAsync();
                    File.WriteAllBytes(tempFilePath, fileBytes);
                    
                    logger.Info("Font installer downloaded successfully to: " + tempFilePath);
                }
                
                // Install the Font
                await HandleFontInstallerAsync(tempFilePath);
            }
            catch (ObjectDisposedException ex)
            {
                logger.Error(ex, "[FontDownload] ObjectDisposedException while downloading/installing font");
                throw;
            }
            catch (HttpRequestException ex)
            {
                logger.Error(ex, "Network error while downloading font installer");
                throw;
            }
            catch (Exception ex)
            {
                // Every failure is rethrown after logging so the caller decides how to react; the
                // finally block still runs before the exception leaves this method.
                logger.Error(ex, "Error downloading font installer");
                throw;
            }
            finally
            {
                // Clean up temporary file
                if (!string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
                {
                    // A failed delete is only logged, so cleanup never replaces the original
                    // exception.
                    try
                    {
                        File.Delete(tempFilePath);
                        logger.Info("Temporary font installer file cleaned up");
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Failed to delete temporary font installer file");
                    }
                }
            }
        }
        
        /// <summary>
        /// Handle Font installer execution
        /// </summary>
        private static async Task HandleFontInstallerAsync(string installerPath)
        {
            // Reports the result to the user through message boxes. Only Windows errors other than
            // a declined elevation, and other exceptions, reach the caller.
            try
            {
                logger.Info("Executing font installer: " + installerPath);
                
                // Elevation with the runas verb needs UseShellExecute set to true, which also
                // rules out redirecting output, so both redirect flags stay false.
                var startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true, // Use shell execute to handle UAC elevation properly
                    CreateNoWindow = false,
                    Verb = "runas", // Request admin privileges for font installation
                    RedirectStandardOutput = false,
                    RedirectStandardError = false
                };
                
                using (var process = new Process { StartInfo = startInfo })
                {
                    try
                    {
                        // Start throws Win32Exception when the user declines the elevation prompt,
                        // and the first catch below handles that case.
                        process.Start();
                        logger.Info("Waiting for user to complete font installation...");
                        
                        // Wait for the installer to complete
                        await Task.Run(() => process.WaitForExit());
                        
                        // WaitForExit runs on a thread-pool thread so the calling thread is not
                        // blocked while the user completes the installer; ExitCode is read only
                        // after that wait.
                        var exitCode = process.ExitCode;
                        logger.Info($"Font installer completed with exit code: {exitCode}");
                        
                        // Only exit code 0 counts as success. Any other code shows an error box
                        // and returns normally without throwing.
                        if (exitCode == 0)
                        {
                            logger.Info("Font installation completed successfully");
                            MessageBox.Show(
                                "폰트가 성공적으로 설치되었습니다!\r\n폰트를 적용하기 위해 애플리케이션이 자동으로 재시작됩니다.",
                                "폰트 설치 완료",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                            
                            // Automatically restart the application after successful installation
                            logger.Info("Starting automatic application restart after font installation");
                            // The message box blocks until it is dismissed, so the restart begins
                            // only after the user acknowledges it.
                            RestartApplication();
                        }
                        else
                        {
                            logger.Error($"Font installation failed with exit code: {exitCode}");
                            MessageBox.Show(
                                $"Font installation failed with exit code: {exitCode}. Please try running as administrator.",
                                "Installation Failed",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }
                    }
                    catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
                    {
                        // User cancelled UAC prompt
                        logger.Info("User cancelled UAC prompt for font installation");
                        MessageBox.Show(
                            "Font installation was cancelled. Administrator privileges are required to install system fonts.",
                            "Installation Cancelled",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    catch (Win32Exception ex)
                    {
                        logger.Error(ex, "Windows error during font installation: " + ex.Message);
                        MessageBox.Show(
                            $"Windows error during font installation: {ex.Message}\n\nPlease try running the application as administrator.",
                            "Installation Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        // After the error box the exception is rethrown. The outer catch logs it a
                        // second time and rethrows again, so it also reaches
                        // DownloadAndInstallFontAsync.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error executing font installer");
                throw;
            }
        }
        
        /// <summary>
        /// Restart the application after successful font installation
        /// </summary>
        private static void RestartApplication()
        {
            // Starts the new instance first and then asks the current one to exit. If
            // Process.Start throws, Exit is never called, the user is asked to restart manually,
            // and this instance keeps running.
            try
            {
                logger.Info("Starting application restart process after font installation");

                // The new instance gets the same executable path and this process's current
                // working directory.
                var exePath = Application.ExecutablePath;
                logger.Info($"Current application path: {exePath}");
                
                // Start a new instance BEFORE closing current application
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true,
                    WorkingDirectory = Environment.CurrentDirectory
                };
                
                logger.Info("Starting new application instance");
                Process.Start(startInfo);
                
                // Close current application AFTER starting new process
                logger.Info("Exiting current application instance");
                // Exit returns to the caller, so the remaining steps up the chain, such as
                // deleting the temporary installer, still run.
                Application.Exit();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error restarting application");
                MessageBox.Show(
                    "애플리케이션 재시작 중 오류가 발생했습니다.\r\n수동으로 애플리케이션을 재시작해주세요.",
                    "재시작 오류",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
