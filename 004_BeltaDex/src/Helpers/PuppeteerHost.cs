/*
 * Keeps one shared headless Chromium instance in static fields and makes sure a pinned revision is
 * installed, verified and launched before handing it out. GetBrowserAsync checks the cached
 * browser without locking. Under _initLock it rebuilds the browser when it is closed, too old or
 * past its request limit: it downloads or unpacks Chromium through BrowserFetcherCustom and runs
 * the executable with --version before launching. EnsureChromiumAvailableAsync takes the same lock
 * to prefetch, repair missing files and do a throwaway launch, so the two never work on the
 * install folder at the same moment. ReportTargetClosed and ReportSuccess count consecutive
 * TargetClosed failures and, at the threshold, set _forceChromiumRedownload; the next rebuild acts
 * on it by moving the install folder aside. The remaining helpers rename or delete broken folders,
 * kill leftover Chromium processes and copy recent ERROR lines from Chromium's debug logs into
 * NLog.
 */
using APIClient.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PuppeteerSharp;
using PuppeteerSharp.Transport;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// Static, so every field below is process-wide and every caller shares the same browser,
    /// counters and flags.
    /// </summary>
    public static class PuppeteerHost
    {
        /// <summary>
        /// Single-permit gate that serializes browser rebuilds in GetBrowserAsync with the install
        /// checks in EnsureChromiumAvailableAsync; both release it in finally blocks. SemaphoreSlim
        /// is not reentrant, so code holding it must not call either method again.
        /// </summary>
        private static readonly SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The shared browser. It is read without the lock on the fast path and replaced only under
        /// the lock. CloseAsyncSafe, the Disconnected handler or a failed launch set it back to
        /// null.
        /// </summary>
        private static IBrowser? _browser = null;
        /// <summary>
        /// Executable path from the last resolved revision; the download-failure handler prefers it
        /// over the predicted path when it looks for the install folder to clean up.
        /// </summary>
        private static string? _executablePath = null;
        /// <summary>
        /// Number of GetBrowserAsync calls served by the current browser. The fast path increments
        /// it atomically; a rebuild resets it to 0 and sets it to 1 after a successful launch.
        /// </summary>
        private static int _requestCount = 0;
        /// <summary>
        /// Consecutive TargetClosed reports; cleared by ReportSuccess and whenever the threshold is
        /// reached.
        /// </summary>
        private static int _targetClosedCounter = 0;
        /// <summary>
        /// Because the fast path increments before comparing, the call that pushes the count from
        /// 500 to 501 is the one that triggers the restart.
        /// </summary>
        private const int MAX_REQUEST_BEFORE_RESTART = 500;
        /// <summary>
        /// Six hours, measured from _browserLaunchTime in UTC.
        /// </summary>
        private const int MAX_BROWSER_LIFETIME_MINUTES = 360;
        /// <summary>
        /// The third consecutive ReportTargetClosed call runs the integrity check and raises the
        /// forced re-download flag.
        /// </summary>
        private const int TARGETCLOSED_THRESHOLD = 3;
        /// <summary>
        /// True when the last DownloadAsync result reported FromCache. A forced re-download then
        /// deletes the cached archive as well, so the same zip is not unpacked again.
        /// </summary>
        private static bool _lastChromiumFromCache = false;
        /// <summary>
        /// Rebuilt from the resolved executable path on each rebuild and handed to
        /// Puppeteer.LaunchAsync.
        /// </summary>
        private static LaunchOptions _launchOptions = null;
        /// <summary>
        /// Launch time in UTC; it is only compared once a browser exists, because
        /// ShouldRestartBrowser returns early for a null browser.
        /// </summary>
        private static DateTime _browserLaunchTime;
        /// <summary>
        /// True only while CloseAsyncSafe runs; volatile so the Disconnected handler's log can tell
        /// an intended shutdown from an unexpected disconnect.
        /// </summary>
        private static volatile bool _browserClosing = false;
        /// <summary>
        /// Set by ReportTargetClosed or after verification fails twice; consumed and cleared by the
        /// next rebuild in GetBrowserAsync.
        /// </summary>
        private static volatile bool _forceChromiumRedownload = false;
        /// <summary>
        /// Returns the shared browser and rebuilds it when needed, using a double check. The first
        /// ShouldRestartBrowser call runs without the lock and counts this request. The second runs
        /// under _initLock and only reads the count, so callers queued behind a rebuild reuse the
        /// new browser instead of launching another. It throws InvalidOperationException when
        /// Chromium is missing offline without an archive or fails verification twice, and it
        /// rethrows launch errors; on every failure path _browser ends as null.
        /// </summary>
        public static async Task<IBrowser> GetBrowserAsync(bool isInternetAvailable, NLog.ILogger logger)
        {
            Stopwatch swTotal = Stopwatch.StartNew();
            // Snapshot, so the null/closed check and the returned object are the same even if
            // another thread swaps _browser in between.
            var browserCache = _browser;
            if (!ShouldRestartBrowser(browserCache, logger, true))
                return browserCache!;
            await _initLock.WaitAsync();
            try
            {
                // Read again after acquiring the lock, because a caller that held the lock may
                // have just finished a rebuild.
                browserCache = _browser;
                if (!ShouldRestartBrowser(browserCache, logger, false))
                    return browserCache!;
                // The old browser is closed and the request count reset before any file work, and
                // a one-second pause follows, so a running chrome process is stopped before its
                // install folder is moved, deleted or re-downloaded.
                await CloseAsyncSafe();
                _browser = null;
                _requestCount = 0;
                await Task.Delay(1000);

                // Install root; the fetcher resolves the revision's folder and executable under
                // this path.
                string chromiumPath = FileUtils.GetChromiumPath();
                BrowserFetcherCustom fetcher = new BrowserFetcherCustom(new BrowserFetcherOptions { Path = chromiumPath });
                // Pinned revision; the same literal appears in EnsureChromiumAvailableAsync and
                // ReportTargetClosed, so all three inspect the same install.
                string revision = "884014";

                // Force Chromium cleanup if flagged
                if (_forceChromiumRedownload)
                {
                    string chromiumDir = FileUtils.GetChromiumPath();
                    // 강제 다운로드 경로라면, 캐시된 zip도 삭제!
                    if (_lastChromiumFromCache)
                    {
                        try
                        {
                            string cachedZip = BrowserFetcherCustom.GetCachedChromiumArchive();
                            if (!string.IsNullOrEmpty(cachedZip))
                            {
                                File.Delete(cachedZip);
                                logger.Warn($"[PuppeteerHost] Deleted cached zip: {cachedZip}");
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Warn(ex, $"[PuppeteerHost] Failed to delete cached zip");
                        }
                    }
                    // Cleared whether or not the archive deletion succeeded.
                    _lastChromiumFromCache = false;
                    try
                    {
                        if (Directory.Exists(chromiumDir))
                        {
                            // The suffix is local time to the second, so two moves within one
                            // second would get the same name; Move would then throw and the catch
                            // below only logs it.
                            string backupDir = $"{chromiumDir}_broken_{DateTime.Now:yyyyMMddHHmmss}";
                            Directory.Move(chromiumDir, backupDir);
                            logger.Warn($"[PuppeteerHost] Moved Chromium folder to {backupDir}");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, $"[PuppeteerHost] Failed to move Chromium folder.");
                    }
                    _forceChromiumRedownload = false; // 한 번만 실행
                }

                // Local reports whether the revision's executable already exists under the install
                // root; the full info is written to the log as indented JSON.
                var revisionInfo = fetcher.RevisionInfo(revision);
                logger.Info("[PuppeteerHost] {RevisionInfoJson}", JsonSerializer.Serialize(revisionInfo, new JsonSerializerOptions { WriteIndented = true }));
                // zip 캐시 파일 존재 여부
                string cachedZipPath = BrowserFetcherCustom.GetCachedChromiumArchive();
                // The archive counts only if GetCachedChromiumArchive returns a non-empty path
                // that still exists on disk.
                bool zipCacheExists = !string.IsNullOrEmpty(cachedZipPath) && File.Exists(cachedZipPath);
                Stopwatch swDownload = Stopwatch.StartNew();
                // Download branch. Offline with no archive throws at once. Offline with an archive
                // logs the offline-recovery message, and online logs a plain download. Example:
                // isInternetAvailable false and zipCacheExists true skips the throw and takes the
                // cached-zip message.
                if (!revisionInfo.Local)
                {
                    if (!isInternetAvailable && !zipCacheExists)
                    {
                        logger.Warn("[PuppeteerHost] Chromium not found locally, no internet, and no cache.");
                        throw new InvalidOperationException("Chromium not available offline");
                    }
                    if (!isInternetAvailable & zipCacheExists)
                    {
                        logger.Warn("[PuppeteerHost] Chromium not found locally. Using cached zip for offline recovery.");
                    }
                    else
                    {
                        logger.Info("[PuppeteerHost] Chromium not found locally. Downloading...");
                    }
                    try
                    {
                        // The result carries the new RevisionInfo and whether the cached archive
                        // was used; both replace the earlier values.
                        var downloadResults = await fetcher.DownloadAsync(revision);
                        logger.Info("[PuppeteerHost] Chromium ready. ({0:F2}s)", swDownload.Elapsed.TotalSeconds);
                        revisionInfo = downloadResults.Info;
                        _lastChromiumFromCache = downloadResults.FromCache;
                    }
                    catch (Exception ex)
                    {
                        // On failure, stray Chromium processes and anything holding chrome-win.zip
                        // in the parent of the install root are killed, old broken folders are
                        // pruned, and the exception is rethrown to the outer catch.
                        KillChromiumProcesses(logger);
                        FileUtils.KillLockingProcesses(Path.Combine(Path.GetDirectoryName(chromiumPath), "chrome-win.zip"), logger);
                        // Prefers the path from an earlier successful rebuild and falls back to
                        // the path RevisionInfo predicted for the revision.
                        string resolvedExecutablePath = string.IsNullOrWhiteSpace(_executablePath)
                            ? revisionInfo?.ExecutablePath
                            : _executablePath;

                        // Two directory levels above the executable: for A/B/C/chrome.exe this
                        // yields A/B, and the broken-folder scan then runs in A.
                        string chromiumDir = string.IsNullOrWhiteSpace(resolvedExecutablePath)
                            ? null
                            : Path.GetDirectoryName(Path.GetDirectoryName(resolvedExecutablePath));

                        if (!string.IsNullOrWhiteSpace(chromiumDir))
                        {
                            CleanupBrokenChromiumFolders(Path.GetDirectoryName(chromiumDir), logger);
                        }

                        logger.Error(ex, "[PuppeteerHost] Failed to prepare Chromium");
                        throw;
                    }
                }
                swDownload.Stop();

                // From here on, _executablePath names the resolved executable, and the launch
                // options are built from it before verification runs.
                _executablePath = revisionInfo.ExecutablePath;
                _launchOptions = BuildLaunchOptions(_executablePath);

                Stopwatch swVerify = Stopwatch.StartNew();
                bool verified = false;
                try
                {
                    // False means a missing file, a hang or a non-zero exit code. A policy block
                    // arrives as an exception and is rethrown untouched, so no recovery is tried
                    // when execution itself is forbidden.
                    verified = VerifyChromiumExecutable(_executablePath, logger);
                }
                catch (AgentModel.Model.Exceptions.ChromiumBlockedByPolicyException bex)
                {
                    // Verification blocked → no recovery → propagate immediately
                    logger.Warn("[PuppeteerHost] Chromium execution blocked by Windows application control policy. Skipping recovery.");
                    throw;
                }
                swVerify.Stop();

                // Single recovery attempt: check the archive again, remove the install folder
                // (retrying or renaming if that fails), download again and verify again. Any
                // exception other than a policy block leaves verified false instead of
                // propagating.
                if (!verified)
                {
                    logger.Warn("[PuppeteerHost] Chromium verification failed ({0:F2}s). Attempting to re-download once...", swVerify.Elapsed.TotalSeconds);

                    // Read again so this decision uses the archive state after the first download
                    // step.
                    cachedZipPath = BrowserFetcherCustom.GetCachedChromiumArchive();
                    zipCacheExists = !string.IsNullOrEmpty(cachedZipPath) && File.Exists(cachedZipPath);

                    // Block recovery if no internet and no cache
                    if (!isInternetAvailable && !zipCacheExists)
                    {
                        logger.Warn("[PuppeteerHost] No internet and no cached Chromium available.");
                        throw new InvalidOperationException("Chromium verification failed and cannot recover offline (no cache)");
                    }
                    if (!isInternetAvailable & zipCacheExists)
                    {
                        logger.Warn("[PuppeteerHost] No internet, attempting recovery using cached Chromium zip.");
                    }

                    Stopwatch swRecovery = Stopwatch.StartNew();
                    try
                    {
                        // The same two-levels-up folder that the download-failure path derives
                        // from the executable.
                        string chromiumRoot = Path.GetDirectoryName(Path.GetDirectoryName(_executablePath));

                        if (Directory.Exists(chromiumRoot))
                        {
                            logger.Warn("[PuppeteerHost] Cleaning corrupted Chromium at {ChromiumDir}", chromiumRoot);
                            // Chromium processes are killed and the shared browser is closed
                            // before the recursive delete, so their open files do not make the
                            // delete fail.
                            KillChromiumProcesses(logger);

                            try
                            {
                                await CloseAsyncSafe();
                                Directory.Delete(chromiumRoot, recursive: true);
                                logger.Info("[PuppeteerHost] Deleted old Chromium folder successfully.");
                            }
                            catch (IOException ioEx)
                            {
                                // A file is still in use: whatever locks the folder is killed,
                                // there is a two-second wait and one more delete. If that also
                                // fails, the folder is renamed to *_broken_* so the download can
                                // recreate it, and older broken folders are pruned.
                                logger.Warn(ioEx, "[PuppeteerHost] Failed to delete Chromium folder. Retrying...");

                                if (Directory.Exists(chromiumRoot))
                                {
                                    FileUtils.KillLockingProcesses(chromiumRoot, logger);
                                }

                                await Task.Delay(2000);

                                try
                                {
                                    Directory.Delete(chromiumRoot, recursive: true);
                                    logger.Info("[PuppeteerHost] Deleted old Chromium folder successfully after retry.");
                                }
                                catch (Exception retryEx)
                                {
                                    logger.Warn(retryEx, "[PuppeteerHost] Retry delete failed. Renaming as broken.");
                                    try
                                    {
                                        string backupDir = $"{chromiumRoot}_broken_{DateTime.Now:yyyyMMddHHmmss}";
                                        Directory.Move(chromiumRoot, backupDir);
                                        logger.Warn("[PuppeteerHost] Moved corrupted Chromium folder to {BackupDir}", backupDir);
                                        CleanupBrokenChromiumFolders(Path.GetDirectoryName(chromiumRoot), logger);
                                    }
                                    catch (Exception moveEx)
                                    {
                                        logger.Warn(moveEx, "[PuppeteerHost] Failed to move broken Chromium folder.");
                                    }
                                }
                            }
                            catch (UnauthorizedAccessException uaEx)
                            {
                                // Access denied gets a longer 3.5-second wait and no lock-holder
                                // kill before its single retry; the fallback is the same rename
                                // and prune.
                                logger.Warn(uaEx, "[PuppeteerHost] Access denied while deleting Chromium folder. Retrying...");
                                await Task.Delay(3500);
                                try
                                {
                                    Directory.Delete(chromiumRoot, recursive: true);
                                    logger.Info("[PuppeteerHost] Deleted old Chromium folder successfully after retry.");
                                }
                                catch (Exception retryEx)
                                {
                                    logger.Warn(retryEx, "[PuppeteerHost] Retry delete failed. Renaming as broken.");
                                    try
                                    {
                                        string backupDir = $"{chromiumRoot}_broken_{DateTime.Now:yyyyMMddHHmmss}";
                                        Directory.Move(chromiumRoot, backupDir);
                                        logger.Warn("[PuppeteerHost] Moved inaccessible Chromium folder to {BackupDir}", backupDir);
                                        CleanupBrokenChromiumFolders(Path.GetDirectoryName(chromiumRoot), logger);
                                    }
                                    catch (Exception moveEx)
                                    {
                                        logger.Warn(moveEx, "[PuppeteerHost] Failed to move broken Chromium folder.");
                                    }
                                }
                            }
                        }

                        // The same fetcher, and so the same install root, is reused; the new
                        // executable path and cache flag replace the old ones.
                        logger.Info("[PuppeteerHost] Re-downloading Chromium...");
                        var downloadResults = await fetcher.DownloadAsync(revision);
                        revisionInfo = downloadResults.Info;

                        _executablePath = revisionInfo.ExecutablePath;
                        _lastChromiumFromCache = downloadResults.FromCache;
                        try
                        {
                            verified = VerifyChromiumExecutable(_executablePath, logger);
                        }
                        catch (AgentModel.Model.Exceptions.ChromiumBlockedByPolicyException bex2)
                        {
                            logger.Warn("[PuppeteerHost] Chromium execution blocked by Windows application control policy after recovery.");
                            throw;
                        }
                    }
                    catch (AgentModel.Model.Exceptions.ChromiumBlockedByPolicyException)
                    {
                        // Recovery 단계에서 policy 차단 → 즉시 전파
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other recovery failure is logged and reaches the final check below
                        // as verified false, which aborts the launch.
                        logger.Warn(ex, "[PuppeteerHost] Chromium recovery attempt failed.");
                        verified = false;
                    }
                    finally
                    {
                        // Recovery time is logged whether the attempt succeeded, failed or threw.
                        swRecovery.Stop();
                        logger.Info("[PuppeteerHost] Recovery completed in {0:F2}s", swRecovery.Elapsed.TotalSeconds);
                    }
                }

                // Stop if verification failed after retry
                if (!verified)
                {
                    // Makes the next rebuild move the install folder aside before anything else,
                    // so a later call does not verify the same files again.
                    _forceChromiumRedownload = true;
                    logger.Warn("[PuppeteerHost] Chromium verification failed after retry. Aborting launch.");
                    // Copies recent ERROR lines from the Chromium log files next to the executable
                    // before throwing.
                    CollectChromiumErrorLogs(_executablePath);
                    throw new InvalidOperationException("Chromium verification failed after retry");
                }

                // Launch browser
                Stopwatch swLaunch = Stopwatch.StartNew();
                try
                {
                    // 최대한 초기 lag원인을 짚기위해 모든 과정에 걸리는 시간 추가

                    logger.Info("[PuppeteerHost] Launching Chromium...");
                    logger.Info("[PuppeteerHost] Starting LaunchAsync. RequestCount={RequestCount}", _requestCount);

                    // LaunchAsync starts the process and connects to it, waiting up to the
                    // 60-second Timeout set in BuildLaunchOptions.
                    _browser = await Puppeteer.LaunchAsync(_launchOptions);
                    // Start of the lifetime that ShouldRestartBrowser compares and the
                    // Disconnected handler logs.
                    _browserLaunchTime = DateTime.UtcNow;

                    await Task.Delay(100);

                    logger.Info($"[PuppeteerHost] Chromium PID: {_browser.Process?.Id}");
                    // Every new page target gets the loggers from AttachLogging, and other target
                    // types are only logged. The handler is an async lambda on an event, so no
                    // caller observes its exceptions; it catches and logs everything itself.
                    _browser.TargetCreated += async (_, e) =>
                    {
                        try
                        {
                            if (e.Target is null)
                            {
                                logger.Warn("[PuppeteerHost] TargetCreated event received with null target.");
                                return;
                            }

                            logger.Info($"[PuppeteerHost] Target created: {e.Target.Type}");
                            if (e.Target.Type != TargetType.Page) return;

                            var page = await e.Target.PageAsync();
                            if (page is null)
                            {
                                logger.Warn("[PuppeteerHost] PageAsync returned null");
                                return;
                            }

                            AttachLogging(page);
                        }
                        catch (Exception ex)
                        {
                            logger.Warn(ex, "[PuppeteerHost] Error handling TargetCreated");
                        }
                    };

                    // Captured in a local so the Disconnected handler refers to this exact browser
                    // even after _browser is replaced.
                    var launchedBrowser = _browser;
                    if (launchedBrowser is null)
                        throw new InvalidOperationException("[PuppeteerHost] LaunchAsync returned null browser.");
                    // Logs lifetime, the closing flag, the request count and the process exit
                    // code. _browser is cleared only if it still points at this instance, so a
                    // late event from an old browser cannot drop a newer one.
                    launchedBrowser.Disconnected += (_, __) =>
                    {
                        try
                        {
                            var lifetime = DateTime.UtcNow - _browserLaunchTime;
                            logger.Warn("[PuppeteerHost] Browser disconnected after {Lifetime:F1}s. Closing={Closing}, RequestCount={RequestCount}, BrowserClosed={IsClosed}",
                                lifetime.TotalSeconds,
                                _browserClosing,
                                _requestCount,
                                launchedBrowser.IsClosed);

                            // The exit code is logged only when the Process object exists and has
                            // exited; a null process takes the still-running message.
                            var proc = launchedBrowser.Process;
                            if (proc is not null && proc.HasExited)
                            {
                                logger.Warn("[PuppeteerHost] Chromium process exited unexpectedly. ExitCode={ExitCode}",
                                    proc.ExitCode);
                            }
                            else
                            {
                                logger.Warn("[PuppeteerHost] Browser disconnected but Chromium process is still running.");
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Debug(ex, "[PuppeteerHost] Failed while handling Browser.Disconnected.");
                        }

                        if (ReferenceEquals(_browser, launchedBrowser))
                        {
                            _browser = null;
                        }
                    };

                    swLaunch.Stop();
                    logger.Info("[PuppeteerHost] Browser launched successfully. ({0:F2}s)", swLaunch.Elapsed.TotalSeconds);
                    // Counts this first use; fast-path calls increment from here until the limit
                    // is passed.
                    _requestCount = 1;
                }
                catch (Exception ex)
                {
                    // Cleared so the next call's check sees null and rebuilds; the exception then
                    // goes to the outer catch.
                    _browser = null;
                    swLaunch.Stop();
                    logger.Warn(ex, "[PuppeteerHost] Failed to launch browser. ({0:F2}s)", swLaunch.Elapsed.TotalSeconds);
                    throw;
                }

                return _browser;
            }
            catch (Exception ex)
            {
                // Shared failure path for everything above, including the offline and verification
                // throws: it logs, collects Chromium ERROR lines, leaves _browser null and
                // rethrows.
                logger.Error(ex, "[PuppeteerHost] Failed to initialize browser.");
                CollectChromiumErrorLogs(_executablePath);
                _browser = null;
                throw;
            }
            finally
            {
                // Released in finally so a failed rebuild never leaves later callers waiting on
                // the lock.
                _initLock.Release();
                swTotal.Stop();
                logger.Info("[PuppeteerHost] Total Chromium init time: {0:F2}s", swTotal.Elapsed.TotalSeconds);
            }
        }


        /// <summary>
        /// Prefetch and health check that holds _initLock throughout. It downloads the revision if
        /// absent (five-minute limit), optionally checks the required files and re-downloads on
        /// gaps, then launches and disposes a throwaway headless browser. Most failures are logged
        /// and end in a plain return rather than an exception, so callers learn of problems from
        /// the log. An error toast is shown only when the revision is missing with no connection
        /// and no archive.
        /// </summary>
        public static async Task EnsureChromiumAvailableAsync(bool needCheckMissingChromiumFiles, IRalviTraApiClient apiClient, NLog.ILogger logger)
        {
            logger.Info("[Chromium Check] Starting...");
            await _initLock.WaitAsync();
            try
            {
                string chromiumPath = FileUtils.GetChromiumPath();

                // Fast path: if the current executable is missing or unusable, repair it before
                // prefetching is declared complete.
                var customFetcher = new BrowserFetcherCustom(new BrowserFetcherOptions { Path = chromiumPath });
                string revision = "884014";
                // Internet availability is queried only when the revision is missing or a repair
                // is needed, not on every call.
                var revisionInfo = customFetcher.RevisionInfo(revision);
                string cachedZipPath = BrowserFetcherCustom.GetCachedChromiumArchive();
                bool hasCache = !string.IsNullOrEmpty(cachedZipPath) && File.Exists(cachedZipPath);

                if (!revisionInfo.Local)
                {
                    bool isInternetAvailable = await InternetConnectionHelper.CheckInternetAvailability(apiClient);
                    if (!isInternetAvailable && !hasCache)
                    {
                        ToastNotificationManager.ShowError("인쇄 서비스를 처음 설정하려면 인터넷 연결이 필요합니다.", 3000);
                        logger.Warn("[Chromium Check] No internet and no cached Chromium available.");
                        return;
                    }
                    if (!isInternetAvailable & hasCache)
                    {
                        logger.Warn("[Chromium Check] Chromium not found locally. Using cached zip for offline recovery.");
                    }
                    else
                    {
                        logger.Info("[Chromium Check] Chromium not found locally. Downloading...");
                    }

                    // A timed-out download is cancelled through cts and awaited before the partial
                    // folder is deleted, so nothing goes on writing into it.
                    var cts = new CancellationTokenSource();
                    // Stays false unless DownloadAsync completes within the time limit; the catch
                    // returns before the check below on any failure.
                    bool downloaded = false;
                    try
                    {
                        logger.Info("[Chromium Check] Preparing Chromium (download or extract from cache)...");
                        var downloadTask = customFetcher.DownloadAsync(revision, cts.Token);

                        // The five-minute timer races the download; whichever task finishes first
                        // decides the path.
                        var timeoutTask = Task.Delay(TimeSpan.FromMinutes(5));
                        var completedTask = await Task.WhenAny(downloadTask, timeoutTask);

                        if (completedTask == timeoutTask)
                        {
                            logger.Error("[Chromium Check] Chromium download timed out (5 minutes).");
                            cts.Cancel();
                            try { await downloadTask; } catch (Exception) { }

                            // cleanup partial download
                            try
                            {
                                if (Directory.Exists(chromiumPath))
                                {
                                    logger.Warn("[Chromium Check] Cleaning up partial Chromium download...");
                                    // The whole install root is removed, not just the revision
                                    // folder, so the next attempt starts from an empty directory.
                                    Directory.Delete(chromiumPath, true);
                                }
                            }
                            catch (Exception se)
                            {
                                logger.Warn(se, "[Chromium Check] Failed to clean up partial download.");
                            }

                            // Thrown into the catch just below, which logs it and returns.
                            throw new TimeoutException("[Chromium Check] Chromium download timed out.");
                        }

                        // Awaited again to surface any download exception, which the catch logs
                        // before returning.
                        await downloadTask;
                        downloaded = true;
                        logger.Info("[Chromium Check] Chromium ready.");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "[Chromium Check] Chromium preparation failed.");
                        return;
                    }
                    finally
                    {
                        cts.Cancel();
                    }
                    if (!downloaded)
                        return;

                    // Read again so ExecutablePath below points at the freshly downloaded install.
                    revisionInfo = customFetcher.RevisionInfo(revision);
                }

                // Folder that holds the executable; the required-file list is checked there.
                string chromeWinPath = Path.GetDirectoryName(revisionInfo.ExecutablePath);

                // Check missing files
                if (needCheckMissingChromiumFiles)
                {
                    var missingFiles = CheckMissingChromiumFiles(chromeWinPath);
                    if (missingFiles.Count > 0)
                    {
                        logger.Warn("[Chromium Check] Missing files detected: {MissingFiles}", string.Join(", ", missingFiles));

                        // Repair corrupted installation
                        if (await InternetConnectionHelper.CheckInternetAvailability(apiClient) || hasCache)
                        {
                            try
                            {
                                // The shared browser is closed before the install root is deleted
                                // under it.
                                await CloseAsyncSafe();

                                if (Directory.Exists(chromiumPath))
                                {
                                    logger.Warn("[Chromium Check] Deleting incomplete Chromium at {ChromiumDir}", chromiumPath);
                                    Directory.Delete(chromiumPath, recursive: true);
                                }

                                logger.Info("[Chromium Check] Re-downloading Chromium due to missing files...");
                                await customFetcher.DownloadAsync(revision);

                                logger.Info("[Chromium Check] Chromium repaired successfully.");
                                // Refreshed so the warm-up below launches the repaired executable.
                                revisionInfo = customFetcher.RevisionInfo(revision);
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex, "[Chromium Check] Failed to repair Chromium.");
                                return;
                            }
                        }
                        else
                        {
                            logger.Warn("[Chromium Check] Internet not available. Cannot repair Chromium.");
                            return;
                        }
                    }
                }

                // Minimal warm-up (just verify Chromium can launch)
                try
                {
                    // Throwaway headless launch with a 30-second timeout. The using block disposes
                    // the browser at once, so only start-up is tested, and the shared _browser is
                    // not touched.
                    var warmupOptions = new LaunchOptions
                    {
                        ExecutablePath = revisionInfo.ExecutablePath,
                        Headless = true,
                        AcceptInsecureCerts = true,
                        Timeout = 30000
                    };

                    // Gets the same Windows 7 socket factory as the shared browser, so the warm-up
                    // tests the same connection path.
                    ApplyWindows7WebSocketWorkaround(warmupOptions);
                    using (await Puppeteer.LaunchAsync(warmupOptions))
                    {
                        logger.Info("[Chromium Check] Warm-up successful, Chromium launched and closed.");
                    }
                }
                catch (Win32Exception w32ex) when (w32ex.NativeErrorCode == 14001)
                {
                    logger.Warn(w32ex, "[Chromium Check] Warm-up failed due to side-by-side configuration (likely broken Chromium).");
                    CollectChromiumErrorLogs(revisionInfo.ExecutablePath);

                    // Same rule as the missing-file repair: a live connection, or else the archive
                    // found at the start.
                    if (!(await InternetConnectionHelper.CheckInternetAvailability(apiClient) || hasCache))
                    {
                        logger.Warn("[Chromium Check] Internet not available. Cannot re-download Chromium.");
                        return;
                    }

                    try
                    {
                        await CloseAsyncSafe();

                        if (Directory.Exists(chromiumPath))
                        {
                            logger.Warn("[Chromium Check] Deleting corrupted Chromium at {ChromiumDir}", chromiumPath);
                            Directory.Delete(chromiumPath, recursive: true);
                        }

                        logger.Info("[Chromium Check] Re-downloading Chromium...");
                        await customFetcher.DownloadAsync(revision);
                        logger.Info("[Chromium Check] Chromium re-downloaded successfully.");

                        // Retry warmup after re-download
                        var retryOptions = new LaunchOptions
                        {
                            ExecutablePath = customFetcher.RevisionInfo(revision).ExecutablePath,
                            Headless = true,
                            AcceptInsecureCerts = true,
                            Timeout = 30000
                        };
                        ApplyWindows7WebSocketWorkaround(retryOptions);
                        using (await Puppeteer.LaunchAsync(retryOptions))
                        {
                            logger.Info("[Chromium Check] Warm-up successful after re-download.");
                            return;
                        }
                    }
                    catch (Exception downloadEx)
                    {
                        // A failure of the delete, the download or the second launch ends here;
                        // the method returns normally, so callers see no exception.
                        logger.Warn(downloadEx, "[Chromium Check] Failed to clean and re-download Chromium. The download will be retried later.");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Other warm-up errors, including a launch timeout, are logged without any
                    // repair.
                    logger.Error(ex, "[Chromium Check] Warm-up failed.");
                }
            }
            finally
            {
                // Because early returns inside the try also pass through finally, the lock is
                // always released and the completion line logged.
                _initLock.Release();
                logger.Info("[Chromium Check] Completed.");
            }
        }

        /// <summary>
        /// Options for the shared browser: headless, certificate errors accepted, a 60-second
        /// launch timeout, and DumpIO so Chromium's own output reaches the console. The flag list
        /// turns off the sandbox, GPU and background features and raises Chromium's log verbosity;
        /// the Windows 7 socket factory is applied last.
        /// </summary>
        private static LaunchOptions BuildLaunchOptions(string executablePath)
        {
            var options = new LaunchOptions
            {
                ExecutablePath = executablePath,
                Headless = true,
                AcceptInsecureCerts = true,
                Timeout = 60000,
                DumpIO = true,
                Args = [
                    "--headless=new",
                    "--disable-gpu",
                    "--no-sandbox",
                    "--disable-dev-shm-usage",
                    "--disable-extensions",
                    "--disable-background-networking",
                    "--disable-background-timer-throttling",
                    "--disable-client-side-phishing-detection",
                    "--disable-popup-blocking",
                    "--disable-translate",
                    "--hide-scrollbars",
                    "--mute-audio",
                    "--log-gpu-control-list-decisions",
                    "--log-level=0",               // 모든 로그 출력
                    "--disable-crash-reporter",     // 크래시 리포터 비활성화로 로그 늘림
                    "--disable-software-rasterizer",// 그래픽 관련 로그 줄이기
                    "--disable-renderer-backgrounding", // 백그라운드 최적화 로그 최소화
                    ]
            };

            ApplyWindows7WebSocketWorkaround(options);
            return options;
        }

        /// <summary>
        /// Shuts down whichever browser _browser held at entry: CloseAsync with a one-second pause
        /// if it is still open, then Dispose, then Kill with a five-second wait if the process is
        /// still running. _browser is cleared only if it still points at that instance. All
        /// exceptions are swallowed, and it does not take _initLock, so code that already holds the
        /// lock can call it, as can code outside.
        /// </summary>
        public static async Task CloseAsyncSafe()
        {
            // Snapshot, so a browser installed by a concurrent rebuild is never closed by mistake.
            var browser = _browser;
            if (browser == null)
                return;

            // Set for the whole shutdown so a Disconnected event raised during the close logs
            // Closing=True.
            _browserClosing = true;

            try
            {
                // The process handle is taken before Dispose so the process can still be checked
                // and killed afterwards.
                var process = browser.Process;

                if (!browser.IsClosed)
                {
                    await browser.CloseAsync();
                    await Task.Delay(1000);
                }

                browser.Dispose();

                if (process != null && !process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }

                if (ReferenceEquals(_browser, browser))
                {
                    _browser = null;
                }
            }
            catch
            {
                // 일부러 조용히 처리 (shutdown 시 예외 방지)
            }
            finally
            {
                _browserClosing = false;
            }
        }

        /// <summary>
        /// Runs the executable with --version and headless flags, waits up to five seconds and
        /// returns true only for exit code 0. A missing file, a hang (the process is then killed),
        /// a non-zero exit or an ordinary start error returns false. A Win32Exception that
        /// IsApplicationControlBlocked recognizes is rethrown as ChromiumBlockedByPolicyException.
        /// </summary>
        private static bool VerifyChromiumExecutable(string chromePath, NLog.ILogger logger)
        {
            try
            {
                if (!File.Exists(chromePath))
                {
                    logger.Warn($"[Chromium Verify] File not found: {chromePath}");
                    return false;
                }

                using var proc = new Process();
                proc.StartInfo = new ProcessStartInfo
                {
                    FileName = chromePath,
                    Arguments = "--version --headless --no-startup-window --disable-gpu --no-sandbox",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                proc.Start();

                // 비동기적으로 출력 읽기
                var outputTask = proc.StandardOutput.ReadToEndAsync();
                var errorTask = proc.StandardError.ReadToEndAsync();

                // A blocking wait; when called from GetBrowserAsync it runs while _initLock is
                // held.
                bool exited = proc.WaitForExit(5000); // 5초 제한

                if (!exited)
                {
                    logger.Warn("[Chromium Verify] Timeout: Chromium process hung.");
                    try { proc.Kill(); } catch { }
                    return false;
                }

                // Standard output, expected to hold the version text, is always logged; standard
                // error is read only when the exit code is non-zero.
                string output = outputTask.Result;
                logger.Info("[Chromium Verify] Output: " + output);

                // exitCode 체크
                if (proc.ExitCode != 0)
                {
                    string error = errorTask.Result;
                    logger.Warn($"[Chromium Verify] Process exited with code {proc.ExitCode}: {error}");
                    return false;
                }

                logger.Info("[Chromium Verify] OK");
                return true;
            }
            catch (Win32Exception wex) when (IsApplicationControlBlocked(wex))
            {
                logger.Warn(wex, "[Chromium Verify] Chromium execution blocked by Windows application control policy.");
                throw new AgentModel.Model.Exceptions.ChromiumBlockedByPolicyException(
                    "Chromium execution blocked by Windows application control policy.", wex);
            }
            catch (Win32Exception wex)
            {
                logger.Error(wex, "[Chromium Verify] Win32 error while checking chrome.exe");
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[Chromium Verify] Exception while checking chrome.exe");
                return false;
            }
        }

        /// <summary>
        /// True when the browser is null or closed, older than MAX_BROWSER_LIFETIME_MINUTES, or
        /// past MAX_REQUEST_BEFORE_RESTART. Only the unlocked first check passes incrementRequest,
        /// so each GetBrowserAsync call counts once and the locked re-check just reads. Example:
        /// with the count at 500, a fast-path call increments it to 501, which exceeds 500 and
        /// returns true; the locked re-check then reads 501 and agrees.
        /// </summary>
        private static bool ShouldRestartBrowser(IBrowser browser, NLog.ILogger logger, bool incrementRequest)
        {
            if (browser == null || browser.IsClosed)
                return true;

            // Strictly greater: a browser launched 361 minutes ago is restarted, while one at
            // exactly 360 minutes is kept.
            if ((DateTime.UtcNow - _browserLaunchTime).TotalMinutes > MAX_BROWSER_LIFETIME_MINUTES)
            {
                logger.Warn("[PuppeteerHost] Restarting browser due to lifetime limit.");
                return true;
            }

            if ((incrementRequest ? Interlocked.Increment(ref _requestCount) : Volatile.Read(ref _requestCount)) > MAX_REQUEST_BEFORE_RESTART)
            {
                logger.Warn("[PuppeteerHost] Restarting browser after many requests.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts consecutive TargetClosed failures reported by callers. At TARGETCLOSED_THRESHOLD
        /// it logs recent Chromium ERROR lines and any missing required files, then sets
        /// _forceChromiumRedownload and resets the counter whatever the check found. Nothing is
        /// deleted here; the next rebuild in GetBrowserAsync moves the folder aside.
        /// </summary>
        public static void ReportTargetClosed(NLog.ILogger logger)
        {
            // Interlocked gives each concurrent report its own count; with the counter at 2, this
            // call gets 3 and enters the check.
            int count = Interlocked.Increment(ref _targetClosedCounter);
            logger.Info($"[PuppeteerHost] TargetClosed detected ({count}/{TARGETCLOSED_THRESHOLD})");

            if (count >= TARGETCLOSED_THRESHOLD)
            {
                logger.Warn("[PuppeteerHost] Too many TargetClosed errors. Checking Chromium integrity...");

                try
                {
                    // chromium 폴더 경로
                    string chromiumDir = FileUtils.GetChromiumPath();
                    // This only works out the install location of the revision.
                    var fetcher = new BrowserFetcherCustom(new BrowserFetcherOptions { Path = chromiumDir });
                    string revision = "884014";
                    var revisionInfo = fetcher.RevisionInfo(revision);
                    string chromeWinPath = Path.GetDirectoryName(revisionInfo.ExecutablePath);

                    // Logs and file checks run only when the revision is installed; otherwise only
                    // the not-found warning is written.
                    if (revisionInfo.Local)
                    {
                        CollectChromiumErrorLogs(chromeWinPath);

                        var missing = CheckMissingChromiumFiles(chromeWinPath);
                        if (missing.Count > 0)
                        {
                            logger.Error("[PuppeteerHost] Chromium is corrupted/missing files: {MissingFiles}", string.Join(", ", missing));
                            // 강제 재다운은 별도 플래그(_forceChromiumRedownload)로만 표시해두고, 즉시 삭제는 금지
                        }
                        else
                        {
                            logger.Info("[PuppeteerHost] Chromium files look OK. TargetClosed may be runtime issue.");
                        }
                    }
                    else
                    {
                        logger.Warn("[PuppeteerHost] Chromium not found locally.");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "[PuppeteerHost] Failed to check Chromium integrity.");
                }
                // Reached after the try even when the integrity check threw, so the flag is raised
                // in every threshold case.
                logger.Warn("[PuppeteerHost] Will force Chromium re-download.");
                _forceChromiumRedownload = true;
                // Reset so another three consecutive failures are needed before the flag is raised
                // again.
                Interlocked.Exchange(ref _targetClosedCounter, 0);
            }
        }

        /// <summary>
        /// Any successful operation breaks the streak, so only uninterrupted failures reach the
        /// threshold.
        /// </summary>
        public static void ReportSuccess()
        {
            Interlocked.Exchange(ref _targetClosedCounter, 0);
        }

        // Warm-up (page 하나 닫고, 아주 짧게 렌더)
        public static async Task<bool> WarmUpAsync(bool isInternetAvailable, NLog.ILogger logger)
        {
            PuppeteerSharp.IPage page = null;
            try
            {
                var initBrowser = await GetBrowserAsync(isInternetAvailable, logger);
                logger.Info("[PuppeteerHost] Creating new page. BrowserClosed={IsClosed}, PID={PID}", initBrowser?.IsClosed, initBrowser?.Process?.Id);

                try
                {
                    page = await CreateWarmupPageAsync(initBrowser);
                }
                catch (NullReferenceException ex)
                {
                    // shutdown/race 직후 NewPageAsync 내부 예외. 1회 재시도.
                    logger.Warn(ex, "[PuppeteerHost] NewPageAsync threw NullReferenceException. Restarting browser and retrying once.");

                    // CloseAsyncSafe clears _browser, so the following GetBrowserAsync call takes
                    // the rebuild path and returns a fresh instance.
                    await CloseAsyncSafe();
                    initBrowser = await GetBrowserAsync(isInternetAvailable, logger);
                    page = await CreateWarmupPageAsync(initBrowser);
                }

                // The token only stops the 10-second timer once the content is set; on a timeout,
                // SetContentAsync is not awaited and the page is closed in finally.
                CancellationTokenSource cts = new CancellationTokenSource();
                try
                {
                    logger.Info("[PuppeteerHost] Setting page content. BrowserClosed={IsClosed}", initBrowser?.IsClosed);
                    var contentTask = page.SetContentAsync("<html><body>warmup</body></html>");
                    var timeoutTask = Task.Delay(10000, cts.Token);
                    var completed = await Task.WhenAny(contentTask, timeoutTask);
                    if (completed == contentTask)
                    {
                        cts.Cancel();
                        await contentTask;
                    }
                    else
                    {
                        throw new PuppeteerSharp.PuppeteerException("SetContentAsync timeout");
                    }
                }
                finally
                {
                    cts.Dispose();
                }

                logger.Info("[PuppeteerHost] Warm-up page rendered successfully.");
                return true;
            }
            catch (AgentModel.Model.Exceptions.ChromiumBlockedByPolicyException bex)
            {
                logger.Warn(bex, "[PuppeteerHost] Warm-up failed because Chromium was blocked by Windows application control policy.");
                return false;
            }
            catch (PuppeteerSharp.PuppeteerException ex) when (ex.Message.Contains("timeout"))
            {
                logger.Warn(ex, "[PuppeteerHost] Warm-up timed out while initializing page.");
                return false;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[PuppeteerHost] Warm-up failed during browser/page initialization.");
                return false;
            }
            finally
            {
                if (page != null)
                {
                    try
                    {
                        // 페이지가 살아있다면 닫기(실패해도 무시)
                        await page.CloseAsync();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns the names of required files that are absent from the given folder, or an empty
        /// list when all are present. On Unix only the chrome launcher is expected; elsewhere a
        /// fixed list of Windows runtime files is checked. The sizes of the files found are logged
        /// with the result. A null folder makes Path.Combine throw.
        /// </summary>
        public static List<string> CheckMissingChromiumFiles(string chromeWinPath)
        {
            NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
            var sw = Stopwatch.StartNew();

            var requiredFiles = Environment.OSVersion.Platform == PlatformID.Unix
                ? new[] { "chrome" } // the launcher of the system's Chromium (BrowserFetcherCustom)
                : new[]
            {
                "chrome.exe", "chrome.dll", "chrome_elf.dll",
                "resources.pak", "icudtl.dat", "v8_context_snapshot.bin",
                "chrome_100_percent.pak", "chrome_200_percent.pak",
                "D3DCompiler_47.dll", "libEGL.dll", "libGLESv2.dll",
                "vk_swiftshader.dll", "vk_swiftshader_icd.json"
            };

            var missing = new List<string>();
            var existingMessages = new List<string>();

            foreach (var file in requiredFiles)
            {
                string path = Path.Combine(chromeWinPath, file);
                if (File.Exists(path))
                {
                    // Sizes use FormatSize, for example 1536 bytes logged as 1.50 KB.
                    string size = FormatSize(new FileInfo(path).Length);
                    existingMessages.Add($"{file} ({size})");
                }
                else
                {
                    missing.Add(file);
                }
            }

            sw.Stop();

            if (missing.Count > 0)
            {
                logger.Warn($"[ChromiumCheck] Done in {sw.Elapsed.TotalMilliseconds}ms\n"
                    + $"Missing: {string.Join(", ", missing)}\n"
                    + $"OK: {string.Join(", ", existingMessages)}");
            }
            else
            {
                logger.Info($"[ChromiumCheck] Done in {sw.Elapsed.TotalMilliseconds}ms\n"
                    + $"All required files are present\nFiles: {string.Join(", ", existingMessages)}");
            }

            return missing; // 호출부에서 {MissingFiles} placeholder 채우도록
        }

        /// <summary>
        /// Accepts either the executable path or its folder. It reads the last 50 lines of
        /// debug.log and chrome_debug.log there and logs those containing ERROR and a prefix built
        /// from the current local month, day and hour. Errors inside are logged rather than thrown.
        /// </summary>
        public static void CollectChromiumErrorLogs(string chromeWinPath)
        {
            NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

            // executablePath가 들어온 경우 폴더로 보정
            if (File.Exists(chromeWinPath))
                chromeWinPath = Path.GetDirectoryName(chromeWinPath);

            try
            {
                DateTime now = DateTime.Now;
                // The prefix is an opening bracket, MMdd, a slash and HH; for hour 14 it ends in
                // /14, so lines stamped in the previous hour are dropped even when they fall
                // within the last 50.
                string prefix = $"[{now:MMdd}/{now:HH}";

                // 필요하면 더 추가 가능
                string[] logFiles =
                {
                    Path.Combine(chromeWinPath, "debug.log"),
                    Path.Combine(chromeWinPath, "chrome_debug.log"),
                };

                var collected = new List<string>();

                foreach (var file in logFiles)
                {
                    if (!File.Exists(file)) continue;

                    // The 50-line tail keeps the cost small for large log files, but it also means
                    // older errors in the file are never seen.
                    foreach (var line in ReadLastLinesFast(file, 50))
                    {
                        // 조건 완화: ERROR만 잡기
                        if (line.Contains(prefix) && line.Contains("ERROR"))
                        {
                            collected.Add($"[{Path.GetFileName(file)}] {line}");
                        }
                    }
                }

                // Nothing is logged when no line matches, so silence does not show whether the log
                // files exist.
                if (collected.Count > 0)
                {
                    logger.Warn($"[ChromiumLog] Found {collected.Count} ERROR logs at {now:yyyy-MM-dd HH}:00\n"
                        + string.Join("\n", collected));
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[ChromiumLog] Failed to collect Chromium logs");
            }
        }

        /// <summary>
        /// Subscribes three handlers to a new page: errors raised by the page's scripts, failed
        /// requests (logged without details) and the page's close. They stay attached for the life
        /// of the page.
        /// </summary>
        private static void AttachLogging(PuppeteerSharp.IPage page)
        {
            NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

            logger.Info("[PuppeteerHost] [Page] Created");

            page.PageError += (_, e) =>
            {
                logger.Error("[PuppeteerHost] [Page] PageError: " + e.Message);
            };

            page.RequestFailed += (_, e) =>
            {
                logger.Warn("[PuppeteerHost] [Page] RequestFailed");
            };

            page.Close += (_, e) =>
            {
                logger.Info("[PuppeteerHost] [Page] Closed");
            };
        }

        /// <summary>
        /// Binary units with two decimals: 1023 stays 1023 B, 1536 gives 1.50 KB and 1048576 gives
        /// 1.00 MB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024 * 1024)
                return $"{bytes / (1024.0 * 1024.0):F2} MB";
            if (bytes >= 1024)
                return $"{bytes / 1024.0:F2} KB";
            return $"{bytes} B";
        }

        /// <summary>
        /// Walks the file backwards one byte at a time, collecting bytes until a newline and then
        /// reversing them into a UTF-8 line. It stops after maxLines newlines or at the start of
        /// the file, adds any leftover bytes as the earliest line and reverses the list into file
        /// order. FileShare.ReadWrite lets it read a log another process still has open for
        /// writing.
        /// </summary>
        private static List<string> ReadLastLinesFast(string path, int maxLines = 200)
        {
            var lines = new List<string>();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // An empty file gives -1, so the loop never runs and an empty list is returned.
                long pos = fs.Length - 1;
                int count = 0;
                var buffer = new List<byte>();

                while (pos >= 0 && count < maxLines)
                {
                    fs.Seek(pos, SeekOrigin.Begin);
                    int b = fs.ReadByte();
                    // A trailing newline yields an empty last line that counts toward maxLines:
                    // "a\nb\n" returns "a", "b" and "". A carriage return stays at the end of its
                    // line.
                    if (b == '\n')
                    {
                        // 줄바꿈 → 완성된 라인 추가
                        buffer.Reverse();
                        lines.Add(Encoding.UTF8.GetString(buffer.ToArray()));
                        buffer.Clear();
                        count++;
                    }
                    else
                    {
                        buffer.Add((byte)b);
                    }
                    pos--;
                }

                // 파일 시작까지 왔는데 마지막 줄이 남아있으면 추가
                if (buffer.Count > 0)
                {
                    buffer.Reverse();
                    lines.Add(Encoding.UTF8.GetString(buffer.ToArray()));
                }
            }
            lines.Reverse();
            return lines;
        }

        /// <summary>
        /// Keeps only the newest *_broken_* folder in the given parent, by creation time, and
        /// deletes the rest. Each delete failure is logged and the loop continues, so three broken
        /// folders leave one, or more if a delete fails.
        /// </summary>
        private static void CleanupBrokenChromiumFolders(string chromiumParent, NLog.ILogger logger)
        {
            try
            {
                var brokenDirs = Directory
                    .GetDirectories(chromiumParent, "*_broken_*")
                    .OrderByDescending(x => Directory.GetCreationTimeUtc(x))
                    .ToList();

                // Skip(1) spares the newest folder, which is normally the one just renamed.
                foreach (var dir in brokenDirs.Skip(1))
                {
                    try
                    {
                        Directory.Delete(dir, recursive: true);
                        logger.Info("[PuppeteerHost] Deleted old broken Chromium folder: {Folder}", dir);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "[PuppeteerHost] Failed to delete old broken Chromium folder: {Folder}", dir);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[PuppeteerHost] Failed to cleanup broken Chromium folders.");
            }
        }

        /// <summary>
        /// Kills every process whose executable lies under the install root and ends in chrome.exe,
        /// chrome_proxy.exe or crashpad_handler.exe, waiting up to five seconds for each. A process
        /// whose path comes back empty or cannot be read is skipped, and the rest of the list
        /// continues.
        /// </summary>
        public static void KillChromiumProcesses(NLog.ILogger logger)
        {
            try
            {
                var chromiumRoot = FileUtils.GetChromiumPath();

                foreach (var proc in Process.GetProcesses())
                {
                    try
                    {
                        // Processes that cannot be inspected throw here and are logged at Debug
                        // level only.
                        var path = ProcessUtils.GetExecutablePath(proc);
                        if (string.IsNullOrEmpty(path)) continue;

                        // chromiumRoot 하위 kind 만 kill
                        if (path.StartsWith(chromiumRoot, StringComparison.OrdinalIgnoreCase) &&
                            (path.EndsWith("chrome.exe", StringComparison.OrdinalIgnoreCase) ||
                             path.EndsWith("chrome_proxy.exe", StringComparison.OrdinalIgnoreCase) ||
                             path.EndsWith("crashpad_handler.exe", StringComparison.OrdinalIgnoreCase)))
                        {
                            logger.Warn("[PuppeteerHost] Killing Chromium PID={0}", proc.Id);
                            proc.Kill();
                            proc.WaitForExit(5000);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug(ex, "[PuppeteerHost] Skipped process PID={0}", proc.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[PuppeteerHost] Failed to kill Chromium processes.");
            }
        }

        /// <summary>
        /// Walks the exception and its inner exceptions and returns true if any is
        /// ChromiumBlockedByPolicyException, or a Win32Exception with this HResult whose message
        /// contains one of the two policy phrases. Win32 messages follow the system's display
        /// language, so wording in other languages is not recognized. A null argument returns
        /// false.
        /// </summary>
        public static bool IsApplicationControlBlocked(Exception ex)
        {
            while (ex != null)
            {
                if (ex is AgentModel.Model.Exceptions.ChromiumBlockedByPolicyException)
                    return true;

                if (ex is Win32Exception w32ex &&
                    w32ex.HResult == unchecked((int)0x80004005u))
                {
                    if (w32ex.Message.Contains("애플리케이션 제어 정책") ||
                        w32ex.Message.Contains("Application control policy"))
                    {
                        return true;
                    }
                }

                ex = ex.InnerException;
            }
            return false;
        }

        /// <summary>
        /// Reads VerifiedAndReputablePolicyState under HKLM and returns true for 1 or 2 as the
        /// inline notes describe. A missing key, any other value, non-integer data or a registry
        /// error gives false.
        /// </summary>
        public static bool IsSmartAppControlEnabled()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\CI\Policy"))
                {
                    if (key == null)
                        return false;

                    var value = key.GetValue("VerifiedAndReputablePolicyState");
                    if (value is int v)
                    {
                        // 1 = Evaluation mode
                        // 2 = On
                        return v == 1 || v == 2;
                    }
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        /// <summary>
        /// Applies only to Windows 7 (NT 6.1); every other OS keeps the default socket. Keep-alive
        /// is turned off on the BCL's ClientWebSocket.
        /// </summary>
        private static void ApplyWindows7WebSocketWorkaround(LaunchOptions options)
        {
            var osVersion = Environment.OSVersion;
            if (!(osVersion.Platform == PlatformID.Win32NT &&
                  osVersion.Version.Major == 6 &&
                  osVersion.Version.Minor == 1))
                return;

            // Replaces PuppeteerSharp's socket creation for every connection made with these
            // options; each socket is connected here with its keep-alive interval set to zero.
            options.WebSocketFactory = async (uri, socketOptions, cancellationToken) =>
            {
                WebSocket client = new ClientWebSocket();
                if (client is ClientWebSocket systemClient)
                {
                    systemClient.Options.KeepAliveInterval = TimeSpan.Zero;
                    await systemClient.ConnectAsync(uri, cancellationToken);
                }
                else
                {
                    // Only the client type above can be configured here; any other type stops
                    // the connection.
                    throw new NotSupportedException("Unsupported WebSocket implementation: " + client.GetType().FullName);
                }

                return client;
            };
        }

        /// <summary>
        /// 경량 PuppeteerSharp 버전 호환 페이지 생성.
        /// 10초 이내 반환 없으면 PuppeteerException 유발.
        /// </summary>
        private static async Task<PuppeteerSharp.IPage> CreateWarmupPageAsync(IBrowser targetBrowser)
        {
            // On the timeout path the NewPageAsync task is not awaited here; after the page wins,
            // the cancellation stops the 10-second timer.
            using (var pageCts = new CancellationTokenSource())
            {
                Task<PuppeteerSharp.IPage> pageTask = targetBrowser.NewPageAsync();
                Task delayTask = Task.Delay(10000, pageCts.Token);
                var completed = await Task.WhenAny(pageTask, delayTask);
                if (completed != pageTask)
                {
                    throw new PuppeteerSharp.PuppeteerException("[PuppeteerHost] NewPageAsync timeout");
                }
                pageCts.Cancel();
                return await pageTask;
            }
        }

        /// <summary>
        /// Deletes the folder recursively, up to maxAttempts tries one second apart, and returns
        /// true once the folder is gone or was never there. IO and access errors are caught only
        /// while attempts remain, so a failure on the last attempt propagates instead of reaching
        /// the false return. With the default of 5, four failures wait four seconds in total and a
        /// fifth failure throws. With maxAttempts of 0 or less the loop never runs, and it logs and
        /// returns false without trying.
        /// </summary>
        public static async Task<bool> TryDeleteChromiumDirectoryAsync(string chromiumPath, NLog.ILogger logger, int maxAttempts = 5)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    if (!Directory.Exists(chromiumPath))
                        return true;

                    Directory.Delete(chromiumPath, recursive: true);
                    logger.Info(
                        "[TryDeleteChromium] Chromium directory deleted successfully on attempt {Attempt}.",
                        attempt);
                    return true;
                }
                catch (IOException ex) when (attempt < maxAttempts)
                {
                    logger.Warn(
                        ex,
                        "[TryDeleteChromium] Chromium directory is still in use. Retrying delete ({Attempt}/{MaxAttempts})...",
                        attempt,
                        maxAttempts);
                    await Task.Delay(1000);
                }
                catch (UnauthorizedAccessException ex) when (attempt < maxAttempts)
                {
                    logger.Warn(
                        ex,
                        "[TryDeleteChromium] Chromium directory cannot be deleted yet. Retrying delete ({Attempt}/{MaxAttempts})...",
                        attempt,
                        maxAttempts);
                    await Task.Delay(1000);
                }
            }

            logger.Error(
                "[TryDeleteChromium] Failed to delete Chromium directory after {MaxAttempts} attempts: {ChromiumDir}",
                maxAttempts,
                chromiumPath);
            return false;
        }
    }
}
