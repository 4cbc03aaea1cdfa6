/*
 * Collects image blobs in memory keyed by product code and writes them to the repository from a
 * five-second timer. Enqueue keeps only the latest blob per product code. Each tick copies the
 * pending values, removes exactly those entries and passes the copy to UpsertRange. An interlocked
 * flag keeps ticks from overlapping, and Dispose runs one last flush before stopping the timer.
 */
using AgentModel.Model.AppDatabase;
using Repository.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BeltaDex.Scheduler.Interfaces;

namespace BeltaDex.Scheduler
{
    public class CachedPillImageBlobWriteQueue : ICachedPillImageBlobWriteQueue
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keyed by ProductCode, so a later blob for the same code replaces an earlier one that has
        /// not been written yet instead of adding a second write.
        /// </summary>
        private readonly ConcurrentDictionary<string, CachedPillImageBlob> _pending =
            new ConcurrentDictionary<string, CachedPillImageBlob>();
        private readonly ICachedPillImageBlobRepository _repository;
        private readonly Timer _timer;
        private bool _disposed;
        /// <summary>
        /// 0 when idle and 1 while a flush runs; it is set and cleared with Interlocked so
        /// overlapping timer callbacks read it atomically.
        /// </summary>
        private int _isProcessing;

        public CachedPillImageBlobWriteQueue(ICachedPillImageBlobRepository repository)
        {
            _repository = repository;
            // First tick 5 seconds after construction, then every 5 seconds on thread-pool
            // threads.
            _timer = new Timer(ProcessPendingWrites, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        public void Enqueue(CachedPillImageBlob blob)
        {
            if (blob == null || string.IsNullOrWhiteSpace(blob.ProductCode))
            {
                return;
            }

            _pending.AddOrUpdate(
                blob.ProductCode,
                blob,
                (_, __) => blob);
        }

        /// <summary>
        /// The bag is enumerated in no set order, so when two blobs in it share a product code,
        /// which one stays pending is not fixed.
        /// </summary>
        public void Enqueue(ConcurrentBag<CachedPillImageBlob> blobs)
        {
            if (blobs == null)
            {
                return;
            }

            foreach (var blob in blobs)
            {
                Enqueue(blob);
            }
        }

        private void ProcessPendingWrites(object state)
        {
            if (_pending.IsEmpty)
            {
                return;
            }

            // 이미 처리 중이면 건너뜀
            if (Interlocked.Exchange(ref _isProcessing, 1) == 1)
            {
                return;
            }

            try
            {
                var snapshot = GetPendingItemsSnapshot();

                if (!snapshot.Any())
                {
                    return;
                }

                Logger.Info("[CachedPillImageBlobWriteQueue] Processing {Count} pending items.", snapshot.Count);

                // The snapshot already took these blobs out of pending, so a newer blob enqueued
                // during the upsert stays pending for the next tick.
                _repository.UpsertRange(snapshot);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[CachedPillImageBlobWriteQueue] Failed to process pending writes.");
            }
            finally
            {
                Interlocked.Exchange(ref _isProcessing, 0);
            }
        }

        private List<CachedPillImageBlob> GetPendingItemsSnapshot()
        {
            // 현재 pending에 들어있는 것들만 스냅샷
            var snapshot = _pending.Values.ToList();

            // 현재 갖고온 스냅샷은 비우기
            foreach (var blob in snapshot)
            {
                ((ICollection<KeyValuePair<string, CachedPillImageBlob>>)_pending).Remove(
                    new KeyValuePair<string, CachedPillImageBlob>(blob.ProductCode, blob));
            }

            return snapshot;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Runs the final flush on the calling thread; if a timer callback is already flushing,
            // the guard makes this call return without writing.
            ProcessPendingWrites(null);
            _timer.Dispose();
        }
    }
}
