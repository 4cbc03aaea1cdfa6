/*
 * Checks a release feed through Velopack's UpdateManager and applies any update already waiting
 * for a restart. Otherwise it downloads the newest full package itself into the local packages
 * folder, then applies it and restarts. CheckAppUpdatesAsync holds a static semaphore for its
 * whole run, so overlapping calls run one after another. The download writes to a .partial file,
 * resumes it with Range requests over up to ten attempts, and checks length and SHA1 before
 * renaming it to the package name. ReadWithStallTimeoutAsync aborts reads that stall. Errors
 * inside the check are logged and swallowed.
 */
using NLog;
using Sentry;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Utils;
using Velopack;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// The only shared state is the lock below, so callers need no setup before calling
    /// CheckAppUpdatesAsync.
    /// </summary>
    public static class UpdateDownloader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds one permit, so a second caller waits until the first check, including any
        /// download, finishes. The finally releases it even on early returns.
        /// </summary>
        private static readonly SemaphoreSlim _updateLock = new SemaphoreSlim(1, 1);

        public static async Task CheckAppUpdatesAsync()
        {
            // Awaited outside the try, so the finally only releases a permit that was actually
            // acquired.
            await _updateLock.WaitAsync();
            try
            {
                logger.Info("Checking for pending updates and new versions");

                var mgr = new UpdateManager(
                    "https://updates.example/acceptance-releases/",
                    null,
                    null);
                
                // When the app was not installed through the updater there is nothing to apply to,
                // so the check ends here.
                if (!mgr.IsInstalled)
                {
                    logger.Info("Application is not installed - skipping update check");
                    return;
                }

                // 1) 설치 전 pending (다운로드 후 적용 대기 업데이트가 있으면)
                if (mgr.UpdatePendingRestart != null)
                {
                    // Sets UpgradeRequired and saves it through SafeSaveSettings before
                    // ApplyUpdatesAndRestart ends the process. This way the new version starts
                    // with the flag already stored.
                    Properties.Settings.Default.UpgradeRequired = true;
                    UserConfigMigrationHelper.SafeSaveSettings();

                    // Set before applying, so the flag is already true when the process exits for
                    // the update.
                    Common.AppState.IsShuttingDown = true;
                    mgr.ApplyUpdatesAndRestart(mgr.UpdatePendingRestart);
                    return;
                }

                // 2) 원격 업데이트 확인 (startup 체크)
                var update = await mgr.CheckForUpdatesAsync();
                if (update != null)
                {
                    var tgt = update.TargetFullRelease;

                    // TargetFullRelease may be null, and a missing file name ends the check
                    // without downloading. Past this point tgt is never null.
                    string fileName = tgt?.FileName;

                    if (string.IsNullOrWhiteSpace(fileName))
                    {
                        logger.Error("Update package file name is empty.");
                        return;
                    }

                    // ====== 고정: 단일 릴리스 URL (HTTP Range 지원 파일서버) ======
                    const string releaseBaseUrl = "https://updates.example/acceptance-releases/";
                    // TrimEnd keeps exactly one slash between the base and the file name.
                    string downloadUrl = releaseBaseUrl.TrimEnd('/') + "/" + fileName;

                    // ====== 고정: 로컬 저장 경로 (%LOCALAPPDATA%\PillGaltavoAgent2\packages) ======
                    string localAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // Packages go under the local application data folder, in BeltaDex\packages.
                    string packagesDir = Path.Combine(localAppDataFolder, "BeltaDex", "packages");

                    if (!Directory.Exists(packagesDir))
                    {
                        Directory.CreateDirectory(packagesDir);
                    }

                    // The release file name is reused as the local name, so repeated checks for
                    // the same release resume the same .partial file.
                    string destinationPath = Path.Combine(packagesDir, fileName);

                    // 3) 다운로드: .partial에 이어받기 후 원본 nupkg로 이동
                    await DownloadUpdateWithResumeAsync(
                        downloadUrl,
                        destinationPath,
                        tgt != null ? tgt.Size : 0L,
                        tgt != null ? tgt.SHA1 : null);

                    // 4) 다운로드 완료 후 pending이 생겼으면 적용 & 재시작
                    if (mgr.UpdatePendingRestart != null)
                    {
                        logger.Info($"Update ready - applying updates");

                        SplashForm.CloseSplashForm(); // 혹시 모를 스플래시 닫기

                        // Blocks until the user dismisses the message, so the restart waits for
                        // that acknowledgement.
                        ShowUpdateReadyMessage();

                        Common.AppState.IsShuttingDown = true;
                        mgr.ApplyUpdatesAndRestart(mgr.UpdatePendingRestart);
                        return;
                    }
                }
                else
                {
                    logger.Info("No updates available. Running latest version.");
                }
            }
            catch (Exception ex)
            {
                // Passes the message through MaskHelper.MaskUrlsInMessage before logging and
                // swallows the exception, so an update failure does not stop the caller.
                string maskedMessage = MaskHelper.MaskUrlsInMessage(ex.Message);
                logger.Error(ex, maskedMessage);
                // 실패해도 앱 실행에는 지장을 주지 않도록 그냥 마무리
            }
            finally
            {
                _updateLock.Release();
            }
        }

        /// <summary>
        /// .partial 파일로 이어받기, 검증 후 원본 파일로 이동
        /// </summary>
        private static async Task<string> DownloadUpdateWithResumeAsync(
            string url,
            string destinationPath,
            long expectedSize,
            string expectedSha1)
        {
            // The .partial file survives between attempts and between runs, so an interrupted
            // download resumes from its current length.
            string partialPath = destinationPath + ".partial";
            string dir = Path.GetDirectoryName(destinationPath);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Measured once for all attempts, so the final elapsed time and average speed include
            // retries and waits.
            DateTime downloadStartTime = DateTime.UtcNow;
            int attempts = 0;

            using (HttpClient httpClient = new HttpClient())
            {
                // Disables the client-wide timeout so long bodies are not cut off. The 60-second
                // token below is passed only to SendAsync, and stalls while reading the body are
                // handled by ReadWithStallTimeoutAsync.
                httpClient.Timeout = Timeout.InfiniteTimeSpan;

                // Backoff grows linearly: a failed attempt n waits n × 2 s. Attempt 3 waits 6 s,
                // and the nine waits before attempt 10 add up to 90 s.
                const int retryWaitStepMs = 2000;

                for (int attempt = 1; attempt <= 10; attempt++)
                {
                    attempts = attempt;
                    long existingLength = 0;
                    // Re-reads the resume offset from disk on each attempt, so bytes written
                    // before a failure are kept.
                    if (File.Exists(partialPath))
                    {
                        existingLength = new FileInfo(partialPath).Length;
                    }

                    logger.Info($"Update download attempt {attempt}/{10} started. Resuming from {existingLength / 1024.0 / 1024.0:F1} MB.");

                    try
                    {
                        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                        {
                            if (existingLength > 0)
                            {
                                // The open-ended range "bytes=N-" asks for everything from the
                                // first missing byte.
                                request.Headers.Range = new RangeHeaderValue(existingLength, null);
                            }

                            using (CancellationTokenSource requestTimeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                            using (HttpResponseMessage response = await httpClient.SendAsync(
                                request,
                                HttpCompletionOption.ResponseHeadersRead,
                                requestTimeoutCts.Token))
                            {
                            // The server rejected the offset. The partial is accepted only if it
                            // passes the size and SHA1 check; otherwise it is deleted and the next
                            // attempt starts from zero.
                            if (existingLength > 0 &&
                                response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                            {
                                // 이전 다운로드에서 .partial까지 정상 완료된 경우로 간주하고 검증 후 마무리
                                if (IsValidUpdatePackage(partialPath, expectedSize, expectedSha1))
                                {
                                    if (File.Exists(destinationPath))
                                    {
                                        File.Delete(destinationPath);
                                    }
                                    File.Move(partialPath, destinationPath);
                                    logger.Info("Completed update package recovered from HTTP 416.");
                                    return destinationPath;
                                }

                                logger.Warn("HTTP 416 received for an invalid partial package. Restarting download.");
                                if (File.Exists(partialPath))
                                {
                                    File.Delete(partialPath);
                                }

                                await Task.Delay(attempt * retryWaitStepMs);
                                continue;
                            }

                            // Fresh downloads, and resumes that did not get 200, must be 2xx here.
                            // A resumed 200 is let through so the branch below can restart from
                            // zero.
                            if (existingLength <= 0 || response.StatusCode != HttpStatusCode.OK)
                            {
                                response.EnsureSuccessStatusCode();
                            }

                            if (existingLength > 0 && response.StatusCode == HttpStatusCode.OK)
                            {
                                // 서버가 Range를 무시하고 전체 파일(200 OK)을 보낸 경우
                                logger.Warn("Server returned HTTP 200 for a range request. Restarting download from zero.");
                                // A zero offset makes totalLength come from Content-Length and
                                // switches the file to Create mode, which truncates the stale
                                // partial.
                                existingLength = 0;
                            }
                            else if (existingLength > 0)
                            {
                                if (response.StatusCode != HttpStatusCode.PartialContent)
                                {
                                    throw new HttpRequestException("Unexpected HTTP status for resumed update download: " + (int)response.StatusCode);
                                }

                                ContentRangeHeaderValue contentRange = response.Content.Headers.ContentRange;
                                long? responseContentLength = response.Content.Headers.ContentLength;

                                // Example: with 4,000,000 bytes on disk, "bytes
                                // 4000000-9999999/10000000" passes. From equals the offset, To is
                                // below the total, and a Content-Length of 6,000,000 equals To −
                                // From + 1. Any other start would splice the wrong bytes onto the
                                // partial.
                                bool hasValidResumeRange =
                                    contentRange != null
                                    && contentRange.HasRange
                                    && contentRange.HasLength
                                    && contentRange.From.HasValue
                                    && contentRange.To.HasValue
                                    && contentRange.From.Value == existingLength
                                    && contentRange.To.Value >= contentRange.From.Value
                                    && contentRange.To.Value < contentRange.Length.Value
                                    && (!responseContentLength.HasValue
                                        || responseContentLength.Value == (contentRange.To.Value - contentRange.From.Value + 1));

                                if (!hasValidResumeRange)
                                {
                                    throw new IOException("Server returned an invalid Content-Range for resumed update download.");
                                }
                            }

                            long responseContentLengthValue = response.Content.Headers.ContentLength ?? 0;
                            // On a resume, totalLength is the whole file size from Content-Range,
                            // so it is later compared with the full partial length. On a fresh
                            // download, a missing Content-Length gives 0, which turns the size
                            // check off.
                            long totalLength = existingLength > 0
                                ? (response.Content.Headers.ContentRange.Length ?? 0)
                                : responseContentLengthValue;
                            // Append continues the existing partial; Create makes a new file or
                            // truncates the old one.
                            FileMode fileMode = existingLength > 0 ? FileMode.Append : FileMode.Create;

                            using (Stream inputStream = await response.Content.ReadAsStreamAsync())
                            using (FileStream outputStream = new FileStream(
                                partialPath,
                                fileMode,
                                FileAccess.Write,
                                FileShare.None,
                                1024 * 1024,
                                true))
                            {
                                byte[] buffer = new byte[1024 * 1024];
                                // Counts from the resume offset, so the logged progress and
                                // percentage describe the whole file.
                                long downloaded = existingLength;

                                DateTime lastProgressLogTime = DateTime.UtcNow;

                                DateTime lastSpeedTime = DateTime.UtcNow;
                                long lastSpeedBytes = downloaded;
                                double currentSpeedMbPerSecond = 0.0;

                                int bytesRead;
                                // Each read gets 30 seconds. A stall throws TimeoutException,
                                // which the catch below turns into a retry that resumes from the
                                // bytes already written.
                                while ((bytesRead = await ReadWithStallTimeoutAsync(
                                    inputStream,
                                    buffer,
                                    0,
                                    buffer.Length,
                                    response,
                                    30)) > 0)
                                {
                                    await outputStream.WriteAsync(buffer, 0, bytesRead);
                                    downloaded += bytesRead;

                                    DateTime now = DateTime.UtcNow;

                                    // 속도 측정
                                    double speedElapsedSeconds = (now - lastSpeedTime).TotalSeconds;
                                    // Recomputes speed at most once per second from the bytes
                                    // since the last sample: 3 MiB in 1.5 s gives 2.00 MB/s.
                                    if (speedElapsedSeconds >= 1.0)
                                    {
                                        long deltaBytes = downloaded - lastSpeedBytes;
                                        currentSpeedMbPerSecond = deltaBytes / speedElapsedSeconds / 1024.0 / 1024.0;
                                        lastSpeedTime = now;
                                        lastSpeedBytes = downloaded;
                                    }

                                    // 10초 주기로만 진행률 로그
                                    if ((now - lastProgressLogTime).TotalSeconds >= 10.0)
                                    {
                                        double downloadedMb = downloaded / 1024.0 / 1024.0;
                                        double totalMb = totalLength / 1024.0 / 1024.0;
                                        // An integer percent of the whole file: 25 MiB of 100 MiB
                                        // logs 25%. An unknown total logs 0%.
                                        int percent = totalLength > 0
                                            ? (int)((downloaded * 100) / totalLength)
                                            : 0;

                                        logger.Info($"Update download progress: {downloadedMb:F1} MB / {totalMb:F1} MB ({percent}%), Speed: {currentSpeedMbPerSecond:F2} MB/s");

                                        lastProgressLogTime = now;
                                    }
                                }

                                await outputStream.FlushAsync();
                            }

                            // Compares the partial's size on disk, not the byte counter, with the
                            // expected total.
                            long actualLength = new FileInfo(partialPath).Length;

                            if (totalLength > 0 && actualLength != totalLength)
                            {
                                throw new IOException(
                                    $"Downloaded file is incomplete. Expected: {totalLength}, Actual: {actualLength}");
                            }

                            // The checksum runs on every finished download. A mismatch deletes the
                            // partial, so the retry starts over instead of resuming bad bytes.
                            if (!IsValidUpdatePackage(partialPath, expectedSize, expectedSha1))
                            {
                                if (File.Exists(partialPath))
                                {
                                    File.Delete(partialPath);
                                }

                                throw new IOException("Downloaded update package does not match release size or SHA1 checksum.");
                            }

                            // 정상 다운로드 완료 → .partial을 원본 파일명으로 변경
                            if (File.Exists(destinationPath))
                            {
                                // Deletes an existing package of the same name first, because
                                // File.Move without an overwrite flag throws when the target
                                // exists.
                                File.Delete(destinationPath);
                            }
                            File.Move(partialPath, destinationPath);

                            // 전체 다운로드 완료 시점에서 요약 로그
                            double totalElapsedSeconds = (DateTime.UtcNow - downloadStartTime).TotalSeconds;
                            double totalMbFinal = new FileInfo(destinationPath).Length / 1024.0 / 1024.0;
                            double avgSpeed = 0.0;
                            if (totalElapsedSeconds > 0)
                            {
                                avgSpeed = totalMbFinal / totalElapsedSeconds;
                            }

                            logger.Info($"Update download completed. Size: {totalMbFinal:F1} MB, Time: {totalElapsedSeconds:F1} seconds, Average Speed: {avgSpeed:F2} MB/s, Attempts: {attempts}");

                            return destinationPath;
                            }   // using response
                            }   // using request
                        }   // try
                    catch (Exception ex)
                    {
                        // Records how far the partial got, for the log only. The file is kept so
                        // the next attempt resumes from it.
                        long partialLength = 0;
                        if (File.Exists(partialPath))
                        {
                            partialLength = new FileInfo(partialPath).Length;
                        }

                        // The tenth failure is rethrown to CheckAppUpdatesAsync, which logs it and
                        // gives up for this run. The loop can also end without a throw when the
                        // last attempt takes the 416 restart branch, which reaches the IOException
                        // after the loop.
                        if (attempt >= 10)
                        {
                            double totalElapsedSeconds = (DateTime.UtcNow - downloadStartTime).TotalSeconds;
                            double downloadedMb = partialLength / 1024.0 / 1024.0;
                            logger.Error(ex, $"Update download failed. Downloaded: {downloadedMb:F1} MB, Time: {totalElapsedSeconds:F1} seconds, Attempts: {attempt}/{10}");
                            throw;
                        }

                        logger.Debug(ex, $"Update download attempt {attempt}/{10} failed. Partial size: {partialLength / 1024.0 / 1024.0:F1} MB. Retrying with resume.");

                        await Task.Delay(attempt * retryWaitStepMs);
                    }
                }
            }

            // 정상 경로에서는 도달하지 않음
            throw new IOException("Update download failed.");
        }

        private static bool IsValidUpdatePackage(string filePath, long expectedSize, string expectedSha1)
        {
            // Fails at once when the file is missing, the expected size is not positive, or no
            // SHA1 is given. A release without these values is never accepted.
            if (!File.Exists(filePath) || expectedSize <= 0 || string.IsNullOrWhiteSpace(expectedSha1))
            {
                return false;
            }

            FileInfo fileInfo = new FileInfo(filePath);
            // Checks length first, so a wrong-sized file is rejected without hashing it.
            if (fileInfo.Length != expectedSize)
            {
                return false;
            }

            using (SHA1 sha1 = SHA1.Create())
            using (FileStream fileStream = File.OpenRead(filePath))
            {
                // BitConverter yields dash-separated hex such as "AB-CD". Dashes are removed on
                // both sides and case is ignored, so the expected value may come in either case,
                // with or without dashes.
                string actualSha1 = BitConverter.ToString(sha1.ComputeHash(fileStream))
                    .Replace("-", string.Empty);
                string normalizedExpected = expectedSha1.Replace("-", string.Empty).Trim();
                return string.Equals(actualSha1, normalizedExpected, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static async Task<int> ReadWithStallTimeoutAsync(
            Stream inputStream,
            byte[] buffer,
            int offset,
            int count,
            HttpResponseMessage response,
            int timeoutSeconds)
        {
            // The read gets no cancellation token; racing it against the delay is what detects a
            // stall.
            Task<int> readTask = inputStream.ReadAsync(buffer, offset, count, CancellationToken.None);
            Task delayTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));
            Task completed = await Task.WhenAny(readTask, delayTask);

            // On timeout, the response and stream are disposed to tear down the connection and end
            // the pending read.
            if (!ReferenceEquals(completed, readTask))
            {
                try { response.Dispose(); } catch { }
                try { inputStream.Dispose(); } catch { }
                // Observes the abandoned read's exception, so a faulted read is not left as an
                // unobserved task exception. The options make this run only when the read faults.
                readTask.ContinueWith(
                    task => { var ignored = task.Exception; },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
                    TaskScheduler.Default);
                throw new TimeoutException("Update download stalled for " + timeoutSeconds + " seconds.");
            }

            // Awaiting the already finished task returns its byte count or rethrows its exception.
            return await readTask;
        }

        private static void ShowUpdateReadyMessage()
        {
            // Form.ActiveForm is null when no form of this app is active. That case goes straight
            // to the ownerless message at the end.
            Form owner = Form.ActiveForm;

            if (owner != null)
            {
                try
                {
                    // A form being torn down cannot own a dialog, so the message is shown without
                    // an owner.
                    if (owner.IsDisposed || owner.Disposing)
                    {
                        MessageBox.Show(
                            Properties.Resources.UpdateReadyMessage,
                            Properties.Resources.UpdateReady,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);

                        return;
                    }

                    // Off the UI thread, the dialog is marshaled to the owner's thread, and Invoke
                    // blocks until the user dismisses it.
                    if (owner.InvokeRequired)
                    {
                        owner.Invoke(new Action(() =>
                        {
                            MessageBox.Show(
                                owner,
                                Properties.Resources.UpdateReadyMessage,
                                Properties.Resources.UpdateReady,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }));
                        return;
                    }

                    MessageBox.Show(
                        owner,
                        Properties.Resources.UpdateReadyMessage,
                        Properties.Resources.UpdateReady,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    return;
                }
                catch (Exception ex)
                {
                    // Any failure while showing with an owner falls through to the ownerless
                    // message below.
                    logger.Warn(ex, "Unable to show update ready message with owner. Showing message without owner.");
                }
            }

            MessageBox.Show(
                Properties.Resources.UpdateReadyMessage,
                Properties.Resources.UpdateReady,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
}
