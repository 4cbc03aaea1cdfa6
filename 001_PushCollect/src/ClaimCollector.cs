/*
 * Fetches claim progress month by month through a HiraSession, then runs one unclaimed query over
 * the whole month span, and passes both results to ClaimStore for saving. The branch code is
 * fetched first, and a failure there is tolerated. The progress loop follows, then the progress
 * upsert, then the unclaimed query and its save. Exceptions from the session and store calls,
 * other than cancellation, become entries in Result.Errors instead of propagating. ResolveMonths
 * builds the month list that CollectAsync expects.
 */
using HiraClient;
using static HiraClient.HiraApiClient;
using HiraClient.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PushCollect
{
    /// <summary>
    /// 청구현황 + 미청구 보조 수집기. 심사진행과정을 월 범위로 반복 조회하고 미청구자료를 조회해 저장한다.
    /// </summary>
    public class ClaimCollector
    {
        /// <summary>청구현황은 기본 3개월(여러 개의 HTTP 호출).</summary>
        public const int DefaultMonths = 3;
        /// <summary>조회 월 수의 상한.</summary>
        public const int MaxMonths = 12;

        private readonly ClaimStore _store;
        private readonly ILogger<ClaimCollector> _logger;

        public ClaimCollector(ClaimStore store, ILogger<ClaimCollector> logger) { _store = store; _logger = logger; }

        public async Task<Result> CollectAsync(
            HiraSession session,
            string institutionNo,
            IReadOnlyList<string> months,
            DateTime seenAt,
            CancellationToken ct = default)
        {
            // months must be non-empty, since index 0 and Count-1 are read here and again below;
            // ResolveMonths always returns at least one month.
            var result = new Result { FromMonth = months[0], ToMonth = months[months.Count - 1] };

            // 지원코드 — 청구현황 저장에만 쓴다. 실패해도 없이 계속.
            string branchCode = null;
            // On failure branchCode stays null, and ClaimStore then keeps the stored branch code
            // on existing rows.
            try { branchCode = await session.GetBranchCodeAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                _logger?.LogWarning(ex, "[ClaimCollect] 지원코드 조회 실패 — 없이 진행");
            }

            // --- 심사진행과정: 월별 호출, 조회된 데이터는 월을 따지지 않고 전부 누적 ---
            var rows = new List<HiraClaimProgressRow>();
            // Once set, this ends the month loop early and also skips the unclaimed query below.
            bool accountLimited = false;
            foreach (var month in months)
            {
                // Cancellation is checked before each month's call, so a cancelled run stops
                // between months.
                ct.ThrowIfCancellationRequested();
                HiraClaimProgressResult res;
                try { res = await session.SearchClaimProgressAsync(month, ct).ConfigureAwait(false); }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    _logger?.LogError(ex, "[ClaimCollect] 심사진행과정 조회 예외. 접수년월 {Month}", month);
                    // An exception adds only an error message and leaves FailureCode untouched, so
                    // the next month is still tried.
                    result.Errors.Add(month + ": " + ex.Message);
                    continue;
                }
                if (!res.IsSuccess)
                {
                    // The ?? keeps the first code seen: if month one fails with A and month two
                    // with B, FailureCode stays A.
                    result.FailureCode = result.FailureCode ?? res.FailureCode;
                    result.Errors.Add(month + ": " + res.FailureCode + " " + res.Message);
                    // Months after this one are not queried, but rows already gathered are still
                    // saved below.
                    if (HiraFailureCodes.IsAccountLimited(res.FailureCode)) { accountLimited = true; break; }
                    continue;
                }
                // Rows from all months go into one list; duplicate rows are collapsed by key
                // inside UpsertProgress.
                rows.AddRange(res.Rows);
            }

            // With no rows the store is not called and the progress counts stay zero.
            if (rows.Count > 0)
            {
                try
                {
                    // A save failure is recorded but does not stop the unclaimed query that
                    // follows.
                    var sum = _store.UpsertProgress(institutionNo, branchCode, rows, seenAt);
                    result.ProgressFetched = sum.Fetched;
                    result.ProgressInserted = sum.Inserted;
                    result.ProgressUpdated = sum.Updated;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    _logger?.LogError(ex, "[ClaimCollect] 청구현황 저장 실패");
                    result.Errors.Add("청구현황 저장 실패: " + ex.Message);
                }
            }

            // 조회한도에 걸렸으면 미청구는 건너뛴다 — 곧 한도에 또 걸린다.
            if (accountLimited) return result;

            // --- 미청구: 월 구분 없이 호출 1회 (조회기간 = months[0] ~ months[last]) ---
            HiraUnclaimedResult u;
            try
            {
                u = await session.SearchUnclaimedAsync(months[0], months[months.Count - 1], ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                _logger?.LogError(ex, "[ClaimCollect] 미청구자료조회 예외");
                result.Errors.Add("미청구자료조회: " + ex.Message);
                return result;
            }
            // Partial errors are copied in as they are, and ClaimStore later reads their prefixes
            // to decide which parts to keep.
            result.Errors.AddRange(u.Errors);
            // Errors 가 비었는데 실패면 — 진짜 한 곳도 연결 못한 경우.
            if (!u.IsSuccess && u.Errors.Count == 0)
            {
                // Reached only when the query failed with no partial error, so nothing is stored.
                result.FailureCode = result.FailureCode ?? u.FailureCode;
                result.Errors.Add("미청구자료조회: " + u.Message);
                return result;
            }

            result.ReturnedCount = u.Returned.Count;
            result.UnpayableCount = u.Unpayable.Count;
            result.NoteCount = u.UnclaimedNotes.Count;

            try
            {
                // The first and last month are passed to HiraSession.ClampToLastMonths together
                // with 6, and the result is stored as the snapshot's UnpayableFromMonth.
                var unpayableFromMonth = HiraSession.ClampToLastMonths(months[0], months[months.Count - 1], 6);
                _store.UpsertUnclaimed(institutionNo, u, unpayableFromMonth, seenAt);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                _logger?.LogError(ex, "[ClaimCollect] 미청구·반송·불능 저장 실패");
                result.Errors.Add("미청구·반송·불능 저장 실패: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// baseDate 가 포함된 달을 끝으로 monthCount 개월을 만든다 (1~12, 범위 밖은 클램프).
        /// 예: baseDate=2026-08-15, 3개월 → ["202606","202607","202608"].
        /// </summary>
        public static List<string> ResolveMonths(DateTime baseDate, int monthCount)
        {
            // Clamps the count to 1..12: 0 becomes 1 and 20 becomes 12.
            int n = monthCount < 1 ? 1 : (monthCount > MaxMonths ? MaxMonths : monthCount);
            // For example, baseDate 2026-01-20 with n=3 gives first = 2025-11-01, so the list is
            // ["202511","202512","202601"] and crosses the year boundary.
            var first = new DateTime(baseDate.Year, baseDate.Month, 1).AddMonths(-(n - 1));
            return Enumerable.Range(0, n).Select(i => first.AddMonths(i).ToString("yyyyMM", CultureInfo.InvariantCulture)).ToList();
        }

        public class Result
        {
            public string FromMonth { get; set; }
            public string ToMonth { get; set; }

            /// <summary>심사진행과정 — 조회된 건수, 신규·변경 저장 건수(변경 없는 건은 저장 안 함).</summary>
            public int ProgressFetched { get; set; }
            public int ProgressInserted { get; set; }
            public int ProgressUpdated { get; set; }

            /// <summary>이번 응답에 담긴 건수 (이력 누적분은 아님. 저장은 건별 주키로 upsert).</summary>
            public int ReturnedCount { get; set; }
            public int UnpayableCount { get; set; }
            public int NoteCount { get; set; }

            /// <summary>실패한 조회 가운데 처음 받은 결과코드. 실패가 없으면 null.</summary>
            public string FailureCode { get; set; }

            /// <summary>
            /// Success depends only on Errors, so FailureCode can be null even when IsSuccess is
            /// false, for example after an exception.
            /// </summary>
            public bool IsSuccess { get { return Errors.Count == 0; } }
            public List<string> Errors { get; } = new List<string>();

            public string Describe()
            {
                // When there is any error only the errors are shown, and the counts are left out.
                if (!IsSuccess) return "청구현황 일부 실패: " + string.Join(" | ", Errors);
                return string.Format(
                    "청구현황 저장 (청구 {0}건: 신규 {1}·변경 {2}, ", ProgressFetched, ProgressInserted, ProgressUpdated)
                    + string.Format(
                    "반송 {0}건, 불능 {1}건, 미청구 안내 {2}건)", ReturnedCount, UnpayableCount, NoteCount);
            }
        }
    }
}
