/*
 * Routes Velopack's log output into NLog and uses it to spot corrupted downloaded packages. Each
 * call maps the level, prefixes the message with [Velopack], tags the event with its source and
 * original level, and logs it. Afterwards, a warning-or-higher entry that carries an
 * InvalidDataException, directly or as the inner exception, triggers a one-time scan. The scan
 * deletes unreadable .nupkg files from the local packages folder.
 */
using NLog;
using System;
using System.IO;
using System.IO.Compression;
using Velopack.Logging;

namespace BeltaDex.NlogTarget
{
    /// <summary>
    /// Velopack 로거를 NLog 기반으로 연결하는 구현체
    /// </summary>
    public class NLogVelopackLogger : IVelopackLogger
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so the cleanup runs at most once per process across all logger instances.
        /// </summary>
        private static bool _cleanupTriggered = false;
        private static readonly object _cleanupLock = new object();

        public void Log(VelopackLogLevel logLevel, string message = null, Exception exception = null)
        {
            var nlogLevel = MapLevel(logLevel);
            // A null message becomes just the prefix rather than failing.
            var prefixedMessage = "[Velopack] " + (message ?? string.Empty);

            var logEvent = new LogEventInfo
            {
                Level = nlogLevel,
                Message = prefixedMessage,
                Exception = exception
            };
            logEvent.Properties["Source"] = "Velopack";
            logEvent.Properties["VelopackLevel"] = logLevel.ToString();

            _logger.Log(logEvent);

            // 손상된 패키지 감지 및 자동 정리
            TryHandleCorruptedPackage(logLevel, exception);
        }

        private static LogLevel MapLevel(VelopackLogLevel level)
        {
            switch (level)
            {
                case VelopackLogLevel.Trace: return LogLevel.Trace;
                case VelopackLogLevel.Debug: return LogLevel.Debug;
                case VelopackLogLevel.Information: return LogLevel.Info;
                case VelopackLogLevel.Warning: return LogLevel.Warn;
                case VelopackLogLevel.Error: return LogLevel.Error;
                case VelopackLogLevel.Critical: return LogLevel.Fatal;
                // Any unmapped Velopack level is logged at Info.
                default: return LogLevel.Info;
            }
        }

        /// <summary>
        /// 손상된 패키지(Zip file에서 central directory 없음) 감지 및 자동 삭제
        /// </summary>
        private static void TryHandleCorruptedPackage(VelopackLogLevel level, Exception ex)
        {
            try
            {
                // Warning 이상 레벨이면서 InvalidDataException인 경우만 체크
                if (level < VelopackLogLevel.Warning)
                    return;

                if (!(ex is InvalidDataException) && !(ex?.InnerException is InvalidDataException))
                    return;

                // 데드루프 방지: 한 번만 실행
                lock (_cleanupLock)
                {
                    if (_cleanupTriggered)
                        return;
                    // The flag is set before scanning, so a failed or partial scan is never
                    // retried, and later matching errors don't start it again.
                    _cleanupTriggered = true;
                }

                _logger.Warn("[Velopack] Detected corrupted package, cleaning up...");

                // Looks only in the top level of LocalApplicationData\BeltaDex\packages; if that
                // folder is absent, nothing happens.
                var packagesDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BeltaDex", "packages");

                if (!Directory.Exists(packagesDir))
                    return;

                // .nupkg 파일들 중 손상된 것 찾기 및 삭제
                foreach (var file in Directory.GetFiles(packagesDir, "*.nupkg", SearchOption.TopDirectoryOnly))
                {
                    // Any exception while opening, not only a missing central directory, marks the
                    // file as corrupt and gets it deleted.
                    try
                    {
                        // ZipFile로 열어보기
                        using (var zip = ZipFile.OpenRead(file))
                        {
                            // 성공하면 정상 파일
                        }
                    }
                    catch
                    {
                        // central directory 없는 손상된 파일 → 삭제
                        try
                        {
                            _logger.Warn("[Velopack] Deleting corrupted package: " + file);
                            // Delete failures, such as a locked file, are swallowed so the scan
                            // moves on to the next package.
                            File.Delete(file);
                        }
                        catch { }
                    }
                }
            }
            catch
            {
                // 로깅 자체 실패는 무시
            }
        }
    }
}
