using PuppeteerSharp;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// Where a Chromium revision lives under the fetcher's folder, and whether it is there.
    /// </summary>
    public class RevisionInfo
    {
        public string Revision { get; set; }
        public string FolderPath { get; set; }
        public string ExecutablePath { get; set; }
        public bool Local { get; set; }
        /// <summary>
        /// Where the revision's archive would be downloaded from; null, since nothing is.
        /// </summary>
        public string Url { get; set; }
    }

    /// <summary>
    /// Finds the Chromium the program drives. Nothing is downloaded: the system's browser
    /// (Debian's chromium package, /usr/bin/chromium) is started by a launcher in the revision folder under
    /// the fetcher's path, where the rest of the code looks for it and may clean it up without
    /// touching the system's files. An archive in the cache folder is only reported, never fetched.
    /// </summary>
    public class BrowserFetcherCustom
    {
        private static readonly string[] SystemChromiumPaths =
        {
            "/usr/bin/chromium",
            "/usr/bin/chromium-browser",
        };

        private readonly BrowserFetcherOptions _options;

        public BrowserFetcherCustom(BrowserFetcherOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public RevisionInfo RevisionInfo(string revision)
        {
            string folderPath = Path.Combine(_options.Path, "Linux-" + revision);
            string executablePath = Path.Combine(folderPath, "chrome-linux", "chrome");

            if (!File.Exists(executablePath))
            {
                string systemChromium = SystemChromiumPaths.FirstOrDefault(File.Exists);
                if (systemChromium != null)
                {
                    // A one-line launcher: as root (CI, these machines) Chromium starts only without its sandbox.
                    Directory.CreateDirectory(Path.GetDirectoryName(executablePath));
                    File.WriteAllText(executablePath, "#!/bin/sh\nexec " + systemChromium + " --no-sandbox \"$@\"\n");
                    chmod(executablePath, 0x1ED); // 0755
                }
            }

            return new RevisionInfo
            {
                Revision = revision,
                FolderPath = folderPath,
                ExecutablePath = executablePath,
                Local = File.Exists(executablePath),
            };
        }

        /// <summary>
        /// Gives the local revision; without a system Chromium it fails instead of downloading.
        /// </summary>
        public Task<ChromiumFetchResult> DownloadAsync(string revision, CancellationToken cancellationToken = default)
        {
            var info = RevisionInfo(revision);
            if (!info.Local)
            {
                throw new InvalidOperationException(
                    "Chromium was not found (" + string.Join(", ", SystemChromiumPaths) + "); install the chromium package. Nothing is downloaded at run time.");
            }

            return Task.FromResult(new ChromiumFetchResult { Info = info, FromCache = false });
        }

        /// <summary>
        /// The newest Chromium archive in the archive cache folder, or null when there is none.
        /// </summary>
        public static string GetCachedChromiumArchive()
        {
            string archiveDir = FileUtils.GetChromiumArchivePath();
            if (!Directory.Exists(archiveDir))
                return null;

            return Directory.EnumerateFiles(archiveDir, "*.zip")
                .Concat(Directory.EnumerateFiles(archiveDir, "*.tar.gz"))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);
    }
}
