/*
 * Uploads unsynced print request logs to the remote API in batches and writes each log's outcome
 * back to the local repository. The timer is one-shot. InitializePrintLogSyncSchedule creates it
 * unarmed, ScheduleNextPrintLogSync arms it one interval ahead, and every run re-arms it in its
 * finally block. The next run therefore starts one interval after the previous one ends, and runs
 * never overlap. A run checks connectivity, deserializes each log's stored request JSON, sends the
 * requests in batches, and marks the logs named in each response's Results as succeeded and those
 * in Errors as failed.
 */
using APIClient.Interfaces;
using AgentModel.Model.AppDatabase;
using AgentModel.Model.API.Responses.PrintLog;
using AgentModel.Model.Enums;
using AgentModel.Model;
using Repository.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using BeltaDex.Scheduler.Interfaces;

namespace BeltaDex.Scheduler
{
    public class PrintLogSyncScheduler : IPrintLogSyncScheduler
    {
        private readonly ILogger _logger;
        private readonly IRalviTraApiClient _ralviTraApiClient;
        private readonly IPrintRequestSyncLogRepository _printRequestSyncLogRepository;
        private Timer _printLogSyncTimer;

        public PrintLogSyncScheduler(
            ILogger logger,
            IRalviTraApiClient ralviTraApiClient,
            IPrintRequestSyncLogRepository printRequestSyncLogRepository)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _ralviTraApiClient = ralviTraApiClient ?? throw new ArgumentNullException(nameof(ralviTraApiClient));
            _printRequestSyncLogRepository = printRequestSyncLogRepository ?? throw new ArgumentNullException(nameof(printRequestSyncLogRepository));
        }

        public void InitializePrintLogSyncSchedule()
        {
            _logger.Info("Initializing print log sync scheduler");

            // Created with an infinite due time, so nothing fires until ScheduleNextPrintLogSync
            // sets it.
            _printLogSyncTimer = new Timer(async _ => await ExecutePrintLogSyncInternal(), null, Timeout.Infinite, Timeout.Infinite);
            ScheduleNextPrintLogSync();

            _logger.Info("Print log sync scheduler initialized");
        }

        private void ScheduleNextPrintLogSync()
        {
            _logger.Info("Scheduling next print log synchronization");

            int syncInterval = Properties.Settings.Default.PrintLogSyncIntervalHours;
            // The hour setting is clamped to 0..24: -3 becomes 0 (off), 30 becomes 24, and 6 stays
            // 6.
            if (syncInterval < 0)
                syncInterval = 0;
            else if (syncInterval > 24)
                syncInterval = 24;

            if (syncInterval == 0)
            {
                _logger.Info("Automatic print log synchronization is disabled (interval = 0h)");
                // Only runs re-arm the timer, so disarming it here ends the schedule until it is
                // set up again.
                _printLogSyncTimer.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }

            TimeSpan syncIntervalTimeSpan = TimeSpan.FromHours(syncInterval);
            DateTime nextSyncTime = DateTime.Now.Add(syncIntervalTimeSpan);

            _logger.Debug($"Next print log sync scheduled at {nextSyncTime:yyyy-MM-dd HH:mm:ss} (in {syncIntervalTimeSpan.TotalMinutes:F1} minutes)");
            // With a 6-hour setting the timer fires once, 6 hours from now; it does not repeat.
            _printLogSyncTimer.Change(syncIntervalTimeSpan, Timeout.InfiniteTimeSpan);

            _logger.Info("Print log sync timer updated");
        }

        private async Task ExecutePrintLogSyncInternal()
        {
            try
            {
                var isInternetAvailable = await _ralviTraApiClient.HealthCheck();
                if (!isInternetAvailable)
                {
                    _logger.Warn("Internet connection unavailable. Skipping print log synchronization.");
                    // The finally block calls ScheduleNextPrintLogSync again after this return;
                    // the second Change only resets the same due time.
                    ScheduleNextPrintLogSync();
                    return;
                }

                _logger.Info("Starting scheduled print log synchronization");

                List<PrintRequestSyncLog> unsyncedLogs = _printRequestSyncLogRepository.GetUnsyncedPrintRequestLogsAsync();
                // Logs with an empty body, invalid JSON or JSON that deserializes to null are left
                // out. They stay unsynced and are read again on every run.
                var requestPairs = unsyncedLogs
                    .Where(log => !string.IsNullOrWhiteSpace(log.RequestJson))
                    .Select(log => new { Log = log, Request = TryDeserializePrintRequest(log.RequestJson) })
                    .Where(x => x.Request != null)
                    .ToList();
                // Both lists come from requestPairs in the same order, so position i in
                // printRequests and in requestLogs is the same log; the index mapping below relies
                // on this.
                List<PrintRequestSyncLog> requestLogs = requestPairs.Select(x => x.Log).ToList();
                List<PrintRequestSync> printRequests = requestPairs.Select(x => x.Request).ToList();

                if (!printRequests.Any())
                {
                    _logger.Info("No unsynced print logs found");
                    // Returning here still reaches the finally block, which re-arms the timer.
                    return;
                }

                int batchSize = Properties.Settings.Default.PrintLogSyncBatchSize;
                // A setting of 0 or less skips this run; the finally block still re-arms the
                // timer.
                if (batchSize <= 0)
                {
                    _logger.Info("Print log sync batch size is set to 0. Skipping synchronization.");
                    return;
                }

                // Capped at 500 requests per call, so a setting of 800 sends batches of 500.
                batchSize = Math.Min(batchSize, 500);

                _logger.Info($"Syncing print logs in batches of {batchSize}");

                int totalLogs = printRequests.Count;
                // Ceiling division: 1201 logs with a batch size of 500 gives 3 batches of 500, 500
                // and 201.
                int totalBatches = (int)Math.Ceiling((double)totalLogs / batchSize);

                for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
                {
                    List<PrintRequestSync> batch = printRequests
                        .Skip(batchIndex * batchSize)
                        .Take(batchSize)
                        .ToList();

                    _logger.Info($"Syncing batch {batchIndex + 1}/{totalBatches} ({batch.Count} logs)");

                    APIResponsePrintLogBatch response = await _ralviTraApiClient.SyncPrintLogBatchAsync(batch);
                    if (response == null || response.ResultCode != "SUCC")
                    {
                        _logger.Error($"Batch {batchIndex + 1}: synchronization failed or returned invalid response");
                        // A failed batch changes no local rows, so its logs stay unsynced and are
                        // read again on the next run; later batches are still sent.
                        continue;
                    }

                    List<PrintRequestSyncLog> updatedLogs = new List<PrintRequestSyncLog>();

                    if (response?.Results?.Count > 0)
                    {
                        foreach (var result in response.Results)
                        {
                            // Result indexes are read as positions within this batch. In the
                            // second batch (batchIndex 1, size 500), an Index of 7 maps to
                            // requestLogs[507].
                            int originalIndex = batchIndex * batchSize + result.Index;
                            if (originalIndex < requestLogs.Count)
                            {
                                var log = requestLogs[originalIndex];
                                log.RequestId = result.RequestId;
                                log.Status = PrintRequestSyncLogStatus.Success;
                                log.SyncedDate = DateTime.Now;
                                updatedLogs.Add(log);
                            }
                        }
                    }

                    if (response?.Errors?.Count > 0)
                    {
                        foreach (var error in response.Errors)
                        {
                            // Errors use the same batch-relative indexing as Results.
                            int originalIndex = batchIndex * batchSize + error.Index;
                            if (originalIndex < requestLogs.Count)
                            {
                                var log = requestLogs[originalIndex];
                                log.Status = PrintRequestSyncLogStatus.Error;
                                log.SyncedDate = DateTime.Now;
                                log.ErrorReason = error.Message;
                                updatedLogs.Add(log);
                            }
                        }
                    }

                    // Logs named in neither Results nor Errors are left unchanged here.
                    if (updatedLogs.Count > 0)
                    {
                        // Written once per batch, so updates from earlier batches are already
                        // saved if a later batch throws.
                        _printRequestSyncLogRepository.UpdateRange(updatedLogs);
                        _logger.Info($"Batch {batchIndex + 1}: {updatedLogs.Count} logs updated in local database");
                    }
                    else
                    {
                        _logger.Info($"Batch {batchIndex + 1}: no changes detected");
                    }
                }

                _logger.Info("Print log synchronization completed successfully");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error occurred during print log synchronization: {ex.Message}");
            }
            finally
            {
                ScheduleNextPrintLogSync();
            }
        }

        private PrintRequestSync TryDeserializePrintRequest(string json)
        {
            try
            {
                // Only JsonException is caught here; any other exception escapes to the outer
                // catch and ends the whole run.
                return JsonConvert.DeserializeObject<PrintRequestSync>(json);
            }
            catch (JsonException ex)
            {
                _logger.Warn(ex, "Skipping print log with invalid request JSON");
                return null;
            }
        }

    }
}
