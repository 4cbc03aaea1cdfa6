/*
 * Brings two local database files, one for drug info and one for personal data, in line with the
 * server, then applies drug data deltas to the personal database.
 * StartDatabaseSyncSequentiallyAsync and EnsureDatabaseReadyAsync share one static task and one
 * static semaphore, so only one sequential run started through them is in flight at a time. That
 * run syncs the drug info file first and the personal file second, each on a thread-pool task.
 * Each file sync compares SHA1 hashes and moves a sync record through Pending, Downloading,
 * Downloaded, Synchronizing and FullySynchronizedWithServer, saving every step, then sets an
 * availability flag in the user settings. GetDrugDbDeltaChangesAsync waits for the personal flag,
 * then runs the cleanup calls, upserts six entity types from the server and records their counts
 * in a change log.
 */
using AgentModel;
using AgentModel.Interfaces;
using AgentModel.Model;
using AgentModel.Model.API.Responses.Update;
using AgentModel.Model.Enums;
using APIClient.Helpers;
using APIClient.Interfaces;
using Autofac;
using AgentModel.Model.DrugInfo;
using AgentModel.Model.DrugInfo.DBContext;
using AgentModel.Model.AppDatabase;
using AgentModel.Model.API.Responses.Errors;
using AgentModel.Model.API.Responses.User;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Repository.Interfaces;
using Repository;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using NLog;

namespace BeltaDex.Helpers
{
    public class DatabaseSyncHelper
    {
        /// <summary>
        /// One logger shared by all instances; it records progress, warnings and swallowed errors
        /// for every sync path below.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// These collaborators are static but are assigned in the instance constructor, so each new
        /// instance replaces the ones that every instance, and any run already in flight, reads.
        /// </summary>
        private static IRalviTraApiClient _ralviTraApiClient;
        private static IDrugInfoSynchronizeRepository _drugInfoSynchronizeRepository;
        private static IPersonalSynchronizeRepository _personalSynchronizeRepository;
        private static IPersonalDeltaChangeLogRepository _personalDeltaChangeLogRepository;
        private static IUserSettingProvider _userSettingProvider;
        /// <summary>
        /// Holds the sequential drug-then-personal run started by either public entry point. A
        /// second caller that finds it unfinished awaits it instead of starting another run.
        /// </summary>
        private static System.Threading.Tasks.Task _currentDatabaseSyncTask;
        /// <summary>
        /// Static binary semaphore that guards reads and writes of _currentDatabaseSyncTask. It is
        /// held only while the task is checked or assigned, never while the sync itself runs.
        /// </summary>
        private static readonly SemaphoreSlim _databaseSyncLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// This is an instance field, unlike _databaseSyncLock, so it only serializes delta
        /// handling among calls made on the same instance.
        /// </summary>
        private readonly SemaphoreSlim _personalDbSyncLock = new SemaphoreSlim(1, 1); // Prevents concurrent personal DB access

        /// <summary>
        /// Target context whose SyncDatabaseFile receives the validated drug info file.
        /// </summary>
        private readonly DrugInfoDBContext _drugInfoDBContext;
        /// <summary>
        /// Personal context used both for file replacement and for delta deletes, upserts and
        /// SaveChangesAsync.
        /// </summary>
        private readonly PersonalDBContext _personalDBContext;
        /// <summary>
        /// Static event that fires only after a drug info file has actually been synchronized, not
        /// when the local hash already matched.
        /// </summary>
        public static event Action DrugInfoDatabaseSynchronized;
        /// <summary>
        /// The event is raised from inside the background sync, so subscribers should not assume
        /// the caller's thread. It fires before the record's final status is saved and before
        /// IsLocalDrugInfoDBAvailable is set to true, so a handler that reads that flag may still
        /// see the earlier value.
        /// </summary>
        private static void RaiseDrugInfoDatabaseSynchronized()
        {
            // If one handler throws, the multicast invocation stops there, so later handlers are
            // skipped. Only the message is logged, and the sync goes on as if the event had
            // succeeded.
            try { DrugInfoDatabaseSynchronized?.Invoke(); }
            catch (Exception ex) { logger.Warn("DrugInfoDatabaseSynchronized handler failed: " + ex.Message); }
        }

        /// <summary>
        /// Only stores the collaborators. Nothing starts until a caller invokes one of the public
        /// methods.
        /// </summary>
        public DatabaseSyncHelper(IUserSettingProvider userSettingProvider, IRalviTraApiClient ralviTraApiClient, DrugInfoDBContext drugInfoDBContext, PersonalDBContext personalDBContext, IDrugInfoSynchronizeRepository drugInfoSynchronizeRepository, IPersonalSynchronizeRepository personalSynchronizeRepository, IPersonalDeltaChangeLogRepository personalDeltaChangeLogRepository)
        {
            logger.Info("MainForm constructor started");
            _userSettingProvider = userSettingProvider;
            _ralviTraApiClient = ralviTraApiClient;
            _drugInfoDBContext = drugInfoDBContext;
            _personalDBContext = personalDBContext;
            _drugInfoSynchronizeRepository = drugInfoSynchronizeRepository;
            _personalSynchronizeRepository = personalSynchronizeRepository;
            _personalDeltaChangeLogRepository = personalDeltaChangeLogRepository;
        }

        /// <summary>
        /// Starts sequential database synchronization. 
        /// Drug info database must complete before personal database starts.
        /// Only one synchronization process can run at a time.
        /// </summary>
        public async System.Threading.Tasks.Task StartDatabaseSyncSequentiallyAsync()
        {
            // Check if there's already a synchronization running
            var existingTask = _currentDatabaseSyncTask;
            // This lock-free fast path lets a caller join a running sync without taking the
            // semaphore. The result is checked again under the lock because another caller may
            // start or finish a task between this read and WaitAsync.
            if (existingTask != null && !existingTask.IsCompleted)
            {
                logger.Info("Database synchronization already in progress");
                // Awaiting the existing task means every concurrent caller returns only when the
                // shared run has ended.
                await existingTask;
                return;
            }

            System.Threading.Tasks.Task taskToAwait;

            // Use semaphore to prevent concurrent synchronization tasks
            await _databaseSyncLock.WaitAsync();
            // Only the check and the assignment run under the semaphore, so the critical section
            // stays short and callers queued on WaitAsync are not blocked for the whole sync.
            try
            {
                // Double-check pattern: another thread might have started a task while we were waiting
                existingTask = _currentDatabaseSyncTask;
                if (existingTask != null && !existingTask.IsCompleted)
                {
                    logger.Info("Database synchronization already in progress");
                    taskToAwait = existingTask;
                }
                else
                {
                    // The method is called here, under the lock, so its Task is stored before any
                    // other caller can check the field. This is what keeps a second run from
                    // starting.
                    _currentDatabaseSyncTask = InternalStartDatabaseSyncSequentiallyAsync();
                    taskToAwait = _currentDatabaseSyncTask;
                }
            }
            finally
            {
                // The lock is released before the await below. Holding it across the sync would
                // block EnsureDatabaseReadyAsync and other callers for the entire download.
                _databaseSyncLock.Release();
            }

            // The internal run catches all exceptions itself, so this await completes normally
            // even when a file sync fails.
            await taskToAwait;
        }

        /// <summary>
        /// Ensures the database becomes available, waiting for any in-flight sync to finish.
        /// If neither DB is ready and nothing is running, kicks off a recovery sync.
        /// </summary>
        public async Task<bool> EnsureDatabaseReadyAsync(int timeoutSeconds = 15)
        {
            // Fast path: 둘 다 가용하면 바로 리턴
            if (_userSettingProvider.IsLocalDrugInfoDBAvailable() && _userSettingProvider.IsLocalPersonalDBAvailable())
            {
                // When both availability flags are already true, the method needs no network or
                // lock.
                return true;
            }
            // Check internet connectivity first
            if (!await CheckInternetAvailabilityAsync())
            {
                // Without connectivity no recovery can run, so the current flags are returned as
                // they stand. This is true only if both databases are already marked available.
                logger.Warn("Internet unavailable - cannot recover database");
                return _userSettingProvider.IsLocalDrugInfoDBAvailable() && _userSettingProvider.IsLocalPersonalDBAvailable();
            }

            // Takes the same semaphore as StartDatabaseSyncSequentiallyAsync, so a recovery run
            // and a normal run share one task and never start together.
            await _databaseSyncLock.WaitAsync();
            Task waitTask;
            try
            {
                // The flags are checked again under the lock because a run that just finished may
                // have made both databases available after the fast path failed.
                if (!(_userSettingProvider.IsLocalDrugInfoDBAvailable() && _userSettingProvider.IsLocalPersonalDBAvailable()))
                {
                    // A new recovery run starts only when no task exists or the last one has
                    // completed. Otherwise the method waits on the run already in flight.
                    if (_currentDatabaseSyncTask == null || _currentDatabaseSyncTask.IsCompleted)
                    {
                        logger.Info("Starting recovery database synchronization");
                        _currentDatabaseSyncTask = InternalStartDatabaseSyncSequentiallyAsync();
                    }
                    waitTask = _currentDatabaseSyncTask;
                }
                else
                {
                    // This branch means both databases became ready while the method waited for
                    // the lock, so there is nothing to wait on.
                    waitTask = Task.CompletedTask;
                }
            }
            finally
            {
                _databaseSyncLock.Release();
            }

            // This is true only for the branch above where both databases were already ready under
            // the lock.
            if (waitTask == Task.CompletedTask)
            {
                return true;
            }

            // The timeout does not cancel the sync. With the default of 15 seconds and a run that
            // takes 20, WhenAny returns the delay task at 15 seconds and the method returns false,
            // while the run keeps going and will still set the flags when it ends.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));
            var completed = await Task.WhenAny(waitTask, timeoutTask);
            if (completed == timeoutTask)
            {
                logger.Warn("Database synchronization timeout");
                return false; // 타임아웃
            }

            // Reaching the end of the run does not prove success, because file sync errors are
            // swallowed. The result comes from the flags, which stay false after a failed or
            // skipped sync.
            return _userSettingProvider.IsLocalDrugInfoDBAvailable() && _userSettingProvider.IsLocalPersonalDBAvailable();
        }

        /// <summary>
        /// Runs the drug info sync, then the personal sync, each awaited to completion.
        /// StartDrugInfoDatabaseSyncAsync swallows its own failures, so the personal step still
        /// runs when the drug info step failed.
        /// </summary>
        private async Task InternalStartDatabaseSyncSequentiallyAsync()
        {
            // This catch also covers toast and logging failures, so the shared task always ends in
            // a completed, not faulted, state.
            try
            {
                // STEP 1: Drug Info Database Sync (Blocking)
                ToastNotificationManager.ShowInfo("출력 데이터 확인 중", 3000);
                logger.Info("Starting drug info database synchronization...");
                await StartDrugInfoDatabaseSyncAsync();
                logger.Info("Drug info database synchronization completed");

                // STEP 2: Personal Database Sync
                logger.Info("Starting personal database synchronization...");
                await StartPersonalDatabaseSyncAsync();
                logger.Info("Personal database synchronization completed");

                // Both databases are synchronized
                if (_userSettingProvider.IsLocalDrugInfoDBAvailable() && _userSettingProvider.IsLocalPersonalDBAvailable())
                {
                    // The ready toast appears only when both flags came out true. After a partial
                    // failure the run ends quietly, with errors only in the log.
                    ToastNotificationManager.ShowInfo("출력 데이터 준비 완료", 3000);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An error occurred during database synchronization");
            }
        }

        /// <summary>
        /// Connectivity is checked in two stages, a local network-interface check first and then
        /// the server health check. The cheaper local check avoids a server call when no interface
        /// is up.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> CheckInternetAvailabilityAsync()
        {
            if (!NetworkHelper.IsNetworkAvailable())
            {
                logger.Warn("Network interfaces are not available");
                return false;
            }

            // A reachable network that cannot pass the server health check is still reported as
            // offline for sync purposes.
            var healthOk = await _ralviTraApiClient.HealthCheck();
            if (!healthOk)
            {
                logger.Warn("Internet connectivity check failed");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Gets drug database delta changes from the server and applies them to local database. 
        /// IMPORTANT: The personal database must be available before running this method.
        /// Ensure database synchronization is complete before calling.
        /// </summary>
        public async System.Threading.Tasks.Task GetDrugDbDeltaChangesAsync(bool? isInternetAvailable = null)
        {
            // Handles the three input states. Null triggers a live connectivity check, false
            // returns at once, and true skips the check. For example, passing true goes straight
            // to waiting for the personal database.
            if (isInternetAvailable.HasValue == false || isInternetAvailable==false)
            {
                if (isInternetAvailable.HasValue == false) 
                {
                    isInternetAvailable = await CheckInternetAvailabilityAsync();
                }
                if (isInternetAvailable==false)
                {
                    logger.Warn("Internet is not available. Skipping drug database delta changes sync.");
                    return;
                }
            }
                
            try
            {
                // The personal database must be available before deltas are applied.
                // WaitForPersonalDbAsync polls for up to five minutes and then throws the
                // TimeoutException handled below.
                await WaitForPersonalDbAsync();
            }
            catch (TimeoutException tex)
            {
                logger.Warn(tex, "Skip drug delta sync because PersonalDB is not ready");
                return;
            }
            try
            {
                logger.Info("Get drug database delta changes from server on start up");

                // The same business number is used both to request the user's deltas and to tag
                // the change log record added below.
                var bizNo = _userSettingProvider.GetUserBizNo();
                // These strings must match the case labels in HandleDrugDeltaChangesAsync. A new
                // entity type needs an entry here, a case there, a counter and a change log
                // column.
                var entityTypes = new List<string>
                {
                    "pill_info",
                    "drug_additional",
                    "drug_mapping",
                    "pharmacist_advice",
                    "combination",
                    "drug_pictogram"
                };
                // Any failure in this request, the delta handling or the save is caught by the
                // outer catch below and only logged. No partial-success report is returned.
                var drugDeltaChanges = await _ralviTraApiClient.GetDrugDbDeltaChangesAsync(entityTypes, bizNo);

                // 여러 엔티티 타입에 대한 변경량을 로그로 남기기 위한 카운터
                var counters = new DeltaChangeSyncCounters();

                // The handling, the log write and the save all run under the personal lock, so two
                // delta applications on this instance cannot interleave their cleanup and upsert
                // calls.
                await _personalDbSyncLock.WaitAsync();
                try
                {
                    // When the server returns any deltas, the cleanup calls run before the
                    // upserts. An entity type absent from the response therefore goes through its
                    // DeleteAll call and receives no new rows.
                    await HandleDrugDeltaChangesAsync(drugDeltaChanges, counters);

                    // ---------- 로컬 DB System_DB에 로그 남기기 ----------
                    // 어떤 종류든 하나라도 변동이 있어서 삭제/Upsert 했으면 로그 레코드 1개 추가
                    if (counters.HasAnyChange())
                    {
                        // At most one log record is added per delta run, holding the count for
                        // every entity type at once.
                        AddDeltaChangeLog(bizNo, counters);
                    }
                    else
                    {
                        logger.Info("No drug database delta changes found from server.");
                    }
                    // Commits whatever the personal context is tracking from the steps above. It
                    // runs even when no deltas arrived, and it is skipped if AddDeltaChangeLog
                    // throws a non-lock DbUpdateException.
                    await _personalDBContext.SaveChangesAsync();
                }
                finally
                {
                    // Released in finally so that a failed upsert or save does not leave later
                    // delta runs waiting forever.
                    _personalDbSyncLock.Release();
                }

                logger.Info("Drug database delta changes retrieved from server.");
            }
            catch (Exception e)
            {
                logger.Error(e, "Drug database delta changes retrieved from server failed: " + e.Message);
            }
        }

        /// <summary>
        /// Starts personal database synchronization in the background using async/await with Task.Run
        /// </summary>
        private async System.Threading.Tasks.Task StartPersonalDatabaseSyncAsync()
        {
            try
            {
                logger.Info("Starting personal database synchronization in background");
                // Task.Run with an async lambda returns the inner task unwrapped, so this await
                // waits for the whole personal sync to finish and sees its exceptions.
                await System.Threading.Tasks.Task.Run(() => SyncPersonalDatabaseFileAsync());
            }
            catch (OfflineException)
            {
                logger.Warn("Offline exception occurred while synchronizing personal database.");
            }
            catch (Exception e)
            {
                logger.Error(e, "Personal database synchronization failed");
            }
        }

        /// <summary>
        /// Simplified personal database file synchronization logic
        /// Flow: 
        /// 1. Compare local SHA1 with server SHA1
        /// 2. If different or no local file, download from server
        /// 3. Update sync record status to Downloaded
        /// 4. Compare SHA1 again and synchronize to local repository
        /// 5. Update sync record status to Synchronized
        /// 6. Set user setting IsLocalPersonalDBAvailable to true
        /// </summary>
        private async System.Threading.Tasks.Task SyncPersonalDatabaseFileAsync()
        {
            // A local hash with a matching record for this user lets the method reuse the existing
            // state machine. Any other case goes to the forced path, which always downloads and
            // replaces the file.
            try
            {
                logger.Info("SyncPersonalDatabaseFile started");
                var isLocalPersonalDBAvailable = false;
                var forceRedownloadAndSync = false;

                // Get current user from session (user biz no)
                var userBizNo = _userSettingProvider.GetUserBizNo();

                // Step 1: Get local file SHA1 and compare with server
                var localSha1 = FileHelper.GetFileSha1(PersonalDBContext.PersonalDBFilePath);
                PersonalSynchronize latestSyncRecord = null;

                if (!string.IsNullOrEmpty(localSha1))
                {
                    logger.Info("Local personal database file found with hash: " + localSha1);

                    // Check if we have a sync record for this hash and user
                    latestSyncRecord = _personalSynchronizeRepository.GetLatestSyncRecordByUserBizNoAndHash(userBizNo, localSha1);

                    if (latestSyncRecord == null)
                    {
                        // When switching users on the same DB, stale local DB can still exist.
                        // Force server revalidation instead of trusting local file immediately.
                        logger.Info("No matching sync record found for local personal database file.");
                        forceRedownloadAndSync = true;
                    }
                }
                else
                {
                    logger.Info("No local personal database file found.");
                    forceRedownloadAndSync = true;
                }

                // The flag is cleared before any network work, so waiters such as
                // WaitForPersonalDbAsync treat the database as unavailable until this run sets it
                // again. Early returns below leave it false.
                _userSettingProvider.SetIsLocalPersonalDBAvailable(isLocalPersonalDBAvailable);

                // After this return, latestSyncRecord is a record matching the local file and this
                // user.
                if (forceRedownloadAndSync || latestSyncRecord == null)
                {
                    await ForceRedownloadAndSyncPersonalDb();
                    return;
                }

                logger.Info("Latest personal sync record: " + (latestSyncRecord?.Sha1Hash ?? "none"));

                // Step 2: Request latest data info from the server
                logger.Info("Requesting latest personal database information from server");
                // The server's hash and timestamp decide whether a new version must be fetched.
                APIResponseCheckPersonalDb serverMeta =
                    await _ralviTraApiClient.CheckPersonalDbAsync();
                
                // With no usable metadata the method returns while the flag is still false, even
                // though the local file matched a stored record.
                if (serverMeta == null || serverMeta?.SHA1Hash == null)
                {
                    logger.Info("No data response received for drug info.");
                    return;
                }

                logger.Info($"Server response received for personal. SHA1: {serverMeta?.SHA1Hash}, last updated: {serverMeta?.LastUpdated}");

                // Step 3: Create or update sync record using PersonalSynchronizeRepository
                PersonalSynchronize currentPersonalSyncRecord;

                if (latestSyncRecord == null)
                {
                    logger.Info("New personal database version detected - creating new sync record");
                    var syncRecord = new PersonalSynchronize()
                    {
                        Sha1Hash = serverMeta.SHA1Hash,
                        FileStatus = FileStatus.Pending,
                        LastFileUpdated = serverMeta.LastUpdated,
                        UserBizNo = userBizNo
                    };
                    currentPersonalSyncRecord = _personalSynchronizeRepository.Add(syncRecord);
                    logger.Info("New sync record added to personal synchronized repository");
                }
                else if (serverMeta?.SHA1Hash != null)
                {
                    // A different server hash means a new version, so a fresh Pending record is
                    // added and the stored one is left unchanged. An equal hash reuses the stored
                    // record and its status.
                    if (serverMeta.SHA1Hash != latestSyncRecord.Sha1Hash)
                    {
                        var syncRecord = new PersonalSynchronize()
                        {
                            Sha1Hash = serverMeta.SHA1Hash,
                            FileStatus = FileStatus.Pending,
                            LastFileUpdated = serverMeta.LastUpdated,
                            UserBizNo = userBizNo
                        };
                        currentPersonalSyncRecord = _personalSynchronizeRepository.Add(syncRecord);
                        logger.Info("New sync record added to personal synchronized repository");
                    }
                    else
                    {
                        logger.Info("Using existing personal sync record - no changes detected");
                        currentPersonalSyncRecord = latestSyncRecord;
                    }
                }
                else
                {
                    logger.Info("Using existing personal sync record - no changes detected");
                    currentPersonalSyncRecord = latestSyncRecord;
                }

                // Step 4: Process based on current status
                bool downloadedJustNow = false;
                // This default path matters when a previous run left the record at Downloaded or
                // Synchronizing. Its directory is deleted during cleanup once the sync completes.
                string dbFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads", "personal.db");

                // Downloading is included so that a run interrupted mid-download downloads again
                // without first resetting the record to Pending.
                if (currentPersonalSyncRecord.FileStatus == FileStatus.Pending || currentPersonalSyncRecord.FileStatus == FileStatus.Downloading)
                {
                    if (currentPersonalSyncRecord.FileStatus == FileStatus.Pending)
                    {
                        // Step 2: Update status to Downloading
                        logger.Info("Updating personal sync record status to Downloading");
                        currentPersonalSyncRecord.FileStatus = FileStatus.Downloading;
                        // Each status change is saved at once through a separate context, so a
                        // crash leaves a record that the next run can resume from.
                        _personalSynchronizeRepository.UpdateWithSeparateContext(currentPersonalSyncRecord);
                    }

                    // Step 3: Download the file
                    logger.Info("Downloading personal database file from API");
                    // SaveFile returns the path actually written, and later checks and cleanup use
                    // that path instead of the default.
                    dbFilePath = FileHelper.SaveFile(
                        await _ralviTraApiClient.DownloadPersonalDbAsync(),
                        dbFilePath);

                    logger.Info("Personal database file downloaded to " + dbFilePath);
                    downloadedJustNow = true;

                    // Step 5: Update status to Downloaded
                    logger.Info("Updating personal sync record status to Downloaded");
                    currentPersonalSyncRecord.FileStatus = FileStatus.Downloaded;
                    _personalSynchronizeRepository.UpdateWithSeparateContext(currentPersonalSyncRecord);
                }

                // Step 5: Process Downloaded status - check file and synchronize
                bool justSynchronizedFile = false;
                // Reached right after a download, or directly when a previous run stopped at
                // Downloaded or Synchronizing.
                if (currentPersonalSyncRecord.FileStatus == FileStatus.Downloaded || currentPersonalSyncRecord.FileStatus == FileStatus.Synchronizing)
                {
                    // Check if database file exists, if not download
                    if (!File.Exists(dbFilePath) && !downloadedJustNow)
                    {
                        logger.Info("Personal database file not found, downloading again");
                        var dbBytes = await _ralviTraApiClient.DownloadPersonalDbAsync();
                        dbFilePath = FileHelper.SaveFile(dbBytes, dbFilePath);
                    }

                    // If the file is still missing after one download attempt, the method returns
                    // with the flag left false.
                    if (!File.Exists(dbFilePath))
                    {
                        logger.Error("Download personal database file failed - file does not exist");
                        return;
                    }

                    // Validate downloaded file
                    if (!FileHelper.IsValidDatabaseFile(dbFilePath))
                    {
                        logger.Error("Downloaded personal database file is not a valid .db file");
                        return;
                    }

                    // Check if local DB file differs before synchronization
                    logger.Info("Calculating SHA1 hash of local personal database");
                    // The local file is hashed again because the earlier hash may be stale. For
                    // example, with record hash S and local hash L, the file is synced when L
                    // differs from S, and when they match only the status is updated.
                    localSha1 = FileHelper.GetFileSha1(PersonalDBContext.PersonalDBFilePath);
                    logger.Info("Local personal database hash: " + localSha1);

                    if (string.IsNullOrEmpty(localSha1) || localSha1 != currentPersonalSyncRecord.Sha1Hash)
                    {
                        logger.Info("Hash mismatch - synchronizing personal database file");
                        // Update status to Synchronizing before starting sync
                        currentPersonalSyncRecord.FileStatus = FileStatus.Synchronizing;
                        _personalSynchronizeRepository.UpdateWithSeparateContext(currentPersonalSyncRecord);
                        try
                        {
                            // Synchronize using PersonalDBContext.SyncDatabaseFile method
                            _personalDBContext.SyncDatabaseFile(dbFilePath);
                            logger.Info("Personal database file synchronized successfully");
                            justSynchronizedFile = true;

                            // Step 6: Update status to FullySynchronizedWithServer
                            currentPersonalSyncRecord.FileStatus = FileStatus.FullySynchronizedWithServer;
                            currentPersonalSyncRecord.SynchronizedTime = DateTime.Now;
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Error synchronizing personal database file");
                            // On failure the status stays Synchronizing, and the finally block
                            // saves it. The next run then resumes from the
                            // Downloaded-or-Synchronizing branch.
                            throw; // Re-throw to be caught by outer try-catch
                        }
                        finally
                        {
                            // Always update status regardless of success or failure
                            _personalSynchronizeRepository.UpdateWithSeparateContext(currentPersonalSyncRecord);
                        }
                    }
                    else
                    {
                        logger.Info("Hash match - personal database already synchronized");
                        // Update status to Synchronized
                        currentPersonalSyncRecord.FileStatus = FileStatus.FullySynchronizedWithServer;
                        currentPersonalSyncRecord.SynchronizedTime = DateTime.Now;
                        _personalSynchronizeRepository.UpdateWithSeparateContext(currentPersonalSyncRecord);
                    }


                }

                // Step 6: Process Synchronized status - mark as available
                if (currentPersonalSyncRecord.FileStatus == FileStatus.FullySynchronizedWithServer)
                {
                    // Step 7: Set user setting IsLocalPersonalDBAvailable to true
                    isLocalPersonalDBAvailable = true;
                    logger.Info("Local personal database is available");

                    if (!justSynchronizedFile)
                    {
                        logger.Info("Personal database file has been already synchronized");
                    }
                    // Cleanup extracted directory
                    var extractedDirPath = Path.HasExtension(dbFilePath) ? Path.GetDirectoryName(dbFilePath) : dbFilePath;
                    if (Directory.Exists(extractedDirPath))
                    {
                        logger.Info("Cleaning up extracted directory of personal database file: " + extractedDirPath);
                        Directory.Delete(extractedDirPath, recursive: true);
                    }
                }

                logger.Info($"Setting IsLocalPersonalDBAvailable to {isLocalPersonalDBAvailable}");
                // This is the only place in the non-forced path that can set the flag to true. It
                // also rewrites false when the record never reached FullySynchronizedWithServer.
                _userSettingProvider.SetIsLocalPersonalDBAvailable(isLocalPersonalDBAvailable);
            }
            catch (OfflineException)
            {
                logger.Warn("Offline exception occurred while synchronizing personal database.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error during personal database synchronization");
                // Other errors are rethrown to StartPersonalDatabaseSyncAsync, which logs them and
                // lets the sequential run continue.
                throw;
            }
        }

        /// <summary>
        /// Build an override "update" response from a local file or https URL when configured.
        /// Non-production verification only; returns null when unset or unusable (fail-safe → normal API).
        /// </summary>
        private APIResponseUpdateDbDrug BuildOverrideDrugInfoUpdate()
        {
            // The null-conditional access means a missing settings provider yields null, which the
            // next check treats as no override.
            string source;
            try { source = _userSettingProvider?.GetDrugInfoDbSourceOverride(); }
            catch (Exception e)
            {
                logger.Warn("[DrugInfoDb] Failed to read DrugInfoDbSourceOverride: " + e.Message);
                return null;
            }
            // An unset override makes the caller use the normal update API.
            if (string.IsNullOrWhiteSpace(source)) return null;

            try
            {
                logger.Warn("[DrugInfoDb] Using DrugInfoDbSourceOverride (non-production only): " + MaskHelper.MaskDomainOnly(source));
                // Only http and https prefixes count as URLs. Any other string is treated as a
                // local file path.
                var isUrl = source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                         || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                var localPath = source;
                if (isUrl)
                {
                    var tmp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files", "override-check");
                    // A URL source is downloaded here only to compute its hash and timestamps. The
                    // later sync step downloads it again through CDNFileUrl.
                    localPath = FileHelper.DownloadFile(source, tmp);
                }
                else if (!File.Exists(source))
                {
                    logger.Warn("[DrugInfoDb] Override file not found, falling back to API: " + source);
                    return null;
                }

                // This hash becomes the record's hash. If it differs from the latest stored
                // record, a new Pending record is created, which makes the drug info sync pick up
                // the override file.
                var sha1 = FileHelper.GetFileSha1(localPath);
                // Zip handling is decided only by the .zip extension of the source string, not by
                // the file's content.
                var isZip = source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                // CDNFileUrl carries the original source, path or URL, so DownloadAndExtractDBFile
                // later reads from the same place. LatestVersion is built from the file's local
                // last-write time in yyyyMMdd.HHmmss form.
                return new APIResponseUpdateDbDrug
                {
                    LatestVersion = $"override-{File.GetLastWriteTime(localPath):yyyyMMdd.HHmmss}",
                    CDNFileUrl = source,
                    LastUpdated = File.GetLastWriteTimeUtc(localPath),
                    SHA1Hash = sha1,
                    IsZipCompress = isZip
                };
            }
            catch (Exception e)
            {
                // Download, hashing and file-time errors all fall back to the normal API instead
                // of failing the sync.
                logger.Warn("[DrugInfoDb] Override source unusable, falling back to API: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Starts drug info database synchronization in the background using async/await with Task.Run
        /// </summary>
        private async System.Threading.Tasks.Task StartDrugInfoDatabaseSyncAsync()
        {
            try
            {
                logger.Info("Starting drug info database synchronization in background");
                // As with the personal sync, the async lambda is unwrapped, so failures from
                // SyncDrugInfoDatabaseFileAsync reach the catches below, which only log them.
                await System.Threading.Tasks.Task.Run(() => SyncDrugInfoDatabaseFileAsync());
            }
            catch (OfflineException)
            {
                logger.Warn("Offline exception occurred while synchronizing drug info database.");
            }
            catch (Exception e)
            {
                logger.Error(e, "Drug info database synchronization failed");
            }
        }

        /// <summary>
        /// Simplified drug info database file synchronization logic
        /// Flow: 
        /// 1. Compare local SHA1 with server SHA1
        /// 2. If different or no local file, download from server
        /// 3. Update sync record status to Downloaded
        /// 4. Compare SHA1 again and synchronize to local repository
        /// 5. Update sync record status to Synchronized
        /// 6. Set user setting IsLocalDrugInfoDBAvailable to true
        /// </summary>
        private async System.Threading.Tasks.Task SyncDrugInfoDatabaseFileAsync()
        {
            try
            {
                logger.Info("SyncDrugInfoDatabaseFile started");
                var isLocalDrugInfoDBAvailable = false;

                // Unlike the personal sync, the latest drug info record is not filtered by user or
                // by the local file's hash. The local file is compared later, against the chosen
                // record.
                var latestSyncRecord = _drugInfoSynchronizeRepository.GetLatestSyncRecord();

                logger.Info("Latest drug info sync record: " + (latestSyncRecord?.Sha1Hash ?? "none"));

                // Step 2: Request latest data info from the API (or override, non-production verification)
                APIResponseUpdateDbDrug serverMeta = BuildOverrideDrugInfoUpdate();
                if (serverMeta == null)
                {
                    logger.Info("Requesting latest drug info database information from server");
                    serverMeta = await _ralviTraApiClient.UpdateDrugDatabaseAsync();
                }

                // Without a server hash the method returns before setting the flag, so
                // IsLocalDrugInfoDBAvailable keeps its previous value.
                if (serverMeta == null || serverMeta?.SHA1Hash == null)
                {
                    logger.Info("No data response received for drug info.");
                    return;
                }

                logger.Info("Server response received for drug info. SHA1: " + serverMeta?.SHA1Hash + ", Version: " + serverMeta?.LatestVersion);

                // Step 3: Create or update sync record using DrugInfoSynchronizeRepository
                DrugInfoSynchronize currentDrugInfoSyncRecord;

                // On the first run there is no record, so a Pending record is built from the
                // server metadata and the download path below is taken.
                if (latestSyncRecord == null)
                {
                    logger.Info("New drug info database version detected - creating new sync record");
                    currentDrugInfoSyncRecord = new DrugInfoSynchronize()
                    {
                        Sha1Hash = serverMeta.SHA1Hash,
                        FileStatus = FileStatus.Pending,
                        LatestVersion = serverMeta.LatestVersion,
                        CdnFileUrl = serverMeta.CDNFileUrl,
                        IsZipCompress = serverMeta.IsZipCompress,
                        LastFileUpdated = serverMeta.LastUpdated
                    };
                    _drugInfoSynchronizeRepository.Add(currentDrugInfoSyncRecord);
                    logger.Info("New sync record added to drug info synchronized repository");
                }
                else if (serverMeta?.SHA1Hash != null)
                {
                    // A changed server hash adds a new Pending record and leaves the old one
                    // unchanged. An equal hash keeps the stored record and its status.
                    if (serverMeta.SHA1Hash != latestSyncRecord.Sha1Hash)
                    {
                        currentDrugInfoSyncRecord = new DrugInfoSynchronize()
                        {
                            Sha1Hash = serverMeta.SHA1Hash,
                            FileStatus = FileStatus.Pending,
                            LatestVersion = serverMeta.LatestVersion,
                            CdnFileUrl = serverMeta.CDNFileUrl,
                            IsZipCompress = serverMeta.IsZipCompress,
                            LastFileUpdated = serverMeta.LastUpdated
                        };
                        _drugInfoSynchronizeRepository.Add(currentDrugInfoSyncRecord);
                        logger.Info("New sync record added to drug info synchronized repository");
                    }
                    else
                    {
                        logger.Info("Using existing drug info sync record - no changes detected");
                        currentDrugInfoSyncRecord = latestSyncRecord;
                    }
                }
                else
                {
                    logger.Info("Using existing drug info sync record - no changes detected");
                    currentDrugInfoSyncRecord = latestSyncRecord;
                }

                // A record already synchronized is downloaded again when the local file no longer
                // matches it, as when that file was deleted or replaced.
                if (currentDrugInfoSyncRecord.FileStatus == FileStatus.FullySynchronizedWithServer
                    && FileHelper.GetFileSha1(DrugInfoDBContext.DrugInfoDBFilePath) != currentDrugInfoSyncRecord.Sha1Hash)
                {
                    // The reset is only made in memory here. It is saved when the Pending branch
                    // below moves the record to Downloading.
                    currentDrugInfoSyncRecord.FileStatus = FileStatus.Pending;
                }

                // Step 4: Process based on current status
                bool downloadedJustNow = false;
                // This default has no extension, so if no download occurs in this run, cleanup
                // deletes this folder itself.
                string dbFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExtractedDB");

                if (currentDrugInfoSyncRecord.FileStatus == FileStatus.Pending || currentDrugInfoSyncRecord.FileStatus == FileStatus.Downloading)
                {
                    if (currentDrugInfoSyncRecord.FileStatus == FileStatus.Pending)
                    {
                        // Step 2: Update status to Downloading
                        logger.Info("Updating drug info sync record status to Downloading");
                        currentDrugInfoSyncRecord.FileStatus = FileStatus.Downloading;
                        _drugInfoSynchronizeRepository.UpdateWithSeparateContext(currentDrugInfoSyncRecord);
                    }

                    // Step 3: Download the file
                    logger.Info("Downloading drug info database file from " + MaskHelper.MaskDomainOnly(currentDrugInfoSyncRecord.CdnFileUrl));
                    // The stored URL and zip flag are used, not serverMeta, so a resumed
                    // Downloading record fetches the version it was created for.
                    dbFilePath = FileHelper.DownloadAndExtractDBFile(
                        currentDrugInfoSyncRecord.CdnFileUrl,
                        currentDrugInfoSyncRecord.IsZipCompress);

                    logger.Info("Drug info database file downloaded to " + dbFilePath);
                    downloadedJustNow = true;

                    // Step 5: Update status to Downloaded (ZIP downloaded and extracted successfully)
                    logger.Info("Updating drug info sync record status to Downloaded");
                    currentDrugInfoSyncRecord.FileStatus = FileStatus.Downloaded;
                    _drugInfoSynchronizeRepository.UpdateWithSeparateContext(currentDrugInfoSyncRecord);
                }

                // Step 5: Process Downloaded status - check file and synchronize
                bool justSynchronizedFile = false;
                // Reached right after a download, or directly when a previous run stopped at
                // Downloaded or Synchronizing.
                if (currentDrugInfoSyncRecord.FileStatus == FileStatus.Downloaded || currentDrugInfoSyncRecord.FileStatus == FileStatus.Synchronizing)
                {
                    // Check if database file exists, if not download
                    if (!File.Exists(dbFilePath) && !downloadedJustNow)
                    {
                        logger.Info("Drug info database file not found, downloading again");
                        dbFilePath = FileHelper.DownloadAndExtractDBFile(
                            currentDrugInfoSyncRecord.CdnFileUrl,
                            currentDrugInfoSyncRecord.IsZipCompress);
                    }

                    if (!File.Exists(dbFilePath))
                    {
                        logger.Error("Download drug info database file failed - file does not exist");
                        return;
                    }

                    // Validate downloaded file
                    if (!FileHelper.IsValidDatabaseFile(dbFilePath))
                    {
                        logger.Error("Downloaded drug info database file is not a valid .db file");
                        return;
                    }

                    // Check if local DB file differs before synchronization
                    logger.Info("Calculating SHA1 hash of local drug info database");
                    // The live drug info file is compared with the record's hash. A mismatch or a
                    // missing file triggers SyncDatabaseFile, and a match only updates the status.
                    var localSha1 = FileHelper.GetFileSha1(DrugInfoDBContext.DrugInfoDBFilePath);
                    logger.Info("Local drug info database hash: " + localSha1);

                    if (string.IsNullOrEmpty(localSha1) || localSha1 != currentDrugInfoSyncRecord.Sha1Hash)
                    {
                        logger.Info("Hash mismatch - synchronizing drug info database file");
                        // Update status to Synchronizing before starting sync
                        currentDrugInfoSyncRecord.FileStatus = FileStatus.Synchronizing;
                        _drugInfoSynchronizeRepository.UpdateWithSeparateContext(currentDrugInfoSyncRecord);
                        try
                        {
                            // Synchronize using DrugInfoDBContext.SyncDatabaseFile method
                            _drugInfoDBContext.SyncDatabaseFile(dbFilePath);
                            logger.Info("Drug info database file synchronized successfully");
                            justSynchronizedFile = true;

                            // Step 6: Update status to Synchronized
                            currentDrugInfoSyncRecord.FileStatus = FileStatus.FullySynchronizedWithServer;
                            currentDrugInfoSyncRecord.SynchronizedTime = DateTime.Now;
                            // The event fires only on this path, after SyncDatabaseFile succeeds.
                            RaiseDrugInfoDatabaseSynchronized();
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Error synchronizing drug info database file");
                            // The finally block saves the Synchronizing status left by a failure,
                            // so the next run retries from the Downloaded-or-Synchronizing branch.
                            throw; // Re-throw to be caught by outer try-catch
                        }
                        finally
                        {
                            // Always update status regardless of success or failure
                            _drugInfoSynchronizeRepository.UpdateWithSeparateContext(currentDrugInfoSyncRecord);
                        }
                    }
                    else
                    {
                        logger.Info("Hash match - drug info database already synchronized");
                        // Update status to Synchronized
                        currentDrugInfoSyncRecord.FileStatus = FileStatus.FullySynchronizedWithServer;
                        currentDrugInfoSyncRecord.SynchronizedTime = DateTime.Now;
                        _drugInfoSynchronizeRepository.UpdateWithSeparateContext(currentDrugInfoSyncRecord);
                    }
                }

                // Step 6: Process Synchronized status - mark as available
                if (currentDrugInfoSyncRecord.FileStatus == FileStatus.FullySynchronizedWithServer)
                {
                    // Step 7: Set user setting IsLocalDrugInfoDBAvailable to true
                    isLocalDrugInfoDBAvailable = true;
                    logger.Info("Local drug info database is available");

                    if (!justSynchronizedFile)
                    {
                        logger.Info("Drug info database file has been already synchronized");
                    }
                    // Cleanup extracted directory
                    var extractedDirPath = Path.HasExtension(dbFilePath) ? Path.GetDirectoryName(dbFilePath) : dbFilePath;
                    if (Directory.Exists(extractedDirPath))
                    {
                        logger.Info("Cleaning up extracted directory of drug info database file: " + extractedDirPath);
                        Directory.Delete(extractedDirPath, recursive: true);
                    }
                }

                logger.Info($"Setting IsLocalDrugInfoDBAvailable to {isLocalDrugInfoDBAvailable}");
                // Written on every path that reaches the end, so a run whose record never became
                // fully synchronized sets the flag to false.
                _userSettingProvider.SetIsLocalDrugInfoDBAvailable(isLocalDrugInfoDBAvailable);
            }
            catch (OfflineException)
            {
                // An offline error is swallowed here without touching the flag, so the outer
                // wrapper never sees it.
                logger.Warn("Offline exception occurred while synchronizing drug info database.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error during drug info database synchronization");
                throw;
            }
        }

        /// <summary>
        /// Always downloads the server's personal file and replaces the local one, with no hash
        /// comparison. This path is used when the local file is missing or no record matches it for
        /// the current user.
        /// </summary>
        private async System.Threading.Tasks.Task ForceRedownloadAndSyncPersonalDb()
        {
            string dbFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads", "personal.db");

            logger.Warn("Force redownload enabled - starting forced personal DB sync");

            logger.Info("Requesting latest personal database information from server");
            var serverMeta = await _ralviTraApiClient.CheckPersonalDbAsync();

            // Without metadata no record is created, and the availability flag stays false from
            // the caller's earlier reset.
            if (serverMeta == null || serverMeta.SHA1Hash == null)
            {
                logger.Warn("No valid personal database metadata received from server");
                return;
            }

            logger.Info($"Server response received for personal. SHA1: {serverMeta.SHA1Hash}, last updated: {serverMeta.LastUpdated}");

            // A new record is added on every forced run. SynchronizedTime starts at
            // DateTime.MinValue until a sync succeeds.
            var syncRecord = new PersonalSynchronize
            {
                Sha1Hash = serverMeta.SHA1Hash,
                LastFileUpdated = serverMeta.LastUpdated,
                FileStatus = FileStatus.Pending,
                SynchronizedTime = DateTime.MinValue,
                UserBizNo = _userSettingProvider.GetUserBizNo()
            };

            // The returned record is the instance that the status updates below save.
            syncRecord = _personalSynchronizeRepository.Add(syncRecord);
            logger.Info("Force sync record created");

            try
            {
                // Downloading
                syncRecord.FileStatus = FileStatus.Downloading;
                _personalSynchronizeRepository.UpdateWithSeparateContext(syncRecord);

                logger.Info("Downloading personal database file (force)");
                dbFilePath = FileHelper.SaveFile(
                    await _ralviTraApiClient.DownloadPersonalDbAsync(),
                    dbFilePath);

                // Missing or invalid files are turned into exceptions, so they fall through to the
                // catch. The record then keeps the last status saved before the failure.
                if (!File.Exists(dbFilePath))
                    throw new IOException("Downloaded personal database file does not exist");

                // Downloaded
                syncRecord.FileStatus = FileStatus.Downloaded;
                _personalSynchronizeRepository.UpdateWithSeparateContext(syncRecord);

                if (!FileHelper.IsValidDatabaseFile(dbFilePath))
                    throw new InvalidDataException("Downloaded file is not a valid .db database");

                // Synchronizing
                syncRecord.FileStatus = FileStatus.Synchronizing;
                _personalSynchronizeRepository.UpdateWithSeparateContext(syncRecord);

                logger.Info("Synchronizing personal database file (force)");
                // SyncDatabaseFile runs only after the Synchronizing status has been saved, so an
                // interruption here can be seen in the stored record.
                _personalDBContext.SyncDatabaseFile(dbFilePath);

                // Synchronized
                syncRecord.FileStatus = FileStatus.FullySynchronizedWithServer;
                syncRecord.SynchronizedTime = DateTime.Now;
                _personalSynchronizeRepository.UpdateWithSeparateContext(syncRecord);

                // The flag is set inside the try only after the record is saved as fully
                // synchronized. Any earlier failure leaves it false.
                _userSettingProvider.SetIsLocalPersonalDBAvailable(true);
                logger.Info("Local personal database is available (force)");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Force personal DB synchronization failed");
                // The rethrow keeps the exception's type, so an OfflineException reaches the
                // caller's OfflineException catch and other errors reach its general catch.
                throw;
            }
            finally
            {
                // Cleanup extracted directory
                try
                {
                    var extractedDirPath = Path.HasExtension(dbFilePath)
                        ? Path.GetDirectoryName(dbFilePath)
                        : dbFilePath;

                    if (!string.IsNullOrEmpty(extractedDirPath) && Directory.Exists(extractedDirPath))
                    {
                        logger.Info($"Cleaning up extracted directory of personal database file: {extractedDirPath}");
                        Directory.Delete(extractedDirPath, recursive: true);
                    }
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Cleanup personal database directory failed");
                }
            }
        }

        /// <summary>
        /// Wait until PersonalSynchronize record becomes Synchronized (=> IsLocalPersonalDBAvailable = true).
        /// </summary>
        private async Task WaitForPersonalDbAsync()
        {
            var start = DateTime.UtcNow;
            // Polls the flag once per second. For example, if the flag turns true 12 seconds in,
            // the loop exits after about 12 polls, and if it never does, the TimeoutException is
            // thrown just after five minutes.
            while (!_userSettingProvider.IsLocalPersonalDBAvailable())
            {
                // 무한대기 방지용으로 간단한 Timeout을 둠
                if (DateTime.UtcNow - start > TimeSpan.FromMinutes(5))
                    throw new TimeoutException("PersonalDB did not become available within 5 minutes.");

                await Task.Delay(1000);
            }
        }

        private async Task HandleDrugDeltaChangesAsync(
            IList<APIResponseGetDrugDbDeltaChanges> deltaChanges,
            DeltaChangeSyncCounters counters)
        {
            // Null or empty input returns before CleanupOldPersonalData, so the existing personal
            // rows are kept when the server reports no deltas.
            if (deltaChanges == null || deltaChanges.Count == 0) return;

            // All six cleanup calls finish before any upsert, so rows deleted here are not mixed
            // with rows from this response.
            await CleanupOldPersonalData();

            foreach (var delta in deltaChanges)
            {
                // Each case turns the JSON change tokens into the matching entity type with
                // Newtonsoft's ToObject and upserts them into that set.
                switch (delta.EntityType)
                {
                    case "drug_mapping":
                        var mappings = delta.Changes
                            .Select(c => c.ToObject<PharmProductMapping>())
                            .ToList();

                        await _personalDBContext.UpsertRangeAsync(_personalDBContext.PharmProductMappings, mappings);

                        // Counts are added, not assigned, so two deltas of the same entity type,
                        // for example 3 and 2 mapping changes, give a total of 5.
                        counters.DrugMapping += mappings.Count;
                        break;

                    case "pill_info":
                        var pillInfos = delta.Changes
                            .Select(c => c.ToObject<낱알식별정보>())
                            .ToList();
                        await _personalDBContext.UpsertRangeAsync(_personalDBContext.낱알식별정보, pillInfos);

                        counters.PillInfo += pillInfos.Count;
                        break;

                    case "drug_additional":
                        var additionals = delta.Changes
                            .Select(c => c.ToObject<약품부가정보>())
                            .ToList();
                        await _personalDBContext.UpsertRangeAsync(_personalDBContext.약품부가정보, additionals);

                        counters.DrugAdditional += additionals.Count;
                        break;

                    case "pharmacist_advice":
                        var advices = delta.Changes
                            .Select(c => c.ToObject<약사어드바이스>())
                            .ToList();
                        await _personalDBContext.UpsertRangeAsync(_personalDBContext.약사어드바이스, advices);

                        counters.PharmacistAdvice += advices.Count;
                        break;

                    case "combination":
                        var combinations = delta.Changes
                            .Select(c => c.ToObject<조합>())
                            .ToList();
                        await _personalDBContext.UpsertRangeAsync(_personalDBContext.조합, combinations);

                        counters.Combination += combinations.Count;
                        break;

                    case "drug_pictogram":
                        var pictograms = delta.Changes
                            .Select(c => c.ToObject<약품부가정보_터울픽토그램>())
                            .ToList();
                        await _personalDBContext.UpsertRangeAsync(_personalDBContext.약품부가정보_터울픽토그램, pictograms);

                        counters.Pictogram += pictograms.Count;
                        break;

                    default:
                        // An unrecognized type is logged and skipped, but it has already gone
                        // through the cleanup step above.
                        logger.Warn($"Unknown EntityType: {delta.EntityType}");
                        break;
                }
            }
        }


        /// <summary>
        /// 로컬 SystemDB의 delta 로그 테이블에 변경 내역 레코드 1건 추가
        /// </summary>
        private void AddDeltaChangeLog(
            string bizNo,
            DeltaChangeSyncCounters counters)
        {
            // The log record holds one count per entity type, and SyncedAt records when the local
            // apply happened.
            var log = new PersonalDeltaChangeLog
            {
                UserBizNo = bizNo,
                PharmProductMappingCount = counters.DrugMapping,     // DrugMapping
                PillInfoCount = counters.PillInfo,                   // Pill
                DrugAdditionalCount = counters.DrugAdditional,      // DrugAdditional
                PharmacistAdviceCount = counters.PharmacistAdvice,   // PharmacistAdvice
                CombinationCount = counters.Combination,             // Combination
                DrugPictogramCount = counters.Pictogram,             // Pictogram
                SyncedAt = Utils.TimeHelper.GetKoreaNow()            // 서버에서 받은 시각이 아니라, 로컬에 반영된 시각
            };

            // Retries only lock-related DbUpdateExceptions. The waits are 200 ms after the first
            // attempt and 400 ms after the second, with no wait after the third. If every attempt
            // hits a lock, the method returns without adding the log and without throwing.
            const int maxRetry = 3;
            for (int attempt = 1; attempt <= maxRetry; attempt++)
            {
                try
                {
                    _personalDeltaChangeLogRepository.Add(log);
                    return;
                }
                catch (DbUpdateException ex) when (ExceptionHelper.IsDatabaseLockedException(ex))
                {
                    logger.Warn(ex, $"[DeltaChangeLog] Database is locked. Retry {attempt}/{maxRetry}");
                    if (attempt < maxRetry)
                    {
                        // Thread.Sleep blocks the calling thread, and it runs while
                        // _personalDbSyncLock is held by GetDrugDbDeltaChangesAsync.
                        Thread.Sleep(200 * attempt);
                    }
                }
            }
        }


        /// <summary>
        /// Runs six context delete calls in sequence, one for each entity type handled in
        /// HandleDrugDeltaChangesAsync. Each is awaited before the next starts.
        /// </summary>
        private async Task CleanupOldPersonalData()
        {
            await _personalDBContext.DeleteAllProductMappingAsync();
            await _personalDBContext.DeleteAllPillInfoAsync();
            await _personalDBContext.DeleteAllDrugAdditionalAsync();
            await _personalDBContext.DeleteAllPharmacistAdvicesAsync();
            await _personalDBContext.DeleteAllCombinationsAsync();
            await _personalDBContext.DeleteAllPictogramsAsync();
        }
    }
}
