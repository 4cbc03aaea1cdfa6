/*
 * Answers claim queries from the local database only. GetSavedProgress reads stored progress rows.
 * GetSavedUnclaimed combines the single unclaimed snapshot for an institution with its stored
 * returned and unpayable rows. Both turn the optional yyyyMM bounds into a month list with
 * ResolveMonths, then compare receipt months against its first and last entries as strings. For
 * returned and unpayable rows, CurrentRows keeps only those seen within SameRunTolerance of the
 * newest row, which hides leftovers from earlier fetches. Results separate Fail (bad range), Empty
 * (nothing stored) and Ok, and timestamps are reported as UTC through AsUtc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AgentModel.Model.PushPush;
using Microsoft.EntityFrameworkCore;
using static HiraClient.HiraApiClient;
using PushQuery.Models;

namespace PushQuery
{
    /// <summary>
    /// 보관분 청구 조회.
    /// DB의 청구 스냅샷을 읽습니다 — HIRA(심평원) 직접 조회는 하지 않습니다.
    /// </summary>
    public class ClaimQueryService
    {
        private readonly PushPushLocalDBContext _db;

        private const int MaxMonths = 12; // 한 번에 조회할 수 있는 최대 기간(월)

        /// <summary>
        /// Every result built here has this value in Source, marking it as read from storage.
        /// </summary>
        public const string SourceSaved = "saved";       // 보관분(DB 스냅샷)

        public ClaimQueryService(PushPushLocalDBContext db)
        {
            _db = db;
        }

        /// <summary>청구 진행현황 — 조회 기간 미지정 시 이번 달.</summary>
        public ClaimResult<ResPushClaimProgress> GetSavedProgress(string institutionNo, string? fromMonth, string? toMonth, DateTime? today = null)
        {
            // No defaultSpanMonths is passed, so the default range is only the current month.
            var (months, error) = ResolveMonths(fromMonth, toMonth, today: today);
            if (error != null) return ClaimResult<ResPushClaimProgress>.Fail(error);

            var from = months[0];
            var to = months[months.Count - 1];

            // The cast to DateTime? makes Max return null instead of throwing when the institution
            // has no rows. The newest LastSeen over all of the institution's rows, not only the
            // requested months, becomes QueriedAt.
            var lastSeen = _db.ClaimProgresses.Where(x => x.InstitutionNo == institutionNo).Max(x => (DateTime?)x.LastSeenDateTime);
            // Empty means nothing at all is stored for the institution. Stored rows that all fall
            // outside the range give Ok with zero items instead.
            if (lastSeen == null)
                return ClaimResult<ResPushClaimProgress>.Empty("저장된 청구현황이 없습니다. [심평원에서 조회]를 누르거나 자동 가져오기 일정을 켜 두세요.");

            // Rows are loaded before the month filter, so the CompareOrdinal range test runs in
            // memory. yyyyMM strings are fixed-width digits, so ordinal order equals month order.
            var rows = _db.ClaimProgresses.AsNoTracking().Where(x => x.InstitutionNo == institutionNo)
                .ToList()
                .Where(x => string.CompareOrdinal(x.ReceiptMonth, from) >= 0 && string.CompareOrdinal(x.ReceiptMonth, to) <= 0)
                .ToList();

            // BranchCode is the first non-empty value among the matched rows, or null if there is
            // none. Items run newest receipt date first, then by receipt number descending.
            var progress = new ResPushClaimProgress
            {
                InstitutionNo = institutionNo,
                BranchCode = rows.Select(x => x.BranchCode).FirstOrDefault(x => !string.IsNullOrEmpty(x)),
                FromMonth = from, ToMonth = to,
                Items = rows.OrderByDescending(x => x.ReceiptDate).ThenByDescending(x => x.ReceiptNo).Select(ToItem).ToList(),
                QueriedAt = AsUtc(lastSeen.Value), Source = SourceSaved
            };
            progress.TotalCount = progress.Items.Count;
            return ClaimResult<ResPushClaimProgress>.Ok(progress, $"저장본 {progress.TotalCount}건");
        }

        /// <summary>미청구·반송·불능·안내 사항 — 스냅샷은 기관당 하나입니다. 기본 구간은 두 달입니다.</summary>
        public ClaimResult<ResPushUnclaimed> GetSavedUnclaimed(string institutionNo, string? fromMonth, string? toMonth, DateTime? today = null)
        {
            // The default span is two months, ending with the current month.
            var (months, error) = ResolveMonths(fromMonth, toMonth, defaultSpanMonths: 2, today: today);
            if (error != null) return ClaimResult<ResPushUnclaimed>.Fail(error);

            var from = months[0];
            var to = months[months.Count - 1];

            // FirstOrDefault reflects that one snapshot is kept per institution.
            var snapshot = _db.ClaimUnclaimedSnapshots.AsNoTracking().FirstOrDefault(x => x.InstitutionNo == institutionNo);
            var returnRows = _db.ClaimReturns.AsNoTracking().Where(x => x.InstitutionNo == institutionNo).ToList();
            var unpayableRows = _db.ClaimUnpayables.AsNoTracking().Where(x => x.InstitutionNo == institutionNo).ToList();

            // Empty is returned only when all three sources are missing for the institution.
            if (snapshot == null && returnRows.Count == 0 && unpayableRows.Count == 0)
                return ClaimResult<ResPushUnclaimed>.Empty("저장된 미청구·반송·불능 자료가 없습니다. [심평원에서 조회]를 누르거나 자동 가져오기 일정을 켜 두세요.");

            // 표시는 이번 수집분(최신 시각 근방)만입니다.
            var returns = CurrentRows(returnRows, x => x.LastSeenDateTime)
                .Where(x => string.IsNullOrEmpty(x.ReceiptMonth)
                            || (string.CompareOrdinal(x.ReceiptMonth, from) >= 0 && string.CompareOrdinal(x.ReceiptMonth, to) <= 0))
                .OrderByDescending(x => x.ReceiptDate).ThenByDescending(x => x.ReceiptNo).ToList();

            // Unpayable rows are not filtered by month. Only returned rows are, and those with an
            // empty ReceiptMonth are kept whatever the range.
            var unpayables = CurrentRows(unpayableRows, x => x.LastSeenDateTime)
                .OrderByDescending(x => x.ReceiptNo).ThenBy(x => x.StatementSeq).ToList();

            // Without a snapshot, the newest LastSeen of the returned and unpayable rows is used.
            // The Empty check above guarantees at least one such row, so Max has input.
            var queriedAt = snapshot != null ? snapshot.QueriedDateTime : returnRows.Select(x => x.LastSeenDateTime).Concat(unpayableRows.Select(x => x.LastSeenDateTime)).Max();

            // A stored UnpayableFromMonth wins. Otherwise it is derived from the resolved range
            // through HiraSession.ClampToLastMonths.
            var unpayableFrom = snapshot?.UnpayableFromMonth ?? HiraSession.ClampToLastMonths(from, to, 6);

            // Notes and errors are stored as newline-separated text and split into trimmed,
            // non-blank lines. With no snapshot, both lists are empty.
            var unclaimed = new ResPushUnclaimed
            {
                InstitutionNo = institutionNo,
                BranchCode = snapshot?.BranchCode,
                FromMonth = from, ToMonth = to,
                UnpayableFromMonth = unpayableFrom,
                UnclaimedNotes = SplitLines(snapshot?.UnclaimedNotes),
                Returned = returns.Select(r => new ResPushReturnedClaim
                {
                    ReceiptNo = r.ReceiptNo, ReceiptDate = r.ReceiptDate, InsurerCode = r.InsurerCode,
                    TreatMonth = r.TreatMonth, ClaimUnitCode = r.ClaimUnitCode, ClaimCount = r.ClaimCount,
                    TotalAmount = r.TotalAmount, ReasonCode = r.ReasonCode, Reason = r.Reason
                }).ToList(),
                Unpayable = unpayables.Select(u => new ResPushUnpayableClaim
                {
                    InsurerCode = u.InsurerCode, ReceiptNo = u.ReceiptNo, StatementSeq = u.StatementSeq,
                    TotalAmount = u.TotalAmount, ReasonCode = u.ReasonCode, Reason = u.Reason
                }).ToList(),
                Errors = SplitLines(snapshot?.Errors),
                QueriedAt = AsUtc(queriedAt), Source = SourceSaved
            };

            return ClaimResult<ResPushUnclaimed>.Ok(unclaimed,
                $"저장본 — 반송 {unclaimed.Returned.Count}건, 불능 {unclaimed.Unpayable.Count}건, " +
                $"미청구 안내 {unclaimed.UnclaimedNotes.Count}건");
        }

        // ==========================================================================
        // 조회 구간 — yyyyMM
        // ==========================================================================

        /// <summary>
        /// 조회월 결정. 둘 다 생략하면 이번 달까지 기본 구간(<paramref name="defaultSpanMonths"/>개월)입니다.
        /// 하나만 주면 그 달만, 둘 다 주면 시작월~종료월을 12개월까지 돌려줍니다.
        /// </summary>
        internal static (List<string> Months, string? Error) ResolveMonths(string? fromMonth, string? toMonth,
                                                                           int defaultSpanMonths = 1, DateTime? today = null)
        {
            // Only the date part of today is used, and the first day of its month anchors the
            // default range.
            var t = (today ?? DateTime.Today).Date;
            var thisMonth = new DateTime(t.Year, t.Month, 1);

            DateTime from, to;
            if (string.IsNullOrWhiteSpace(fromMonth) && string.IsNullOrWhiteSpace(toMonth))
            {
                to = thisMonth;                                   // 종료월은 이번 달입니다.
                // Math.Max keeps at least one month. A defaultSpanMonths of 2 puts from one month
                // before to, giving two entries, while 0 or a negative span gives just the current
                // month.
                from = thisMonth.AddMonths(-(Math.Max(1, defaultSpanMonths) - 1));
            }
            else
            {
                // A blank side takes the other side's text, so one given month yields a one-month
                // range. A malformed value reports the error of the side being resolved, which for
                // a blank fromMonth means the toMonth text is blamed as the start.
                if (!TryParseMonth(string.IsNullOrWhiteSpace(fromMonth) ? toMonth! : fromMonth, out from)) return (null, "시작 년월은 yyyyMM 형식이어야 합니다.");
                if (!TryParseMonth(string.IsNullOrWhiteSpace(toMonth) ? fromMonth! : toMonth, out to)) return (null, "종료 년월은 yyyyMM 형식이어야 합니다.");
            }

            // An inverted range fails before any list is built.
            if (from > to) return (null, "시작 년월이 종료 년월보다 늦을 수 없습니다.");

            var months = new List<string>();
            // Stepping by AddMonths from the first of the month lists each month once, inclusive
            // at both ends.
            for (var d = from; d <= to; d = d.AddMonths(1)) months.Add(d.ToString("yyyyMM", CultureInfo.InvariantCulture));
            // The limit is checked after the full list is built, so a span of 13 months fails
            // while 12 passes.
            if (months.Count > MaxMonths) return (null, $"한 번에 최대 {MaxMonths}개월까지 조회할 수 있습니다.");

            return (months, null);
        }

        /// <summary>
        /// Appending "01" and parsing yyyyMMdd yields the first day of the month. It rejects any
        /// other length and any month outside 01–12, and surrounding spaces are trimmed first.
        /// </summary>
        private static bool TryParseMonth(string value, out DateTime month)
            => DateTime.TryParseExact((value ?? string.Empty).Trim() + "01", "yyyyMMdd", CultureInfo.InvariantCulture,
                                      DateTimeStyles.None, out month);

        // ==========================================================================
        // 최신 수집분 선별
        // ==========================================================================

        internal static readonly TimeSpan SameRunTolerance = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Rows whose LastSeen is within SameRunTolerance of the newest row are treated as one
        /// fetch. If the newest is 10:07 the floor is 10:02, so a row seen at 10:04 stays and one
        /// at 10:01 is dropped. The empty check comes first because Max throws on an empty
        /// sequence.
        /// </summary>
        internal static List<T> CurrentRows<T>(IReadOnlyCollection<T> rows, Func<T, DateTime> lastSeen)
        {
            if (rows.Count == 0) return new List<T>();
            var newest = rows.Max(lastSeen);
            var floor = newest - SameRunTolerance;
            return rows.Where(x => lastSeen(x) >= floor).ToList();
        }

        /// <summary>
        /// A Utc value is kept as is. Local and Unspecified values are both taken as local time and
        /// converted.
        /// </summary>
        internal static DateTime AsUtc(DateTime value)
            => value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();

        /// <summary>
        /// Copies a stored progress row field by field into the response item, without any
        /// conversion.
        /// </summary>
        internal static ResPushClaimProgressItem ToItem(PharmacyClaimProgress x)
            => new ResPushClaimProgressItem
            {
                ReceiptNo = x.ReceiptNo, ClaimNo = x.ClaimNo, ReceiptDate = x.ReceiptDate, TreatMonth = x.TreatMonth, ClaimType = x.ClaimType,
                BillSeqNo = x.BillSeqNo, ClaimUnitCode = x.ClaimUnitCode, InsurerCode = x.InsurerCode, TreatFormType = x.TreatFormType,
                TreatFieldCode = x.TreatFieldCode, ReviewRound = x.ReviewRound, Status = x.Status, ReturnType = x.ReturnType,
                ReturnDate = x.ReturnDate, NotifiedDate = x.NotifiedDate, PaidDate = x.PaidDate, MediaCode = x.MediaCode,
                ClaimCount = x.ClaimCount, UnpayableCount = x.UnpayableCount, AnalysisReviewCount = x.AnalysisReviewCount,
                ClaimAmount = x.ClaimAmount, VeteransClaimAmount = x.VeteransClaimAmount, TotalAmount = x.TotalAmount
            };

        /// <summary>
        /// Null, empty or whitespace text gives an empty list. Otherwise the text is split on '\n'
        /// and each piece is trimmed, which also drops a trailing '\r', and blank lines are
        /// removed.
        /// </summary>
        private static List<string> SplitLines(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new List<string>();
            return text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
    }
}
