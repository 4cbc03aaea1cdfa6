/*
 * Serves a paged list and grouped summaries of incoming-stock rows from the RawWarehousings table,
 * scoped to one institution and excluding rows with DELETED status. GetList and GetSummary both
 * start from BuildBaseQuery, which adds the institution and status condition and then
 * ApplyFilters. GetList counts the filtered rows, orders them with ApplySort, takes one page and
 * maps each row through ToItem. GetSummary groups the filtered rows by supplier or by supply day.
 * The only shared state is the injected context and the read-only table of sortable columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AgentModel.Model.PushPush;
using PushQuery.Models;

namespace PushQuery
{
    /// <summary>
    /// 입고 목록·집계 조회 서비스 (DB 조회는 raw_warehousing 한 테이블만 사용).
    /// </summary>
    public class WarehousingQueryService
    {
        /// <summary>
        /// Every query in the service runs against this context.
        /// </summary>
        private readonly PushPushLocalDBContext _db;

        /// <summary>
        /// Upper bound for the page size, so a request for 1000 rows returns at most 400.
        /// </summary>
        private const int MaxPageSize = 400;
        /// <summary>
        /// Fallback sort key. It must exist in SortableColumns, because ApplySort indexes the
        /// dictionary with it to get the default direction.
        /// </summary>
        private const string DefaultSortBy = "supplyDate";

        // 정렬 가능한 컬럼과 정렬 방향 미지정 시 기본 내림차순 여부
        private static readonly Dictionary<string, bool> SortableColumns = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            ["supplierName"] = false,
            ["receiptNo"] = false,
            ["seq"] = false,
            ["contractMethod"] = false,
            ["supplyType"] = false,
            ["ediCode"] = false,
            ["drugName"] = false,
            ["standardCode"] = false,
            ["category"] = false,
            ["lotNumber"] = false,
            ["packageQty"] = true,
            ["supplyQty"] = true,
            ["supplyDate"] = true,
            ["supplyUnitPrice"] = true,
            ["supplyTotalPrice"] = true,
            ["expirationDate"] = true
        };

        public WarehousingQueryService(PushPushLocalDBContext db)
        {
            _db = db;
        }

        /// <summary>
        /// 페이지 조회: 필터 적용 후 COUNT → 필요한 행만 OFFSET/LIMIT 로 가져온다.
        /// </summary>
        public ResPushList GetList(string institutionNo, WarehousingListQuery q)
        {
            // A null query acts like an empty one, so no screen filters apply and paging and
            // sorting use their defaults.
            if (q == null)
                q = new WarehousingListQuery();

            // Page numbers of 0 or below become 1, so the Skip offset is never negative.
            var page = Math.Max(q.Page, 1);
            // A PageSize of 0 or below becomes 100, 1000 is clamped to 400, and 50 stays 50.
            var pageSize = Clamp(q.PageSize <= 0 ? 100 : q.PageSize, 1, MaxPageSize);

            var query = BuildBaseQuery(institutionNo, q);
            // The count runs on the filtered query before sorting and paging, so TotalCount is the
            // number of all matching rows, not the size of the page.
            var total = query.Count();

            var sorted = ApplySort(query, q.SortBy, q.SortDir);
            // Page 3 with size 100 skips 200 rows. The first ToList loads the entities, so ToItem
            // runs in memory. A page past the end gives an empty Items list with the full
            // TotalCount.
            var items = sorted
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToList()
                .Select(ToItem)
                .ToList();

            return new ResPushList
            {
                Items = items,
                TotalCount = total,
                Page = page,
                PageSize = pageSize
            };
        }

        /// <summary>
        /// 업체별 또는 날짜별(입고일자) 집계.
        /// </summary>
        public List<ResPushSummaryRow> GetSummary(string institutionNo, string groupBy, WarehousingListQuery q)
        {
            if (q == null)
                q = new WarehousingListQuery();

            // Only the date range and SupplyType carry over, so the company, supplier and keyword
            // filters never narrow a summary.
            var filter = new WarehousingListQuery
            {
                FromDate = q.FromDate,
                ToDate = q.ToDate,
                SupplyType = q.SupplyType
            };

            var query = BuildBaseQuery(institutionNo, filter);

            // The comparison ignores case. Any other groupBy value, including null, falls through
            // to the daily grouping.
            if (string.Equals(groupBy, "company", StringComparison.OrdinalIgnoreCase))
            {
                // Rows are grouped by the name and business number pair, so one name with two
                // business numbers yields two rows. Suppliers with the largest total price come
                // first.
                return query
                    .GroupBy(x => new { x.SupplierName, x.SupplierBizNo })
                    .Select(g => new ResPushSummaryRow
                    {
                        GroupKey = g.Key.SupplierName,
                        SupplierBizNo = g.Key.SupplierBizNo,
                        ItemCount = g.Count(),
                        TotalSupplyQty = g.Sum(x => x.SupplyQty),
                        TotalSupplyPrice = g.Sum(x => x.SupplyTotalPrice)
                    })
                    .OrderByDescending(x => x.TotalSupplyPrice)
                    .ToList();
            }

            // Rows without a SupplyDate are dropped. Each remaining row falls into the group for
            // its date part, newest day first. The yyyy-MM-dd key is built after ToList, on values
            // already in memory.
            var byDay = query
                .Where(x => x.SupplyDate != null)
                .GroupBy(x => (DateTime?)x.SupplyDate.Value.Date)
                .Select(g => new
                {
                    SupplyDate = g.Key,
                    ItemCount = g.Count(),
                    TotalSupplyQty = g.Sum(x => x.SupplyQty),
                    TotalSupplyPrice = g.Sum(x => x.SupplyTotalPrice)
                })
                .OrderByDescending(x => x.SupplyDate)
                .ToList()
                .Select(x => new ResPushSummaryRow
                {
                    GroupKey = x.SupplyDate.Value.ToString("yyyy-MM-dd"),
                    ItemCount = x.ItemCount,
                    TotalSupplyQty = x.TotalSupplyQty,
                    TotalSupplyPrice = x.TotalSupplyPrice
                })
                .ToList();

            return byDay;
        }

        /// <summary>
        /// 기관·삭제제외·화면필터의 공통 기본 쿼리(정렬/페이징/집계 전 단계).
        /// </summary>
        private IQueryable<RawWarehousing> BuildBaseQuery(string institutionNo, WarehousingListQuery q)
        {
            // The institution and non-deleted conditions come first, so no screen filter can widen
            // the result beyond this institution's live rows.
            var query = _db.RawWarehousings
                .Where(x => x.InstitutionNo == institutionNo && x.Status != RECORD_STATUS.DELETED);
            return ApplyFilters(query, q);
        }

        /// <summary>
        /// 공급일자(SupplyDate) 기준 기간 조건과 업체/공급타입/검색어 필터.
        /// </summary>
        internal static IQueryable<RawWarehousing> ApplyFilters(IQueryable<RawWarehousing> query, WarehousingListQuery q)
        {
            // A From value that fails to parse yields null and the lower bound is skipped, with no
            // error. When it parses, it is an inclusive bound at midnight.
            var from = ParseYmd(q.FromDate);
            if (from.HasValue)
            {
                query = query.Where(x => x.SupplyDate >= from);
            }

            var to = ParseYmd(q.ToDate);
            if (to.HasValue)
            {
                // Comparing against midnight of the following day keeps rows at any time on the
                // ToDate day, which a plain <= against midnight would drop.
                var toExclusive = to.Value.AddDays(1);
                query = query.Where(x => x.SupplyDate < toExclusive);
            }

            if (!string.IsNullOrWhiteSpace(q.CompanyNm))
            {
                // CompanyNm is a partial name match while SupplierName below is an exact match.
                // Both can apply at once.
                query = query.Where(x => x.SupplierName.Contains(q.CompanyNm));
            }

            if (!string.IsNullOrWhiteSpace(q.SupplierName))
            {
                query = query.Where(x => x.SupplierName == q.SupplierName);
            }

            if (!string.IsNullOrWhiteSpace(q.SupplierBizNo))
            {
                query = query.Where(x => x.SupplierBizNo == q.SupplierBizNo);
            }

            if (!string.IsNullOrWhiteSpace(q.SupplyType))
            {
                query = query.Where(x => x.SupplyType == q.SupplyType);
            }

            if (!string.IsNullOrWhiteSpace(q.Keyword))
            {
                // A row matches when the keyword appears in any one of the four columns.
                var keyword = q.Keyword;
                query = query.Where(x =>
                    x.DrugName.Contains(keyword)
                    || x.StandardCode.Contains(keyword)
                    || x.EdiCode.Contains(keyword)
                    || x.LotNumber.Contains(keyword));
            }

            return query;
        }

        /// <summary>
        /// 그리드 정렬값에 따른 정렬. 보조키(약품명, LocalId 내림차순)로 주 정렬값이 같은 행의 순서를 고정.
        /// </summary>
        internal static IOrderedQueryable<RawWarehousing> ApplySort(IQueryable<RawWarehousing> query, string sortBy, string sortDir)
        {
            // A blank or unknown sortBy falls back to supplyDate. The lookup ignores case because
            // of the dictionary's comparer.
            var columnKey = !string.IsNullOrWhiteSpace(sortBy) && SortableColumns.ContainsKey(sortBy)
                ? sortBy
                : DefaultSortBy;

            // A blank sortDir takes the column's default direction. Otherwise only "desc", in any
            // case, gives descending order, so a value like "up" sorts ascending.
            var desc = string.IsNullOrWhiteSpace(sortDir)
                ? SortableColumns[columnKey]
                : string.Equals(sortDir, "desc", StringComparison.OrdinalIgnoreCase);

            IOrderedQueryable<RawWarehousing> ordered;
            // Lowercasing is needed because columnKey keeps the caller's casing, such as
            // "SUPPLYQTY".
            switch (columnKey.ToLowerInvariant())
            {
                case "suppliername":
                    ordered = OrderEmptyLast(query, x => x.SupplierName == null || x.SupplierName == "", x => x.SupplierName, desc);
                    break;
                case "receiptno":
                    ordered = OrderEmptyLast(query, x => x.ReceiptNo == null || x.ReceiptNo == "", x => x.ReceiptNo, desc);
                    break;
                case "seq":
                    ordered = OrderEmptyLast(query, x => x.Seq == null || x.Seq == "", x => x.Seq, desc);
                    break;
                case "contractmethod":
                    ordered = OrderEmptyLast(query, x => x.ContractMethod == null || x.ContractMethod == "", x => x.ContractMethod, desc);
                    break;
                case "supplytype":
                    ordered = OrderEmptyLast(query, x => x.SupplyType == null || x.SupplyType == "", x => x.SupplyType, desc);
                    break;
                case "edicode":
                    ordered = OrderEmptyLast(query, x => x.EdiCode == null || x.EdiCode == "", x => x.EdiCode, desc);
                    break;
                case "drugname":
                    ordered = OrderEmptyLast(query, x => x.DrugName == null || x.DrugName == "", x => x.DrugName, desc);
                    break;
                case "standardcode":
                    ordered = OrderEmptyLast(query, x => x.StandardCode == null || x.StandardCode == "", x => x.StandardCode, desc);
                    break;
                case "category":
                    ordered = OrderEmptyLast(query, x => x.Category == null || x.Category == "", x => x.Category, desc);
                    break;
                case "lotnumber":
                    ordered = OrderEmptyLast(query, x => x.LotNumber == null || x.LotNumber == "", x => x.LotNumber, desc);
                    break;
                case "expirationdate":
                    // The date has no empty-string form, so only null counts as empty here.
                    ordered = OrderEmptyLast(query, x => x.ExpirationDate == null, x => x.ExpirationDate, desc);
                    break;
                case "packageqty":
                    // Quantity and price columns sort directly, without moving empty values last.
                    ordered = Order(query, x => x.PackageQty, desc);
                    break;
                case "supplyqty":
                    ordered = Order(query, x => x.SupplyQty, desc);
                    break;
                case "supplyunitprice":
                    ordered = Order(query, x => x.SupplyUnitPrice, desc);
                    break;
                case "supplytotalprice":
                    ordered = Order(query, x => x.SupplyTotalPrice, desc);
                    break;
                // Only supplyDate reaches this branch, because columnKey is always a dictionary
                // key and every other key has its own case.
                default:
                    // supplyDate — 미입력(NULL)은 내림차순에서 앞에 나오므로 마지막으로
                    ordered = OrderEmptyLast(query, x => x.SupplyDate == null, x => x.SupplyDate, desc);
                    break;
            }

            // Drug name is the first tie-breaker, except when it is already the primary key.
            if (!string.Equals(columnKey, "drugName", StringComparison.OrdinalIgnoreCase))
            {
                ordered = ordered.ThenBy(x => x.DrugName);
            }

            // LocalId is the final tie-breaker, so rows that tie on every other key still come
            // back in a fixed order and pages do not overlap or skip rows.
            return ordered.ThenByDescending(x => x.LocalId);
        }

        private static IOrderedQueryable<RawWarehousing> Order<TKey>(
            IQueryable<RawWarehousing> query, Expression<Func<RawWarehousing, TKey>> selector, bool desc)
        {
            return desc ? query.OrderByDescending(selector) : query.OrderBy(selector);
        }

        /// <summary>
        /// 값 없는 행은 항상 마지막으로 보내고, 나머지를 주 정렬한다(빈칸 상단 노출 방지).
        /// </summary>
        private static IOrderedQueryable<RawWarehousing> OrderEmptyLast<TKey>(
            IQueryable<RawWarehousing> query,
            Expression<Func<RawWarehousing, bool>> isEmpty,
            Expression<Func<RawWarehousing, TKey>> selector,
            bool desc)
        {
            // Ordering by the boolean puts false, the rows that have a value, before true. Only
            // the selector's direction follows desc, so empty rows stay last in both directions.
            var ordered = query.OrderBy(isEmpty);
            return desc ? ordered.ThenByDescending(selector) : ordered.ThenBy(selector);
        }

        /// <summary>
        /// Id is taken from LocalId, and the other fields copy straight across by name.
        /// </summary>
        private static ResPushItem ToItem(RawWarehousing x)
        {
            return new ResPushItem
            {
                Id = x.LocalId,
                SupplierName = x.SupplierName,
                SupplierBizNo = x.SupplierBizNo,
                ReceiptNo = x.ReceiptNo,
                Seq = x.Seq,
                ContractMethod = x.ContractMethod,
                SupplyType = x.SupplyType,
                EdiCode = x.EdiCode,
                DrugName = x.DrugName,
                StandardCode = x.StandardCode,
                Category = x.Category,
                DrugKind = x.DrugKind,
                DangerousGrade = x.DangerousGrade,
                PackageQty = x.PackageQty,
                SupplyQty = x.SupplyQty,
                SupplyDate = x.SupplyDate,
                SupplyUnitPrice = x.SupplyUnitPrice,
                SupplyTotalPrice = x.SupplyTotalPrice,
                ReturnCode = x.ReturnCode,
                LotNumber = x.LotNumber,
                ExpirationDate = x.ExpirationDate
            };
        }

        /// <summary>
        /// yyyyMMdd 형식의 8자리 문자열을 DateTime 으로 바꾼다.
        /// </summary>
        internal static DateTime? ParseYmd(string value)
        {
            // Null, empty or whitespace input means no bound.
            if (string.IsNullOrWhiteSpace(value))
                return null;

            DateTime parsed;
            // The value must be exactly eight digits in year-month-day order after trimming. Input
            // with separators or an invalid month or day fails and yields null.
            if (!DateTime.TryParseExact(value.Trim(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out parsed))
                return null;

            return parsed;
        }

        private static int Clamp(int value, int min, int max)
        {
            // Keeps value within min and max, and ApplyFilters is not involved. GetList uses it to
            // hold the page size between 1 and MaxPageSize.
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
