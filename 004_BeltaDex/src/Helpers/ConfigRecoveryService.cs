/*
 * Keeps the per-user settings file loadable. At startup it reads a setting to find out whether the
 * file loads, takes a backup when it does, and on a configuration error restores the file from its
 * .bak copy, then from an older version folder, then by salvaging setting elements, and deletes it
 * as the last resort before restarting or reloading. A separate pre-upgrade pass walks older
 * version folders newest first and keeps the first usable one. Backups are throttled to one per
 * minute unless forced. File copies, file deletes and the settings save go through
 * RetryFileOperation, which retries on IOException.
 */
using NLog;
using BeltaDex.Properties;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using System.Windows.Forms;

namespace BeltaDex.Helpers
{
    public static class ConfigRecoveryService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        // =========================================================
        // throttled backup 구조
        // =========================================================
        private static DateTime _lastBackupTime = DateTime.MinValue;
        /// <summary>
        /// Serializes backup, restore, salvage, delete and reload steps so a backup copy is not
        /// taken while another thread overwrites or deletes the same file, and guards
        /// _lastBackupTime.
        /// </summary>
        private static readonly object _configLock = new object();
        /// <summary>
        /// With force false, a call less than a minute after the last completed backup copies
        /// nothing: one 40 seconds later is skipped, one 65 seconds later copies.
        /// </summary>
        private static readonly TimeSpan _backupInterval = TimeSpan.FromMinutes(1);

        // =========================================================
        // 설정 로딩 시 자동 검증
        // =========================================================
        public static void EnsureConfigSafe()
        {
            try
            {
                // Reading any property makes the settings load the user config, so a damaged file
                // surfaces here as ConfigurationErrorsException.
                var test = Settings.Default.DeviceId;

                // 🔥 설정 로드 성공 시 1회만 백업
                EnsureBackupOnce(force: true);

                logger.Info("[CONFIG] Settings loaded successfully");
            }
            catch (ConfigurationErrorsException ex)
            {
                logger.Error(ex, "[CONFIG] Configuration corrupted. Starting recovery...");
             
                // The path comes from the exception chain; if no exception in it names a file,
                // RecoverConfig gets null and takes its delete-and-restart branch, and restartApp
                // true means this process exits after recovery.
                RecoverConfig(
                        ResolveConfigPath(ex),
                        restartApp: true
                    );

            }
        }
        /// <summary>
        /// Stops at the first older version folder whose user.config, or failing that whose .bak
        /// (then copied over user.config), passes TryFixAndValidateConfig; each folder passing
        /// neither is deleted, and any outer exception ends the pass with only a log entry.
        /// </summary>
        public static void PreUpgradeSanitize()
        {
            try
            {
                string root = UserConfigMigrationHelper.GetUserConfigRootPath();

                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                {
                    logger.Warn("[CONFIG] User config root path not found: " + root);
                    return;
                }

                var currentVersion = UserConfigMigrationHelper.GetCurrentAppVersion();

                var versions = Directory.GetDirectories(root)
                    .Select(Path.GetFileName)
                    .Select(v => Version.TryParse(v, out var ver) ? ver : null)
                    .Where(v => v != null && v < currentVersion)
                    .OrderByDescending(v => v)
                    .ToList();

                // Deletion happens inside the loop, so broken newer folders are removed before an
                // older usable one is kept, and folders older than the kept one stay untouched.
                foreach (var version in versions)
                {
                    string versionPath = Path.Combine(root, version.ToString());
                    string configPath = Path.Combine(versionPath, "user.config");
                    string backupPath = configPath + ".bak";

                    // 🔥 1차: 정상 설정 + 복구 시도
                    if (UserConfigMigrationHelper.TryFixAndValidateConfig(configPath))
                    {
                        logger.Info($"[CONFIG] Using version {version} for upgrade");
                        return;
                    }

                    // 🔥 2차: 백업 복구 시도
                    if (UserConfigMigrationHelper.TryFixAndValidateConfig(backupPath))
                    {
                        try
                        {
                            // Overwrites the primary file with the backup that just passed the
                            // check; if all tries fail, the catch logs it and the folder falls
                            // through to deletion below.
                            RetryFileOperation(() =>
                            {
                                File.Copy(backupPath, configPath, true);
                            },
                            operationName: $"Restore backup for version {version}",
                            retryCount: 3);

                            logger.Info($"[CONFIG] Restored backup for version {version}");
                            return;
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, $"[CONFIG] Failed to restore backup for {version}");
                        }
                    }

                    // 🔥 3차: 폴더 삭제
                    try
                    {
                        // Recursive delete removes the whole version folder, its .bak included.
                        Directory.Delete(versionPath, true);
                        logger.Warn($"[CONFIG] Deleted corrupted version {version}");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"[CONFIG] Failed to delete version {version}");
                    }
                }
                // 🔥 마지막: 아무것도 없으면 → 설정 초기화

                logger.Warn("[CONFIG] No valid previous version found. Upgrade will fallback to default settings.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[CONFIG] Pre-upgrade sanitize failed");
            }
        }

        // =========================================================
        // 🔥 백업 (throttle 방식)
        // =========================================================
        public static void EnsureBackupOnce(bool force = false)
        {
            // The throttle check, the copy and the timestamp update run as one step under the
            // lock.
            lock (_configLock)
            {
                try
                {
                    // Opens the user-level config only to learn its file path; the backup sits
                    // beside it with ".bak" appended.
                    var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                    string path = config.FilePath;
                    string backup = path + ".bak";

                    // With no user config yet there is nothing to back up; the timestamp stays
                    // unchanged, so the next call checks again.
                    if (!File.Exists(path))
                        return;

                    // 최초 실행 or 강제 실행
                    if (!force && DateTime.UtcNow - _lastBackupTime < _backupInterval)
                        return;

                    // ❌ 깨진 설정이면 백업 금지 (핵심)
                    if (!IsConfigValid(path))
                    {
                        // A file that fails IsConfigValid is never copied, so a good backup is not
                        // replaced by a broken file.
                        logger.Warn("[CONFIG] Skip backup - config invalid");
                        return;
                    }

                    // 최초 백업
                    if (!File.Exists(backup))
                    {
                        RetryFileOperation(() =>
                        {
                            File.Copy(path, backup, true);
                        },
                        operationName: "Create backup",
                        retryCount: 3);

                        logger.Info("[CONFIG] Backup created");
                    }
                    else
                    {
                        // ❌ 기존 백업 깨짐 → 덮어쓰기
                        if (!IsConfigValid(backup))
                        {
                            logger.Warn("[CONFIG] Existing backup is invalid. Overwriting...");
                            RetryFileOperation(() =>
                            {
                                File.Copy(path, backup, true);
                            },
                            operationName: "Overwrite invalid backup",
                            retryCount: 3);
                        }
                        else
                        {
                            // Both existing-backup branches copy the current file over the backup;
                            // they differ only in their log messages.
                            RetryFileOperation(() =>
                            {
                                File.Copy(path, backup, true);
                            },
                            operationName: "Update backup",
                            retryCount: 3);
                            logger.Info("[CONFIG] Backup updated safely");
                        }
                    }
                    // Only reached after a copy completes; early returns and exceptions leave the
                    // timestamp, so the next unforced call tries again at once.
                    _lastBackupTime = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    // Exceptions, including the IOException rethrown after the last retry, are
                    // logged and swallowed, so callers never see a backup failure.
                    logger.Error(ex, "[CONFIG] EnsureBackupOnce failed");
                }
            }                
        }

        // =========================================================
        // 복구 (강화 버전)
        // =========================================================
        public static void RecoverConfig(string configPath, bool restartApp)
        {
            // A null path from ResolveConfigPath or a missing file leads to deleting the current
            // user config and restarting.
            if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
            {
                logger.Warn("[CONFIG] Cannot resolve config path. Resetting...");
                ResetAndRestart();
                return;
            }

            // Stages run in order backup, previous version, salvage; a stage only counts when the
            // file then passes IsConfigValid, so a restored file that is still broken lets the
            // next stage try.
            bool recovered = false;

            // 1. backup
            if (TryRecoverFromBackup(configPath))
            {
                if (IsConfigValid(configPath))
                {
                    logger.Info("[CONFIG] Recovery from backup succeeded");
                    recovered = true;
                }
            }

            // 2. previous version
            if (!recovered && TryRecoverFromPreviousVersions(configPath))
            {
                if (IsConfigValid(configPath))
                {
                    logger.Info("[CONFIG] Recovery from previous version succeeded");
                    recovered = true;
                }
            }

            // 3. salvage
            if (!recovered && TryRecoverBySalvage(configPath))
            {
                if (IsConfigValid(configPath))
                {
                    logger.Info("[CONFIG] Recovery by salvage succeeded");
                    recovered = true;
                }
            }

            // 4. 최종 fallback
            if (!recovered)
            {
                logger.Warn("[CONFIG] All recovery attempts failed. Resetting config...");
                // Without the file, the settings fall back to their defaults on the next load.
                TryDelete(configPath);
            }

            // RestartApp ends this process; otherwise the restored file is reloaded in place.
            if (restartApp)
                RestartApp();
            else
                ReloadSettings();
        }

        // =========================================================
        // ExceptionResolver
        // =========================================================
        public static string ResolveConfigPath(Exception ex)
        {
            // Walks the inner-exception chain and returns the first non-empty Filename; e.g. an
            // outer exception without a filename wrapping one that names user.config returns the
            // inner one's path.
            Exception cur = ex;
            while (cur != null)
            {
                if (cur is ConfigurationErrorsException cfgEx &&
                    !string.IsNullOrEmpty(cfgEx.Filename))
                {
                    return cfgEx.Filename;
                }
                cur = cur.InnerException;
            }

            // ❗ fallback 의미 없음 → null 유지
            return null;
        }


        // =========================================================
        // 내부 로직
        // =========================================================
        private static bool TryRecoverFromBackup(string path)
        {
            lock (_configLock)
            {
                try
                {                   

                    // Returns true once the copy succeeds even if the backup itself is broken;
                    // RecoverConfig validates afterwards.
                    string backup = path + ".bak";
                    if (File.Exists(backup))
                    {
                        RetryFileOperation(() =>
                        {
                            File.Copy(backup, path, true);
                        },
                        operationName: "Restore backup",
                        retryCount: 3);

                        logger.Info("[CONFIG] Recovered from backup");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "[CONFIG] Backup recovery failed");
                }
                // False when no backup exists or the copy still failed after its retries.
                return false;
            }
        }


        private static bool TryRecoverFromPreviousVersions(string currentPath)
        {
            lock (_configLock)
            {
                try
                {
                    string root = GetUserConfigRoot(currentPath);
                    // An unparsable folder name gives 0.0, and no parsed version compares lower
                    // than 0.0, so nothing is tried.
                    var currentVersion = GetVersionFromPath(currentPath);

                    var versions = Directory.GetDirectories(root)
                        .Select(Path.GetFileName)
                        .Select(v => Version.TryParse(v, out var ver) ? ver : null)
                        .Where(v => v != null && v < currentVersion)
                        .OrderByDescending(v => v)
                        .ToList();

                    // Copies the newest older file that exists without validating it; since
                    // RecoverConfig validates only afterwards, a broken older file ends this stage
                    // instead of moving on to the next older one.
                    foreach (var v in versions)
                    {
                        string candidatePath = Path.Combine(root, v.ToString(), "user.config");

                        if (File.Exists(candidatePath))
                        {
                            try
                            {
                                RetryFileOperation(() =>
                                {
                                    File.Copy(candidatePath, currentPath, true);
                                },
                                operationName: $"Restore from version {v}",
                                retryCount: 3);

                                logger.Info($"[CONFIG] Recovered from version {v}");
                                return true;
                            }
                            catch (Exception ex)
                            {
                                logger.Warn(ex, $"[CONFIG] Failed version {v}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "[CONFIG] Version recovery failed");
                }
                return false;
            }
        }

        private static bool TryRecoverBySalvage(string path)
        {
            lock (_configLock)
            {
                try
                {
                    // Null characters are stripped first because XML does not allow them and
                    // LoadXml would reject the text.
                    string raw = File.ReadAllText(path);
                    raw = raw.Replace("\0", "");

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(raw);

                    // Every setting element anywhere in the document has its text written into the
                    // setting of the same name; an unknown name or a value the setting's type
                    // rejects throws, and the salvage counts as failed.
                    var nodes = doc.SelectNodes("//setting");
                    if (nodes == null) return false;

                    foreach (XmlNode node in nodes)
                    {
                        var name = node.Attributes?["name"]?.Value;
                        var value = node.InnerText;

                        if (name != null)
                            Settings.Default[name] = value;
                    }
                    // Save writes the in-memory settings back to the user config, replacing the
                    // damaged file.
                    RetryFileOperation(() =>
                    {
                        Settings.Default.Save();
                    },
                    operationName: "Save settings",
                    retryCount: 3);

                    logger.Info("[CONFIG] Partial recovery via XML salvage succeeded");
                    return true;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "[CONFIG] XML salvage failed");
                }
                return false;
            }
        }

        private static string GetUserConfigRoot(string configPath)
        {
            return Directory.GetParent(configPath).Parent.FullName;
        }

        private static Version GetVersionFromPath(string path)
        {
            var dir = Directory.GetParent(path).Name;
            return Version.TryParse(dir, out var v) ? v : new Version(0, 0);
        }

        private static void TryDelete(string path)
        {
            lock (_configLock)
            {
                try
                {
                    RetryFileOperation(() =>
                    {
                        // If deletion still fails after its retries, the failure is only logged
                        // and the file may remain.
                        File.Delete(path);
                    },
                    operationName: "Delete file",
                    retryCount: 3);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "[CONFIG] Delete failed");
                }
            }
        }

        private static void ResetAndRestart()
        {
            // Used when the failing path is unknown, so it deletes the path the configuration
            // system reports for the current user config.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            string path = config.FilePath;

            TryDelete(path);
            RestartApp();
        }

        private static void RestartApp()
        {
            logger.Info("[CONFIG] Restarting application...");
            // Restart starts a new instance; Exit then ends this process at once so no further
            // code runs on the broken settings.
            Application.Restart();
            Environment.Exit(0);
        }

        private static bool IsConfigValid(string path)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);

                // Only checks that the file parses as XML and has a configuration element
                // somewhere; well-formed but wrong settings still pass.
                var cfgNode = doc.SelectSingleNode("//configuration");

                return cfgNode != null; // 구조 존재하면 정상
            }
            catch
            {
                return false;
            }
        }
        private static void ReloadSettings()
        {
            lock (_configLock)
            {
                try
                {
                    // Rereads the restored file; if that throws, the process is restarted instead.
                    Settings.Default.Reload();
                    logger.Info("[CONFIG] Settings reloaded after recovery");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "[CONFIG] Reload failed → fallback restart");
                    RestartApp();
                }
            }
        }

        // =========================================================
        // 🔥 공통 재시도 로직 (file lock 대응)
        // =========================================================
        public static void RetryFileOperation(
            Action action,
            string operationName,
            int retryCount = 3)
        {
            // A retryCount of 3 gives up to three attempts with 200 ms pauses between them. Only
            // IOException is retried; other exceptions propagate at once, and the last IOException
            // is rethrown. A retryCount of 0 or less runs the action zero times and returns
            // silently.
            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException ex)
                {
                    logger.Warn(ex, $"[CONFIG] File access retry {i + 1}/{retryCount} for operation '{operationName}'");

                    if (i == retryCount - 1)
                        throw;

                    System.Threading.Thread.Sleep(200);
                }
            }
        }
    }
}
