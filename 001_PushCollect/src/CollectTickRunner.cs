/*
 * Runs one pass of automatic collection. It reads the auto-collect schedules that are not deleted,
 * keeps those that CollectScheduleRule reports as due at the given time, and orders them by last
 * success, oldest first, with never-succeeded schedules first. For each schedule whose institution
 * has agreed to "CollectTransfer", it saves the run time, then asks WarehousingCollector for
 * receipts and claims from a start date chosen by CollectScheduleRule up to today. On success it
 * also saves the success time. Failures and exceptions are logged and skipped, so one institution
 * does not stop the rest, and the counts come back as a TickResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using AgentModel.Model.PushPush;
using Repository.Interfaces;

namespace PushCollect
{
    /// <summary>
    /// 클라이언트 한 사이클 수집
    ///
    /// 도래한 자동수집 일정을 오래 성공하지 못한 순으로 실행한다. 수집 동의가 없는 기관은 건너뛴다.
    /// </summary>
    public class CollectTickRunner
    {
        /// <summary>
        /// The schedules loaded through this context are tracked, so the SaveChanges call in Touch
        /// persists the timestamps set on them.
        /// </summary>
        private readonly PushPushLocalDBContext _db;
        private readonly WarehousingCollector _collector;
        private readonly IDataConsentRepository _consents;
        private readonly ILogger<CollectTickRunner> _logger;

        public CollectTickRunner(PushPushLocalDBContext db, WarehousingCollector collector,
            IDataConsentRepository consents, ILogger<CollectTickRunner> logger)
        {
            _db = db;
            _collector = collector;
            _consents = consents;
            _logger = logger;
        }

        /// <summary>도래한 일정을 모두 실행한다.</summary>
        public async Task<TickResult> RunDueAsync(DateTime now, int rangeDays, CancellationToken ct = default)
        {
            var due = LoadDue(now);
            // When nothing is due, the shared empty result is returned without logging.
            if (due.Count == 0) return TickResult.Empty;

            _logger?.LogInformation("[LocalCollect] 실행 대상 {Count}건", due.Count);

            int ran = 0, succeeded = 0, inserted = 0;

            foreach (var schedule in due)
            {
                // Cancellation is checked only between schedules; a collection that is already
                // running receives the token itself.
                if (ct.IsCancellationRequested) break;

                // Institutions without consent are skipped before ran is counted, so they appear
                // in no count.
                if (!_consents.IsAgreed(schedule.InstitutionNo, "CollectTransfer"))
                {
                    _logger?.LogDebug("[LocalCollect] 미동의로 건너뜀 InstitutionNo={InstitutionNo}", schedule.InstitutionNo);
                    continue;
                }

                ran++;
                // The run time is saved before collecting, so a failed or throwing collection
                // still records the attempt. Only MarkSuccess moves LastSuccessDateTime, which
                // keeps failing schedules at the front of the order.
                MarkRun(schedule, now);

                CollectResult result;
                try
                {
                    // Both the start date and the end date are based on the date part of now, and
                    // claims are requested as well.
                    var from = CollectScheduleRule.ResolveFrom(schedule, now.Date, rangeDays);
                    result = await _collector.CollectAsync(schedule.InstitutionNo, from, now.Date, ct, collectClaims: true)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Any exception is logged and the loop moves on, including a cancellation
                    // thrown by the collector. On the next iteration the cancelled token is seen
                    // and the loop stops.
                    _logger?.LogError(ex, "[LocalCollect] 수집 실패 InstitutionNo={InstitutionNo}", schedule.InstitutionNo);
                    continue;
                }

                if (!result.IsSuccess)
                {
                    _logger?.LogWarning("[LocalCollect] 수집 실패 InstitutionNo={InstitutionNo}, 사유={Message}",
                        schedule.InstitutionNo, result.Message);
                    continue;
                }

                succeeded++;
                inserted += result.InsertedCount;
                MarkSuccess(schedule, now);
                _logger?.LogInformation("[LocalCollect] 수집 완료 InstitutionNo={InstitutionNo}, 신규 {Inserted}건",
                    schedule.InstitutionNo, result.InsertedCount);
            }

            // For example, three due schedules where one lacks consent, one fails and one adds 5
            // rows give ran 2, succeeded 1 and inserted 5.
            return new TickResult(ran, succeeded, inserted);
        }

        /// <summary>
        /// The IsDeleted and IsAutoCollect filter runs in the database. The due check and the
        /// ordering run after ToList, on whole entities. A null LastSuccessDateTime sorts as
        /// DateTime.MinValue, ahead of every real date.
        /// </summary>
        private List<CollectSchedule> LoadDue(DateTime now)
        {
            // 자동수집 일정을 한 번 읽어 도래 여부는 메모리에서 판정한다.
            return _db.CollectSchedules
                .Where(x => !x.IsDeleted && x.IsAutoCollect)
                .ToList()
                .Where(x => CollectScheduleRule.IsCollectDue(x, now))
                .OrderBy(x => x.LastSuccessDateTime ?? DateTime.MinValue)
                .ToList();
        }

        private void MarkRun(CollectSchedule schedule, DateTime now)
        {
            schedule.LastRunDateTime = now;
            Touch(schedule, now);
        }

        private void MarkSuccess(CollectSchedule schedule, DateTime now)
        {
            schedule.LastSuccessDateTime = now;
            Touch(schedule, now);
        }

        /// <summary>
        /// Both timestamps get the same value and each call saves at once, so a successful schedule
        /// is written twice in one pass.
        /// </summary>
        private void Touch(CollectSchedule schedule, DateTime now)
        {
            schedule.UpdatedAt = now;
            schedule.ModificationDateTime = now;
            _db.SaveChanges();
        }
    }

    /// <summary>한 사이클의 결과.</summary>
    public class TickResult
    {
        public TickResult(int ranCount, int succeededCount, int insertedCount)
        {
            RanCount = ranCount;
            SucceededCount = succeededCount;
            InsertedCount = insertedCount;
        }

        public int RanCount { get; }
        public int SucceededCount { get; }
        public int InsertedCount { get; }

        /// <summary>
        /// This is the shared result for a pass with nothing due; its properties are get-only, so
        /// it cannot be changed.
        /// </summary>
        public static readonly TickResult Empty = new TickResult(0, 0, 0);
    }
}
