/*
 * Makes sure a WebView2 browser runtime is available before the application uses it. On Windows 7,
 * only a fixed-version runtime unpacked under the application's base folder per process
 * architecture counts. On Windows 10/11, that local copy or a runtime registered under EdgeUpdate
 * in the registry counts. EnsureRuntimeAsync downloads a zip with retries into a temporary folder,
 * extracts it, checks for msedgewebview2.exe, moves the tree into place, and deletes the temporary
 * folder whatever happens. GetBrowserExecutableFolder then tells callers which local folder to
 * use, or null when there is none.
 */
using Microsoft.Win32;
using BeltaDex.Properties;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaDex.WebView
{
    public static class WebView2RuntimeManager
    {
        // === Windows 7 ===
        private static readonly string Win7X86DownloadUrl =
            Settings.Default.WebView2RuntimeX86DownloadUrl;

        /// <summary>
        /// The URLs are read from application settings once, when the class is first touched.
        /// Windows 7 has no arm64 entry, so GetDownloadUrl throws for arm64 there.
        /// </summary>
        private static readonly string Win7X64DownloadUrl =
            Settings.Default.WebView2RuntimeX64DownloadUrl;

        // === Windows 10 / 11 ===
        private static readonly string Win10X86DownloadUrl =
            Settings.Default.Win10WebView2RuntimeX86DownloadUrl;

        private static readonly string Win10X64DownloadUrl =
            Settings.Default.Win10WebView2RuntimeX64DownloadUrl;

        private static readonly string Win10Arm64DownloadUrl =
            Settings.Default.Win10WebView2RuntimeArm64DownloadUrl;

        // === Common Runtime Settings ===
        private const string RuntimeDirectoryName = "WebView2Runtime";

        private const string WebView2ExecutableName = "msedgewebview2.exe";

        /// <summary>
        /// Used both as the FileStream buffer size and as the size of each read chunk in
        /// DownloadFileAsync.
        /// </summary>
        private const int DownloadBufferSize = 81920;

        /// <summary>
        /// Total tries, not extra retries: with 3 there are two waits between attempts.
        /// </summary>
        private const int MaxDownloadAttempts = 3;

        private const string Win7RuntimeVersion = "109.0.1518.78";

        /// <summary>
        /// The version strings appear only in the temporary zip name and in ValidateRuntime's error
        /// message. Nothing compares them against the files on disk.
        /// </summary>
        private const string Win10RuntimeVersion = "153.0.4234.32";

        /// <summary>
        /// One client is shared by all downloads. Its timeout is infinite, so a slow download is
        /// bounded only by the caller's cancellation token.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();

        /// <summary>
        /// Progress reports run 0–80 during the download, then 80 after it, 95 after extraction and
        /// 100 when finished. On an unsupported OS the method returns without reporting anything.
        /// </summary>
        public static async Task EnsureRuntimeAsync(
            IProgress<int> progress = null,
            Action<string> updateStatus = null,
            CancellationToken cancellationToken = default)
        {
            if (!IsWindows7() && !IsWindows10Or11())
            {
                return;
            }

            // On Windows 10/11 a registry-registered runtime also makes this true, so no download
            // happens even though no local folder exists.
            if (IsRuntimeReady())
            {
                progress?.Report(100);
                return;
            }

            var arch = GetArchitecture();
            var runtimeFolder = GetRuntimeFolder();

            var version = GetRuntimeVersion();
            var downloadUrl = GetDownloadUrl(arch);

            // The temporary folder sits beside the final runtime folder under the base directory,
            // so the later Directory.Move stays on one volume, which Directory.Move requires.
            var tempRootFolder = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "WebView2Runtime.tmp");

            var tempExtractFolder = Path.Combine(tempRootFolder, arch);

            var tempZipPath = Path.Combine(
                tempRootFolder,
                $"WebView2Runtime-{version}-{arch}.zip");

            try
            {
                // Wipes leftovers from an earlier interrupted run, so a stale zip or a partly
                // extracted tree is never reused.
                PrepareTemporaryFolder(tempRootFolder);

                updateStatus?.Invoke("필수 구성 요소를 준비 중...");

                await DownloadWithRetryAsync(
                    downloadUrl,
                    tempZipPath,
                    progress,
                    updateStatus,
                    cancellationToken).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();

                progress?.Report(80);

                updateStatus?.Invoke("필수 구성 요소를 설치 중...");

                ExtractRuntime(tempZipPath, tempExtractFolder);

                cancellationToken.ThrowIfCancellationRequested();

                progress?.Report(95);

                // Checking the extracted tree first means an archive without msedgewebview2.exe at
                // its root throws here, before InstallRuntime deletes the existing runtime folder.
                ValidateRuntime(tempExtractFolder);

                InstallRuntime(tempExtractFolder, runtimeFolder);

                ValidateRuntime(runtimeFolder);

                progress?.Report(100);
            }
            finally
            {
                // Runs after success, failure or cancellation. Any error while deleting is
                // swallowed so it cannot hide the original exception.
                TryDeleteDirectory(tempRootFolder);
            }
        }

        /// <summary>
        /// Windows 7 is NT version 6.1; any other major or minor value returns false.
        /// </summary>
        public static bool IsWindows7()
        {
            var version = Environment.OSVersion;

            return version.Platform == PlatformID.Win32NT &&
                   version.Version.Major == 6 &&
                   version.Version.Minor == 1;
        }

        /// <summary>
        /// Uses the process architecture, not the OS architecture: a 32-bit process on 64-bit
        /// Windows yields "x86" and gets the x86 runtime.
        /// </summary>
        public static string GetArchitecture()
        {
            var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;

            if (arch == System.Runtime.InteropServices.Architecture.X86)
            {
                return "x86";
            }
            else if (arch == System.Runtime.InteropServices.Architecture.X64)
            {
                return "x64";
            }
            else if (arch == System.Runtime.InteropServices.Architecture.Arm64)
            {
                return "arm64";
            }

            // Any other value, such as 32-bit Arm, throws. The exception propagates out of
            // GetRuntimeFolder, IsRuntimeReady and EnsureRuntimeAsync.
            throw new PlatformNotSupportedException($"Unsupported process architecture: {arch}");
        }

        /// <summary>
        /// Example: for an x64 process this is &lt;base directory&gt;\WebView2Runtime\x64.
        /// </summary>
        public static string GetRuntimeFolder()
        {
            return Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                RuntimeDirectoryName,
                GetArchitecture());
        }

        public static string GetRuntimeVersion()
        {
            if (IsWindows7())
            {
                return Win7RuntimeVersion;
            }

            if (IsWindows10Or11())
            {
                return Win10RuntimeVersion;
            }

            // Empty on other systems. The value only feeds file names and messages.
            return string.Empty;
        }

        public static string GetRuntimeExecutablePath()
        {
            return Path.Combine(GetRuntimeFolder(), WebView2ExecutableName);
        }

        public static bool IsRuntimeReady()
        {
            if (IsWindows7())
            {
                return IsLocalRuntimeReady();
            }

            return IsWindows10Or11() && IsWebView2RuntimeAvailable();
        }

        /// <summary>
        /// On Windows 7 this returns the local folder or throws FileNotFoundException when the exe
        /// is absent. On Windows 10/11 it returns the local folder only if the exe exists,
        /// otherwise null.
        /// </summary>
        public static string GetBrowserExecutableFolder()
        {
            if (IsWindows7())
            {
                var runtimeFolder = GetRuntimeFolder();
                ValidateRuntime(runtimeFolder);

                return runtimeFolder;
            }

            if (IsWindows10Or11() && IsLocalRuntimeReady())
            {
                var runtimeFolder = GetRuntimeFolder();
                ValidateRuntime(runtimeFolder);

                return runtimeFolder;
            }

            return null;
        }

        /// <summary>
        /// Gzip and deflate responses are decompressed transparently, so byte counts refer to the
        /// decoded stream.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                         System.Net.DecompressionMethods.Deflate
            };

            return new HttpClient(handler)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
        }

        /// <summary>
        /// Any unmatched combination falls through to the throw, including arm64 on Windows 7 and
        /// any OS that is neither 7 nor 10/11.
        /// </summary>
        private static string GetDownloadUrl(string architecture)
        {
            if (IsWindows7())
            {
                switch (architecture)
                {
                    case "x86":
                        return Win7X86DownloadUrl;

                    case "x64":
                        return Win7X64DownloadUrl;
                }
            }
            else if (IsWindows10Or11())
            {
                switch (architecture)
                {
                    case "x86":
                        return Win10X86DownloadUrl;

                    case "x64":
                        return Win10X64DownloadUrl;

                    case "arm64":
                        return Win10Arm64DownloadUrl;
                }
            }

            throw new PlatformNotSupportedException($"Unsupported OS or architecture: {architecture}");
        }

        private static void PrepareTemporaryFolder(string tempFolder)
        {
            TryDeleteDirectory(tempFolder);
            Directory.CreateDirectory(tempFolder);
        }

        /// <summary>
        /// Retries on any error except cancellation. With three attempts the waits are 2 s after
        /// the first failure and 4 s after the second. After the third failure the last exception
        /// is wrapped in InvalidOperationException. Cancellation during a wait also ends the loop
        /// with an exception.
        /// </summary>
        private static async Task DownloadWithRetryAsync(
            string url,
            string destinationPath,
            IProgress<int> progress,
            Action<string> updateStatus,
            CancellationToken cancellationToken)
        {
            Exception lastException = null;

            for (int attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // This status goes to the splash form directly, independent of the
                    // updateStatus callback.
                    SplashForm.UpdateStatusSafe("필수 파일 다운로드를 준비하는 중...");

                    // Removes the partial file from the previous attempt before writing again.
                    TryDeleteFile(destinationPath);

                    await DownloadFileAsync(
                        url,
                        destinationPath,
                        progress,
                        updateStatus,
                        cancellationToken).ConfigureAwait(false);

                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    TryDeleteFile(destinationPath);

                    if (attempt >= MaxDownloadAttempts)
                    {
                        break;
                    }

                    await Task.Delay(
                        TimeSpan.FromSeconds(attempt * 2),
                        cancellationToken).ConfigureAwait(false);
                }
            }

            throw new InvalidOperationException(
                $"Failed to download WebView2 Runtime after {MaxDownloadAttempts} attempts.",
                lastException);
        }

        /// <summary>
        /// ResponseHeadersRead makes the call return once headers arrive, so the body is streamed
        /// to disk chunk by chunk instead of buffered in memory.
        /// </summary>
        private static async Task DownloadFileAsync(
            string url,
            string destinationPath,
            IProgress<int> progress,
            Action<string> updateStatus,
            CancellationToken cancellationToken)
        {
            using (var response = await HttpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken))
            {
                response.EnsureSuccessStatusCode();

                var totalBytes = response.Content.Headers.ContentLength;
                var contentType = response.Content.Headers.ContentType?.MediaType;

                // A declared length below 1 MiB (1,048,576 bytes) is rejected before anything is
                // written, and DownloadWithRetryAsync retries it like any other error. Without a
                // Content-Length header this check is skipped.
                if (totalBytes.HasValue && totalBytes.Value < 1024 * 1024)
                {
                    throw new InvalidDataException(
                        $"Unexpected download size: {totalBytes.Value:N0} bytes. " +
                        $"Content-Type: {contentType ?? "unknown"}. " +
                        $"Final URL: {response.RequestMessage.RequestUri}");
                }

                using (var inputStream = await response.Content.ReadAsStreamAsync())
                using (var outputStream = new FileStream(
                    destinationPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    DownloadBufferSize,
                    useAsync: true))
                {
                    var buffer = new byte[DownloadBufferSize];
                    long totalBytesRead = 0;
                    // Starts at -1 so the first chunk always passes the 0.3-point threshold and
                    // produces a report.
                    double lastReportedPercent = -1;

                    while (true)
                    {
                        var bytesRead = await inputStream.ReadAsync(
                            buffer,
                            0,
                            buffer.Length,
                            cancellationToken);

                        if (bytesRead <= 0)
                        {
                            break;
                        }

                        await outputStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);

                        totalBytesRead += bytesRead;

                        // Update progress only for download areas.
                        // Calculate the progress as a percentage based on the total download size;
                        // Allocate 0% to 80% to the download stage and the remainder
                        // to the Extract stage. Report an integer value for the final progress bar.

                        // Always update a status if totalBytes has a value.
                        if (totalBytes.HasValue && totalBytes.Value > 0)
                        {
                            var downloadPercent = totalBytesRead * 100.0 / totalBytes.Value;

                            // Update when increased by 0.3% or more, when nearing 100%, or at the start.
                            if (downloadPercent - lastReportedPercent >= 0.3 || downloadPercent >= 99.9)
                            {
                                double readMB = totalBytesRead / 1024.0 / 1024.0;
                                double totalMB = totalBytes.Value / 1024.0 / 1024.0;

                                updateStatus?.Invoke($"필수 구성 요소를 준비 중... {$"{readMB:F1} / {totalMB:F1} MB "}({downloadPercent:F1}%)");

                                // The multiplication is done in long before dividing. Example: 50
                                // MB read of 100 MB gives 50×80/100 = 40. Math.Min keeps the value
                                // at 80 even if more bytes arrive than declared.
                                int overallProgress = (int)(totalBytesRead * 80L / totalBytes.Value);
                                progress?.Report(Math.Min(overallProgress, 80));

                                lastReportedPercent = downloadPercent;
                            }
                        }
                        else
                        {
                            // If totalBytes has no value, show the number of MB downloaded.
                            double readMB = totalBytesRead / 1024.0 / 1024.0;
                            // With no known length, the status updates on every chunk and progress
                            // is not reported at all.
                            updateStatus?.Invoke($"필수 구성 요소를 준비 중... {readMB:F1} MB");
                        }
                    }

                    await outputStream.FlushAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// The target is recreated empty because ZipFile.ExtractToDirectory throws when a file it
        /// would write already exists.
        /// </summary>
        private static void ExtractRuntime(string zipPath, string destinationFolder)
        {
            TryDeleteDirectory(destinationFolder);
            Directory.CreateDirectory(destinationFolder);

            ZipFile.ExtractToDirectory(zipPath, destinationFolder);
        }

        /// <summary>
        /// Only the existence of msedgewebview2.exe directly in the folder is checked; the version
        /// only appears in the exception message.
        /// </summary>
        private static void ValidateRuntime(string runtimeFolder)
        {
            var executablePath = Path.Combine(runtimeFolder, WebView2ExecutableName);
            var version = GetRuntimeVersion();

            if (!File.Exists(executablePath))
            {
                throw new FileNotFoundException(
                    $"WebView2 Fixed Version Runtime {version} is invalid or incomplete.",
                    executablePath);
            }
        }

        /// <summary>
        /// Replaces the destination wholesale: the old folder is deleted, then the extracted folder
        /// is moved. The source folder no longer exists afterwards.
        /// </summary>
        private static void InstallRuntime(string sourceFolder, string destinationFolder)
        {
            var parent = Path.GetDirectoryName(destinationFolder);

            if (!Directory.Exists(parent))
            {
                Directory.CreateDirectory(parent);
            }

            TryDeleteDirectory(destinationFolder);

            Directory.Move(sourceFolder, destinationFolder);
        }

        /// <summary>
        /// Best-effort: any error, such as a locked file, is ignored, and the next step may then
        /// fail on its own.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // ignore
            }
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch
            {
                // ignore
            }
        }

        private static bool IsValidRuntimeKey(RegistryKey key)
            => key != null &&
               Version.TryParse(key.GetValue("pv") as string, out var version) &&
               version > new Version(0, 0, 0, 0);

        /// <summary>
        /// Checks in order: the local copy, the 32-bit registry view under HKLM, the native HKLM
        /// path, then the current user's hive. The first hit wins.
        /// </summary>
        private static bool IsWebView2RuntimeAvailable()
        {
            // Confirm whether the locally installed runtime exists first.
            if (IsLocalRuntimeReady())
            {
                return true;
            }

            // x86 application under 64-bit Windows
            using (var x86Machine = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\WOW6432Node\" +
                @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
            {
                if (IsValidRuntimeKey(x86Machine))
                {
                    return true;
                }
            }

            // 32-bit Windows
            using (var x32Machine = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" +
                @"{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
            {
                if (IsValidRuntimeKey(x32Machine))
                {
                    return true;
                }
            }

            // Installed in user environment
            using (var user = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\EdgeUpdate\Clients\" +
                @"{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
            {
                if (IsValidRuntimeKey(user))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsLocalRuntimeReady()
        {
            var executablePath = GetRuntimeExecutablePath();
            return File.Exists(executablePath);
        }

        /// <summary>
        /// Major version 10 covers both Windows 10 and Windows 11, which are not told apart here.
        /// </summary>
        public static bool IsWindows10Or11()
        {
            var version = Environment.OSVersion;

            return version.Platform == PlatformID.Win32NT &&
                   version.Version.Major == 10;
        }
    }
}
