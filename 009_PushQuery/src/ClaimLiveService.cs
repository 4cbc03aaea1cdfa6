/*
 * Runs a live claim lookup for one institution and answers it from storage. It first checks that
 * an institution number is given and that the "CollectTransfer" consent is agreed. It then
 * resolves the months, opens a session through the opener, and has the collector fetch those
 * months. Once collection returns, it reads the stored copy back through a reader supplied by the
 * caller. The two public methods differ only in their default span and in which stored reader they
 * pass to the shared RunAsync. The session lives only for the collect call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using PushCollect;
using PushQuery.Models;
using Repository.Interfaces;

namespace PushQuery
{
    /// <summary>
    /// 라이브 청구 조회 — 심평원 세션을 열어 해당 기간을 수집한 뒤 보관분을 읽어 돌려줍니다.
    /// </summary>
    public class ClaimLiveService
    {
        /// <summary>
        /// The opener supplies the session, the collector fetches into storage, _saved reads that
        /// storage back, and _consents gates each lookup before any network work.
        /// </summary>
        private readonly HiraSessionOpener _opener;
        private readonly ClaimCollector _collector;
        private readonly ClaimQueryService _saved;
        private readonly IDataConsentRepository _consents;

        public ClaimLiveService(HiraSessionOpener opener, ClaimCollector collector,
                                ClaimQueryService saved, IDataConsentRepository consents)
        {
            _opener = opener;
            _collector = collector;
            _saved = saved;
            _consents = consents;
        }

        /// <summary>청구 진행현황. 조회 년월을 생략하면 기본 구간 한 달.</summary>
        public Task<ClaimResult<ResPushClaimProgress>> GetProgressAsync(
            string institutionNo, string? fromMonth, string? toMonth,
            CancellationToken ct = default)
            => RunAsync<ResPushClaimProgress>(institutionNo, fromMonth, toMonth, 1, ct,
                readSaved: (inst, from, to) => _saved.GetSavedProgress(inst, from, to));

        /// <summary>미청구·반송·불능·안내 사항. 조회 년월을 생략하면 기본 구간 두 달.</summary>
        public Task<ClaimResult<ResPushUnclaimed>> GetUnclaimedAsync(
            string institutionNo, string? fromMonth, string? toMonth,
            CancellationToken ct = default)
            => RunAsync<ResPushUnclaimed>(institutionNo, fromMonth, toMonth, 2, ct,
                readSaved: (inst, from, to) => _saved.GetSavedUnclaimed(inst, from, to));

        /// <summary>
        /// readSaved receives the institution number and the first and last resolved months. The
        /// checks run in order, so a missing institution or consent fails before any month parsing
        /// or connection.
        /// </summary>
        private async Task<ClaimResult<T>> RunAsync<T>(string institutionNo, string? fromMonth, string? toMonth,
                                                       int defaultMonths, CancellationToken ct,
                                                       Func<string, string, string, ClaimResult<T>> readSaved)
            where T : class
        {
            if (string.IsNullOrWhiteSpace(institutionNo))
                return ClaimResult<T>.Fail("등록된 인증서가 없습니다.");

            // HTTP 조회는 실제 HIRA 서버로 나갑니다 → 자료 전송 동의가 먼저입니다.
            if (!_consents.IsAgreed(institutionNo, "CollectTransfer"))
                return ClaimResult<T>.Fail("자료 전송에 동의하셔야 조회할 수 있습니다. 설정 > 자료 가져오기 동의에서 동의해 주세요.");

            // An explicit range is validated before a session is opened, so a bad month string
            // costs no connection.
            var (months, error) = ResolveMonths(fromMonth, toMonth, defaultMonths);
            if (error != null) return ClaimResult<T>.Fail(error);

            // A failed open returns its Error as the failure message, and no session is held in
            // that case.
            var opened = await _opener.OpenAsync(institutionNo, ct).ConfigureAwait(false);
            if (!opened.IsSuccess) return ClaimResult<T>.Fail(opened.Error);

            ClaimCollector.Result result;
            try
            {
                result = await _collector.CollectAsync(opened.Session, institutionNo, months,
                    DateTime.Now, ct).ConfigureAwait(false);
            }
            finally
            {
                // The session is disposed in finally, so it is released even when collection
                // throws or is cancelled. It is closed before the stored read, which needs only
                // the database.
                opened.Session.Dispose();
            }

            // The stored read gets the same first and last month, so its own resolver, given both
            // bounds, rebuilds the range the collector fetched.
            var saved = readSaved(institutionNo, months[0], months[months.Count - 1]);
            // On full success the stored result is returned unchanged, even if the reader gave
            // Empty or Fail.
            if (result.IsSuccess) return saved;

            // 일부 기간만 실패해도 가져온 분은 보여 주고, 실패 원인을 안내로 붙입니다.
            var reason = string.Join(" | ", result.Errors);
            // On a partial failure, stored Data still yields Ok with the joined errors in its
            // message, while an Empty or failed read (Data null) becomes Fail. For example, errors
            // "A" and "B" give the reason "A | B".
            return saved.Data != null
                ? ClaimResult<T>.Ok(saved.Data, "일부 기간을 가져오지 못했습니다: " + reason)
                : ClaimResult<T>.Fail("조회에 실패했습니다: " + reason);
        }

        /// <summary>
        /// 조회 년월(yyyyMM) 결정.
        /// • 둘 다 없으면 → 기준일로부터 수집기의 기본 구간(<paramref name="defaultMonths"/>개월).
        /// • 하나가 없으면 그 달 하나.
        /// • 둘 다 있으면 시작월~종료월입니다. 최대 12개월.
        /// <paramref name="today"/>는 테스트용 기준일(생략 시 지금).
        /// </summary>
        internal static (List<string> Months, string? Error) ResolveMonths(
            string? fromMonth, string? toMonth, int defaultMonths, DateTime? today = null)
        {
            // baseDate keeps the time of day, and only the default branch uses it.
            var baseDate = today ?? DateTime.Now;

            if (string.IsNullOrWhiteSpace(fromMonth) && string.IsNullOrWhiteSpace(toMonth))
                return (ClaimCollector.ResolveMonths(baseDate, defaultMonths), null);

            // A side that is blank or not yyyyMM takes the other side's month, so giving one month
            // yields that single month. The format error below appears only when neither side
            // parses.
            var from = ParseMonth(fromMonth) ?? ParseMonth(toMonth);
            var to = ParseMonth(toMonth) ?? ParseMonth(fromMonth);
            if (from == null || to == null) return (null, "조회 년월은 yyyyMM 형식이어야 합니다.");
            if (from > to) return (null, "시작 년월이 종료 년월보다 뒤입니다.");

            var months = new List<string>();
            // Stepping from the first of the month lists each yyyyMM once. The check inside the
            // loop stops as soon as the list grows past the collector's MaxMonths, without
            // building the rest.
            for (var d = from.Value; d <= to.Value; d = d.AddMonths(1))
            {
                months.Add(d.ToString("yyyyMM", CultureInfo.InvariantCulture));
                if (months.Count > ClaimCollector.MaxMonths) return (null, "한 번에 최대 12개월까지 조회할 수 있습니다.");
            }

            return (months, null);
        }

        /// <summary>yyyyMM을 그 달 1일로 읽습니다. 형식이 아니면 null.</summary>
        private static DateTime? ParseMonth(string? value)
            => DateTime.TryParseExact((value ?? string.Empty).Trim(), "yyyyMM", CultureInfo.InvariantCulture,
                                      DateTimeStyles.None, out var month)
                ? month
                : (DateTime?)null;
    }
}
