/*
 * Supplies file-system helpers for the Chromium setup: writing a byte array to a file, placing the
 * Chromium install and archive folders in the parent of the executable's directory, and polling a
 * downloading Chromium archive to report progress on the splash screen. It also finds processes
 * that hold a file open by running handle.exe and parsing PIDs from its output, and
 * KillLockingProcesses then terminates them one by one. The progress tracker never starts a
 * download; it only watches files on disk, and it stops through its cancellation token or its own
 * stall and completion checks.
 */
using NLog;
using PdfiumViewer;
using PuppeteerSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Utils;

namespace BeltaDex.Helpers
{
    public static class FileUtils
    {
        /// <summary>
        /// Returns false for a null array; otherwise writes the bytes, replacing any existing file,
        /// and returns true.
        /// </summary>
        public static bool ByteArrayToFile(string fileName, byte[] byteArray)
        {
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                if (byteArray == null)
                    return false;

                fs.Write(byteArray, 0, byteArray.Length);
                return true;
            }
        }

        /// <summary>
        /// Returns the folder of the assembly that defines Program, based on its Location on disk.
        /// </summary>
        public static string GetAssemblyPath()
        {
            return Path.GetDirectoryName(
                Assembly.GetAssembly(typeof(Program)).Location);
        }

        /// <summary>
        /// Places the .local-chromium folder in the parent of the executable's base directory. If
        /// the base directory has no parent or DirectoryInfo throws, the folder goes inside the
        /// base directory itself.
        /// </summary>
        public static string GetChromiumPath()
        {
            // Anchor to executable directory, not CWD
            var assemblyDir = AppContext.BaseDirectory;
            try
            {
                var parent = new DirectoryInfo(assemblyDir).Parent;
                return Path.Combine(parent?.FullName ?? assemblyDir, ".local-chromium");
            }
            catch
            {
                return Path.Combine(assemblyDir, ".local-chromium");
            }
        }

        /// <summary>
        /// Uses the same resolution as GetChromiumPath, but for the .chromium-archives folder, so
        /// the two folders stay siblings.
        /// </summary>
        public static string GetChromiumArchivePath()
        {
            // Anchor to executable directory, not CWD
            var assemblyDir = AppContext.BaseDirectory;
            try
            {
                var parent = new DirectoryInfo(assemblyDir).Parent;
                return Path.Combine(parent?.FullName ?? assemblyDir, ".chromium-archives");
            }
            catch
            {
                return Path.Combine(assemblyDir, ".chromium-archives");
            }
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so the size can be read while another process is still
        /// writing the archive; any failure, including a missing file, reports 0 bytes.
        /// </summary>
        private static long GetFileSizeSafe(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return fs.Length;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Chromium archive 다운로드 진행률 추적 (zip/tar.gz + polling 안정화)
        /// </summary>
        public static async Task ReportChromiumDownloadProgressAsync(
            RevisionInfo revisionInfo,
            NLog.ILogger logger,
            CancellationToken token)
        {
            try
            {
                // The archive search starts from the parent of the revision's folder path, not
                // from the folder itself.
                string archiveDir = Path.GetDirectoryName(revisionInfo.FolderPath);

                if (string.IsNullOrEmpty(archiveDir))
                {
                    logger.Info("[Chromium Progress] Invalid archive directory path.");
                    SplashForm.UpdateStatusSafe("");
                    return;
                }

                string? zipFile = null;

                // Wait up to 30 seconds for Chromium archive download to start
                for (int waitCount = 0; waitCount < 30; waitCount++)
                {
                    // Each of up to 30 one-second rounds looks for a .zip first and then a .tar.gz
                    // anywhere under the directory. The wait ends early when an archive appears or
                    // when the Chromium executable already exists.
                    if (Directory.Exists(archiveDir))
                    {
                        zipFile = Directory.EnumerateFiles(archiveDir, "*.zip", SearchOption.AllDirectories)
                         .Concat(Directory.EnumerateFiles(archiveDir, "*.tar.gz", SearchOption.AllDirectories))
                         .FirstOrDefault();
                    }

                    if (zipFile != null)
                    {
                        SplashForm.UpdateStatusSafe("");
                        break;
                    }

                    // An existing executable means there is nothing to track, so the method
                    // returns without a warning.
                    if (File.Exists(revisionInfo.ExecutablePath))
                    {
                        logger.Info("[Chromium Progress] Chromium already available → skip download tracking.");
                        SplashForm.UpdateStatusSafe("");
                        return;
                    }

                    // Update splash status while waiting for download to start
                    SplashForm.UpdateStatusSafe("준비 중...");
                    await Task.Delay(1000, token);
                }

                // If still not found after 30 seconds, skip progress tracking
                if (zipFile == null)
                {
                    var warnMsg = "Chromium download file not found after waiting 30 seconds.";
                    logger.Warn($"[Chromium Progress] {warnMsg}");
                    SplashForm.UpdateStatusSafe(warnMsg);
                    return;
                }

                // A remote size of zero or less leaves totalMB at -1. The loop below then shows
                // only the downloaded megabytes, without a percentage.
                long remoteBytes = await FileHelper.GetRemoteFileSizeAsync(revisionInfo.Url);
                double totalMB = remoteBytes > 0 ? remoteBytes / 1024.0 / 1024.0 : -1;

                string totalMBText = totalMB > 0 ? $"{totalMB:F1} MB" : "Unknown size";
                logger.Info($"[Chromium Progress] Tracking {Path.GetFileName(zipFile)} ({totalMBText})");
                SplashForm.UpdateStatusSafe($"컴포넌트를 다운로드 중... ({totalMBText})");

                double lastPercent = -1;
                long lastFileSize = 0;
                // stableCount counts polls without progress and is reset only when the size
                // changes; reaching five ends tracking.
                int stableCount = 0;

                while (!token.IsCancellationRequested)
                {
                    // If the archive has vanished and the executable exists, extraction is taken
                    // to have started. Otherwise the counter advances every 1.5 seconds until it
                    // reaches five.
                    if (!File.Exists(zipFile))
                    {
                        if (File.Exists(revisionInfo.ExecutablePath))
                        {
                            logger.Info("[Chromium Progress] Extraction detected → stop tracking.");
                            break;
                        }

                        if (++stableCount >= 5)
                        {
                            break;
                        }

                        await Task.Delay(1500, token);
                        continue;
                    }

                    long size = GetFileSizeSafe(zipFile);
                    double downloadedMB = size / 1024.0 / 1024.0;
                    double percent = totalMB > 0 ? (downloadedMB / totalMB) * 100 : 0;

                    if (totalMB > 0)
                    {
                        // Updates are throttled to 0.3-point steps. With a 150 MB total, 45 MB
                        // shows 30.0%, and the next update waits until about 45.5 MB (30.3%). A
                        // value of 99.9% or more always refreshes.
                        if ((percent - lastPercent) >= 0.3 || percent >= 99.9)
                        {
                            SplashForm.UpdateStatusSafe(
                                $"컴포넌트를 다운로드 중... {downloadedMB:F1} / {totalMB:F1} MB ({percent:F1}%)");
                            lastPercent = percent;
                        }
                    }
                    else
                    {
                        SplashForm.UpdateStatusSafe($"컴포넌트를 다운로드 중... {downloadedMB:F1} MB");
                    }

                    // With one-second polls, five identical sizes in a row (about five seconds
                    // without growth) are treated as the download being finished.
                    if (size == lastFileSize)
                    {
                        if (++stableCount >= 5)
                            break;
                    }
                    else
                    {
                        stableCount = 0;
                    }

                    lastFileSize = size;

                    await Task.Delay(1000, token);
                }

                SplashForm.UpdateStatusSafe("컴포넌트를 다운로드 완료 - 압축 해제 중...");
            }
            catch (TaskCanceledException)
            {
                // Normal cancellation, no action needed
            }
            catch (Exception ex)
            {
                // Other errors clear the splash status so a stale progress message is not left
                // showing.
                logger.Error(ex, "[Chromium Progress] Error while tracking Chromium download progress.");
                SplashForm.UpdateStatusSafe("");
            }
        }

        /// <summary>
        /// Runs handle.exe on the path and collects every number that follows "pid:" in its output,
        /// without duplicates. A missing tool, a start failure, or a run longer than three seconds
        /// yields an empty list.
        /// </summary>
        public static List<int> FindLockingProcessIds(string filePath)
        {
            var pids = new List<int>();

            try
            {
                // Double quotes are stripped from the path so it stays one quoted argument; a null
                // path becomes an empty quoted argument.
                var psi = new ProcessStartInfo
                {
                    FileName = "handle.exe",
                    Arguments = $"\"{filePath?.Replace("\"", string.Empty)}\" /accepteula",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                var p = new Process { StartInfo = psi };
                p.Start();

                string output = p.StandardOutput.ReadToEnd();

                // 3초 내 종료 안 되면 강제 종료
                if (!p.WaitForExit(3000))
                {
                    try { p.Kill(); } catch { }
                    return new List<int>(); // 또는 pid 없는 상태로 return
                }

                // 출력에서 pid 추출
                var matches = System.Text.RegularExpressions.Regex.Matches(output, @"pid:\s*(\d+)");
                foreach (System.Text.RegularExpressions.Match m in matches)
                {
                    if (int.TryParse(m.Groups[1].Value, out int pid))
                        pids.Add(pid);
                }
            }
            catch
            {
                // handle.exe 없거나 실패하면 그냥 패스
            }

            // Distinct collapses a PID that is listed for several handles into one entry.
            return pids.Distinct().ToList();
        }



        /// <summary>
        /// Each PID is killed in its own try block, so a process that has exited or cannot be
        /// killed is logged and the rest are still attempted.
        /// </summary>
        public static void KillLockingProcesses(string filePath, NLog.ILogger logger)
        {
            var pids = FindLockingProcessIds(filePath);

            foreach (var pid in pids)
            {
                try
                {
                    var proc = Process.GetProcessById(pid);
                    logger.Warn("[PuppeteerHost] Killing locking process {ProcessName} (PID={PID})", proc.ProcessName, pid);
                    proc.Kill();
                }
                catch (Exception exKill)
                {
                    logger.Warn(exKill, "[PuppeteerHost] Failed to kill locking process PID={PID}", pid);
                }
            }
        }

    }

}
