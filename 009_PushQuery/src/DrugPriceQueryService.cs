/*
 * Lists drug price changes that affect an institution's stock receipts. It loads the institution's
 * non-deleted receipt rows that have an insurance code and a supply date on or after the start
 * date, then narrows them by keyword. It fetches price history for the remaining codes from the
 * reference source. It then pairs each adjacent price change with the receipts bought at the old
 * price. GetListAsync does the loading, ordering and counting, while BuildItems does the matching
 * and filtering, using FindPriceStartDate and FindNextPriceChangeDate to bound each receipt
 * window. The static helpers work on in-memory lists and never touch the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AgentModel.Model.PushPush;
using PushQuery.Models;
using PushQuery.Reference;

namespace PushQuery
{
    /// <summary>
    /// 약가 변동 조회. 입고(raw_warehousing.supply_date) × 약가(Price).
    /// </summary>
    public class DrugPriceQueryService
    {
        private readonly PushPushLocalDBContext _db;
        private readonly IReferenceDataSource _reference;
        /// <summary>
        /// Used when the query's Months is zero or negative.
        /// </summary>
        private const int DefaultMonths = 12;
        /// <summary>
        /// Only receipt rows whose SupplyType equals one of these two values are loaded.
        /// </summary>
        private static readonly string[] HoldingSupplyTypes = { "출고", "정정" };

        public DrugPriceQueryService(PushPushLocalDBContext db, IReferenceDataSource reference)
        {
            _db = db;
            _reference = reference;
        }

        /// <summary>
        /// The start date is AppliedFrom when it parses; otherwise it is that many months before
        /// today. For example, today 2024-05-10 with Months 0 gives 2023-05-10. toDate limits only
        /// the price change dates in BuildItems, not the receipt query. The three counts are taken
        /// over the items left after every filter.
        /// </summary>
        public async Task<ResPushDrugPriceList> GetListAsync(string institutionNo, DrugPriceQuery q, DateTime? today = null, CancellationToken ct = default)
        {
            q = q ?? new DrugPriceQuery();
            var td = (today ?? DateTime.Today).Date;

            DateTime fromDate = WarehousingQueryService.ParseYmd(q.AppliedFrom)
                                ?? td.AddMonths(-Math.Max(q.Months <= 0 ? DefaultMonths : q.Months, 1));
            var toDate = WarehousingQueryService.ParseYmd(q.AppliedTo);

            // 1) 해당 기관의 유효 입고건
            var warehousings = _db.RawWarehousings
                .Where(x => x.InstitutionNo == institutionNo
                         && x.Status != RECORD_STATUS.DELETED
                         && x.EdiCode != null && x.EdiCode != "" && x.EdiCode != "-"
                         && x.SupplyDate != null && x.SupplyDate >= fromDate
                         && HoldingSupplyTypes.Contains(x.SupplyType))
                .Select(x => new PushQuery.DrugPriceQueryService.WarehousingRow
                {
                    EdiCode = x.EdiCode,
                    DrugName = x.DrugName,
                    StandardCode = x.StandardCode,
                    SupplyDate = x.SupplyDate.Value,
                    IsProcessed = x.ProcessStatus == PROCESS_STATUS.PROCESSED
                })
                .ToList();

            // Returns an empty response before the reference source is called.
            if (warehousings.Count == 0) return new ResPushDrugPriceList();

            // 명칭/코드는 raw에서 직접 읽음.
            warehousings = ApplyKeyword(warehousings, q.Keyword);
            if (warehousings.Count == 0) return new ResPushDrugPriceList();

            // 2) 수집해 둔 약가 이력 로딩 (보험코드 집합의 약가)
            var edis = warehousings.Select(x => x.EdiCode).Distinct().ToList();
            // Prices are requested from fromDate for the distinct codes only. BuildItems still
            // treats any earlier entry it receives as a possible "before" price.
            var prices = await _reference.GetPricesAsync(edis, fromDate, ct).ConfigureAwait(false);
            var priceHistories = prices.Select(p => new PriceHistory
            {
                EdiCode = p.EdiCode,
                AppliedDate = p.AppliedDate,
                Price = p.Price,
                BenefitType = p.BenefitType
            }).ToList();

            // 3) 매칭 + 정렬
            var items = BuildItems(warehousings, priceHistories, fromDate,
                q.OnlyUnprocessed, q.OnlyPriceCut, q.IncludeEmpty,
                q.OnlyUpcoming, td, toDate);

            // Sorted newest change first, then by name; the counts use the same item list.
            return new ResPushDrugPriceList
            {
                Items = items
                    .OrderByDescending(x => x.AppliedDate)
                    .ThenBy(x => x.DrugName)
                    .ToList(),
                TotalCount = items.Count,
                UnprocessedCount = items.Count(x => !x.IsProcessed),
                UpcomingCount = items.Count(x => x.IsUpcoming)
            };
        }

        /// <summary>키워드(의약품명·보험코드)에 걸리는 EdiCode의 입고건만 남김. 없으면 원본 그대로.</summary>
        internal static List<WarehousingRow> ApplyKeyword(List<WarehousingRow> warehousings, string keyword)
        {
            // A blank or whitespace keyword returns the same list instance unchanged.
            if (string.IsNullOrWhiteSpace(keyword)) return warehousings;
            string term = keyword.Trim();
            // Matching is per code: if any row of a code matches, every row of that code is kept.
            // A drug whose name changed therefore keeps its older receipts.
            var matched = new HashSet<string>(warehousings
                .Where(x => Contains(x.DrugName, term) || Contains(x.EdiCode, term))
                .Select(x => x.EdiCode));
            return warehousings.Where(x => matched.Contains(x.EdiCode)).ToList();
        }

        /// <summary>
        /// Ordinal and case-insensitive; a null value never matches.
        /// </summary>
        private static bool Contains(string value, string term) =>
            value != null && value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// One loaded receipt; IsProcessed is true only when ProcessStatus was PROCESSED.
        /// </summary>
        internal class WarehousingRow
        {
            public string EdiCode { get; set; }
            public string DrugName { get; set; }
            public string StandardCode { get; set; }
            public DateTime SupplyDate { get; set; }
            public bool IsProcessed { get; set; }
        }

        /// <summary>
        /// One price entry for a code, taking effect on AppliedDate.
        /// </summary>
        internal class PriceHistory
        {
            public string EdiCode { get; set; }
            public DateTime AppliedDate { get; set; }
            public decimal Price { get; set; }
            public string BenefitType { get; set; }
        }

        /// <summary>
        /// 코드별 입고 묶음과 약가 이력을 매칭한다.
        /// 약가 이력은 AppliedDate 오름차순으로 보고, 인접한 두 약가의 Price가 다른 경우(0이 낀 변화는 제외) → 변동 행 1건.
        /// 입고 대상은 변동 전 약가가 시작된 게시일(fromDate 이전이면 fromDate)부터 변동 후 약가 게시일 직전까지의 입고건.
        /// </summary>
        internal static List<ResPushDrugPriceItem> BuildItems(
            IReadOnlyCollection<WarehousingRow> warehousings,
            IReadOnlyCollection<PriceHistory> priceHistories,
            DateTime fromDate,
            bool onlyUnprocessed,
            bool onlyPriceCut,
            bool includeEmpty = false,
            bool onlyUpcoming = false,
            DateTime? today = null,
            DateTime? toDate = null)
        {
            DateTime td = (today ?? DateTime.Today).Date;
            // Receipts are grouped per code and sorted by supply date ascending, so the last
            // element of any filtered list is the latest receipt.
            var warehouseByCode = warehousings
                .GroupBy(x => x.EdiCode)
                .ToDictionary(g => g.Key, g => g.OrderBy(x => x.SupplyDate).ToList());

            var items = new List<ResPushDrugPriceItem>();

            foreach (var byCode in priceHistories.GroupBy(x => x.EdiCode))
            {
                // Price codes without any receipt produce no rows.
                if (!warehouseByCode.TryGetValue(byCode.Key, out var records))
                    continue;

                var ordered = byCode.OrderBy(x => x.AppliedDate).ToList();

                for (int i = 0; i < ordered.Count; i++)
                {
                    var current = ordered[i];
                    // The change itself must fall on or after fromDate, but earlier entries still
                    // serve as the previous price.
                    if (current.AppliedDate < fromDate) continue;

                    if (toDate.HasValue && current.AppliedDate.Date > toDate.Value.Date) continue;

                    // 미래 변경분 여부 (적용일이 오늘 이후)
                    bool isUpcoming = current.AppliedDate.Date > td;
                    if (onlyUpcoming && !isUpcoming) continue;

                    // The first entry has no predecessor. A non-positive price is skipped on
                    // either side, so for 100→0→80 no row is made.
                    if (i == 0 || current.Price <= 0)
                        continue;

                    var previous = ordered[i - 1];
                    if (previous.Price <= 0)
                        continue;

                    decimal? before = previous.Price;

                    decimal diff = current.Price - before.Value;
                    if (diff == 0) continue; // 동일 약가는 변동 행 없음

                    bool isCut = diff < 0;
                    if (onlyPriceCut && !isCut) continue;

                    // The window begins where the old price first appeared, clamped to fromDate.
                    // For 1000 (6/1), 900 (9/1), 900 (11/1), 800 (12/1), the 900→800 change at i=3
                    // walks back from 11/1 to 9/1. It matches receipts from 9/1 up to but not
                    // including 12/1. The 900→900 step at i=2 was already dropped as diff 0.
                    var windowStart = FindPriceStartDate(ordered, i - 1);
                    if (windowStart < fromDate) windowStart = fromDate;

                    // 입고 매칭구간: 변동 전 약가의 시작 게시일 ~ 변동 후 약가 게시 직전.
                    var previousRecords = records
                        .Where(r => r.SupplyDate.Date >= windowStart.Date && r.SupplyDate.Date < current.AppliedDate.Date)
                        .ToList();

                    // Bounds the after-change count at the next real price change, or leaves it
                    // open-ended.
                    DateTime? nextChangeDate = FindNextPriceChangeDate(ordered, i);

                    // 변경 이후 입고: 다음 변경일 전까지만 카운트. 다음 변경이 없으면 이후 전체.
                    int postAppliedCount = records.Count(r =>
                        r.SupplyDate.Date >= current.AppliedDate.Date
                        && (!nextChangeDate.HasValue || r.SupplyDate.Date < nextChangeDate.Value.Date));

                    // 입고 없는 변경 제외. 필요 시 IncludeEmpty로 다시 포함.
                    if (previousRecords.Count == 0 && !includeEmpty)
                        continue;

                    // All() on an empty window is true, so an included empty change counts as
                    // processed and onlyUnprocessed drops it.
                    bool isProcessed = previousRecords.All(r => r.IsProcessed);
                    if (onlyUnprocessed && isProcessed) continue;

                    // 표시용 명칭/코드: 매칭 입고 중 마지막 건, 없으면 전체 입고 중 마지막 건
                    var latest = previousRecords.Count > 0
                        ? previousRecords[previousRecords.Count - 1]
                        : records[records.Count - 1];

                    // DaysUntilApplied counts whole days from today and is set only for upcoming
                    // changes. LastSupplyDate is null when the window is empty, even though the
                    // name falls back to the latest receipt overall.
                    items.Add(new ResPushDrugPriceItem
                    {
                        EdiCode = current.EdiCode,
                        DrugName = latest.DrugName,
                        StandardCode = latest.StandardCode,
                        BeforePrice = before,
                        AfterPrice = current.Price,
                        AppliedDate = current.AppliedDate,
                        BenefitType = current.BenefitType,
                        PriceDiff = diff,
                        IsPriceCut = isCut,
                        IsUpcoming = isUpcoming,
                        DaysUntilApplied = isUpcoming ? (int?)(current.AppliedDate.Date - td).TotalDays : null,
                        WarehousingCount = previousRecords.Count,
                        PostAppliedCount = postAppliedCount,
                        LastSupplyDate = previousRecords.Count > 0 ? (DateTime?)latest.SupplyDate : null,
                        IsProcessed = isProcessed
                    });
                }
            }

            return items;
        }

        /// <summary>current 이후 약가가 바뀌는 첫 약가의 게시(AppliedDate)를 찾는다. 없으면 null.</summary>
        private static DateTime? FindNextPriceChangeDate(List<PriceHistory> ordered, int index)
        {
            // Returns the first later-dated positive price that differs from the current one. For
            // current 800 (12/1), then 800 (2/1), 0 (3/1), 750 (4/1), it returns 4/1.
            var current = ordered[index];
            for (int k = index + 1; k < ordered.Count; k++)
            {
                var next = ordered[k];
                if (next.AppliedDate <= current.AppliedDate) continue;
                if (next.Price <= 0) continue;
                if (next.Price != current.Price)
                    return next.AppliedDate;
            }
            return null;
        }

        /// <summary>
        /// ordered[index]와 같은 약가가 이어진 구간을 거슬러 올라가 그 약가가 시작된 게시일을 찾는다.
        /// 예: A(6/1)→B(9/1)→B(11/1) → index가 B(11/1)일 때 시작일은 9/1.
        /// </summary>
        private static DateTime FindPriceStartDate(List<PriceHistory> ordered, int index)
        {
            // Walks back while the price is equal and stops at the first different one, including
            // zero. When the predecessor differs, the entry's own date is returned.
            decimal priceToMatch = ordered[index].Price;
            DateTime startDate = ordered[index].AppliedDate;
            for (int k = index - 1; k >= 0; k--)
            {
                if (ordered[k].Price != priceToMatch) break;
                startDate = ordered[k].AppliedDate;
            }
            return startDate;
        }

    }
}
