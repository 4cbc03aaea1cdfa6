/*
 * Runs local collection on a repeating timer whose period comes from settings, first firing one
 * minute after it is armed. Each tick opens a fresh service scope and asks CollectTickRunner to
 * run what is due over a day range taken from settings. When that run inserted new rows, the tick
 * asks the sync scheduler to upload at once. A CompareExchange flag drops ticks that arrive while
 * one is still running, and a single cancellation token, cancelled by Stop, makes later ticks
 * return without work.
 */
using Autofac;
using BeltaDex.Common;
using BeltaDex.Helpers;
using BeltaDex.Properties;
using BeltaDex.Scheduler.Interfaces;
using NLog;
using PushCollect;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BeltaDex.Scheduler
{
    public class LocalCollectScheduler : ILocalCollectScheduler
    {
        private readonly ILogger _logger;
        private Timer _timer;
        // 한 차례가 끝나기 전엔 다음 확인을 시작하지 않는다 — 건너뜀이면 이번 확인은 넘긴다
        private int _running;
        /// <summary>
        /// Created once per instance and never reset, so after Stop any timer armed later still
        /// sees cancellation and its ticks return at the first check.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private const int MaxIntervalMinutes = 1440;

        public LocalCollectScheduler(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void InitializeLocalCollectSchedule()
        {
            var intervalMinutes = ResolveIntervalMinutes();
            if (intervalMinutes == 0)
            {
                _logger.Info("[LocalCollect] 자동수집 타이머 꺼짐 (PushLocalCollectIntervalMinutes = 0)");
                return;
            }

            var interval = TimeSpan.FromMinutes(intervalMinutes);
            var firstDelay = TimeSpan.FromMinutes(1);

            // The new timer is swapped in before the old one is stopped, so the old one may still
            // fire once; the _running flag keeps that run from overlapping a run of the new timer.
            var prev = Interlocked.Exchange(
                ref _timer,
                new Timer(async _ => await TickAsync(), null, firstDelay, interval));
            // 재로그인 때 다시 거는 사이 앞 타이머가 창 없이 남지 않도록 — 안 걸렸으면 아무 일도 없다
            if (prev != null)
            {
                prev.Change(Timeout.Infinite, Timeout.Infinite);
                prev.Dispose();
                _logger.Info("[LocalCollect] 앞 타이머를 정리하고 새로 걸었습니다 (재로그인)");
            }

            _logger.Info(
                "[LocalCollect] 자동수집 타이머 시작. 주기={IntervalMinutes}분, 첫 확인={FirstDelayMinutes}분 후",
                intervalMinutes,
                firstDelay.TotalMinutes);
        }

        public void Stop()
        {
            try
            {
                _cts.Cancel();
                _timer?.Change(Timeout.Infinite, Timeout.Infinite);
                _timer?.Dispose();
                _timer = null;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[LocalCollect] 타이머 정리 실패");
            }
        }

        private async Task TickAsync()
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                _logger.Debug("[LocalCollect] 앞 차례가 아직 도는 중 — 이번 확인 건너뜀");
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
                    var runner = scope.Resolve<CollectTickRunner>();
                    var now = DateTime.Now;
                    var range = ResolveRangeDays();

                    var result = await runner.RunDueAsync(now, range, _cts.Token).ConfigureAwait(false);
                    if (result.RanCount > 0)
                        _logger.Info(
                            "[LocalCollect] 확인 완료. 시도 {Ran}건, 성공 {Succeeded}건, 신규 {Inserted}행",
                            result.RanCount,
                            result.SucceededCount,
                            result.InsertedCount);

                    // 자동수집으로 들어온 자료도 바로 올라가도록
                    if (result.InsertedCount > 0)
                        scope.Resolve<ILocalSyncScheduler>().RequestSyncNow();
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
                _logger.Error(ex, "[LocalCollect] 자동수집 확인 실패");
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private int ResolveIntervalMinutes()
        {
            var minutes = Settings.Default.PushLocalCollectIntervalMinutes;
            if (minutes <= 0)
                return 0;
            // Values at or below 0 turn the timer off; anything above is capped at one day, so
            // 2000 becomes 1440 and 30 stays 30.
            return Math.Min(minutes, MaxIntervalMinutes);
        }

        private int ResolveRangeDays()
        {
            var days = Settings.Default.PushLocalCollectRangeDays;
            // A setting of 0 or less falls back to 7 days; 14 is passed through as 14.
            return days > 0 ? days : 7;
        }
    }
}
