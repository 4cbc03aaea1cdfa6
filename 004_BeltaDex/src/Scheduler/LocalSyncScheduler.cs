/*
 * Uploads locally stored data on a repeating timer whose period comes from settings, first firing
 * two minutes after it is armed, and also on demand. Every trigger reaches SyncWorker through
 * TickAsync in a fresh service scope. A CompareExchange flag drops any trigger that arrives while
 * a run is in progress, so timer ticks, RequestSyncNow calls and reconnect triggers never run the
 * worker concurrently. When the network becomes available again, a one-shot timer schedules a sync
 * 20 seconds later. Stop cancels the shared token, unsubscribes from network events and disposes
 * both timers.
 */
using Autofac;
using BeltaDex.Common;
using BeltaDex.Helpers;
using BeltaDex.Properties;
using BeltaDex.Scheduler.Interfaces;
using NLog;
using PushSync;
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaDex.Scheduler
{
    public class LocalSyncScheduler : ILocalSyncScheduler
    {
        private readonly ILogger _logger;
        private Timer _timer;
        // 한 실행이 다 끝나기 전엔 다음 실행을 시작하지 않는다 — 건너뜀이면 이번 실행은 그냥 넘긴다
        private int _running;
        /// <summary>
        /// Guards the NetworkAvailabilityChanged subscription so a second
        /// InitializeLocalSyncSchedule call does not attach the handler twice, and tells Stop
        /// whether to detach it.
        /// </summary>
        private bool _watchingNetwork;
        // 인터넷이 다시 잡힐 때 밀린 자료를 곧바로 올리기 위한 타이머 — 한 번 짧게 건다
        private Timer _reconnectTimer;

        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Never recreated, so once Stop has cancelled it, every later tick, reconnect event and
        /// RequestSyncNow call returns without syncing.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private const int MaxIntervalMinutes = 1440;

        public LocalSyncScheduler(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void InitializeLocalSyncSchedule()
        {
            var intervalMinutes = ResolveIntervalMinutes();
            if (intervalMinutes == 0)
            {
                _logger.Info("[PushSync] 동기화 타이머 꺼짐 (PushLocalSyncIntervalMinutes = 0)");
                return;
            }

            var interval = TimeSpan.FromMinutes(intervalMinutes);
            // 로그인 직후라 UI·인증이 잡히는 동안 비워 둔다
            var firstDelay = TimeSpan.FromMinutes(2);

            // Goes through ReplaceTimer so a re-initialization disposes the previous timer rather
            // than leaving two running.
            ReplaceTimer(new Timer(async _ => await TickAsync().ConfigureAwait(false), null, firstDelay, interval));
            StartWatchingNetwork();

            _logger.Info(
                "[PushSync] 동기화 타이머 시작. 주기={IntervalMinutes}분, 첫 실행={FirstDelayMinutes}분 후",
                intervalMinutes,
                firstDelay.TotalMinutes);
        }

        /// <summary>재로그인 때 다시 거는 사이 앞 타이머가 창 없이 남지 않도록 — 안 걸렸으면 아무 일도 없다.</summary>
        private void ReplaceTimer(Timer next)
        {
            var prev = Interlocked.Exchange(ref _timer, next);
            if (prev != null)
            {
                prev.Change(Timeout.Infinite, Timeout.Infinite);
                prev.Dispose();
                _logger.Info("[PushSync] 앞 타이머를 정리하고 새로 걸었습니다 (재로그인)");
            }
        }

        private void StartWatchingNetwork()
        {
            if (_watchingNetwork)
                return;

            try
            {
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                // Set only after the subscription succeeds, so a failed attempt is tried again on
                // the next initialization.
                _watchingNetwork = true;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[PushSync] 네트워크 상태 알림을 걸지 못했습니다 — 주기 동기화는 그대로 동작합니다");
            }
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (!e.IsAvailable || AppState.IsShuttingDown || _cts.IsCancellationRequested)
                return;

            // 잠깐 풀렸다 다시 끊기는 경우가 있어 바로 올리지 않고 한 번 숨을 고른다
            _logger.Info("[PushSync] 인터넷 재연결 감지 — {Seconds}초 뒤 밀린 자료를 올립니다", ReconnectDelay.TotalSeconds);
            try
            {
                // Each availability event within 20 seconds pushes the one-shot back, so a burst
                // of events produces one sync, 20 seconds after the last event.
                if (_reconnectTimer == null)
                    _reconnectTimer = new Timer(_ => RequestSyncNow(), null, ReconnectDelay, Timeout.InfiniteTimeSpan);
                else
                    _reconnectTimer.Change(ReconnectDelay, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
                // 이미 정리됨 — 이어받지 않음
            }
        }

        public void RequestSyncNow()
        {
            // TickAsync 안에 이미 건너뜀 보호(_running)가 있어 돌는 중이면 그냥 지나간다
            _ = TickAsync();
        }

        public void Stop()
        {
            try
            {
                _cts.Cancel();
                if (_watchingNetwork)
                {
                    NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                    _watchingNetwork = false;
                }
                // Either timer may be null, because it was never created or was already stopped;
                // the null-conditional calls make Stop safe to repeat.
                _reconnectTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _reconnectTimer?.Dispose();
                _reconnectTimer = null;
                _timer?.Change(Timeout.Infinite, Timeout.Infinite);
                _timer?.Dispose();
                _timer = null;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[PushSync] 타이머 정리 실패");
            }
        }

        private async Task TickAsync()
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                _logger.Debug("[PushSync] 앞 차례가 아직 도는 중 — 이번 실행 건너뜀");
                return;
            }

            try
            {
                if (AppState.IsShuttingDown || _cts.IsCancellationRequested)
                {
                    return;
                }

                using (var scope = ServiceResolver.BeginScope())
                {
                    var worker = scope.Resolve<SyncWorker>();
                    var result = await worker.RunAsync(DateTime.Now, _cts.Token).ConfigureAwait(false);

                    // A non-null SkipReason means the worker did nothing this time; it is logged
                    // at debug level only, and the counts are ignored.
                    if (result.SkipReason != null)
                    {
                        _logger.Debug("[PushSync] 건너뜀 — {Reason}", result.SkipReason);
                        return;
                    }
                    // A run that uploaded nothing and had no failures writes no info log.
                    if (result.UploadedCount > 0 || result.HasFailure)
                        _logger.Info("[PushSync] 업로드 {Count}행, 실패 {Failures}건", result.UploadedCount, result.Failures.Count);
                }
            }
            catch (AppShuttingDownException)
            {
                // 앱 종료
            }
            catch (OperationCanceledException)
            {
                // 종료
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[PushSync] 동기화 실패");
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private int ResolveIntervalMinutes()
        {
            var minutes = Settings.Default.PushLocalSyncIntervalMinutes;
            // 0 이하는 꺼짐으로 내보내 호출부가 타이머를 걸지 않게 한다
            if (minutes <= 0)
                return 0;
            // A setting of 90 runs every 90 minutes; 5000 is capped to 1440, one day.
            return Math.Min(minutes, MaxIntervalMinutes);
        }
    }
}
