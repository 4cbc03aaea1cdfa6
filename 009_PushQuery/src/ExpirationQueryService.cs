/*
 * Builds the expiration list for one institution. GetHoldings loads the stored rows that count as
 * holdings and keeps one row per drug and lot. GetList then measures each row's whole days to
 * expiration from a base date and places it in a bucket with ResolveBucket. The per-bucket counts
 * are taken before the optional bucket filter, so they always cover every bucket. The kept items
 * are sorted with the nearest expiration first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgentModel.Model.PushPush;
using PushQuery.Models;

namespace PushQuery
{
    public class ExpirationQueryService
    {
        private readonly PushPushLocalDBContext _db;

        /// <summary>
        /// Only rows whose SupplyType is one of these values count as holdings in GetHoldings.
        /// </summary>
        private static readonly string[] HoldingSupplyTypes = { "출고", "정정" };

        /// <summary>
        /// These are inclusive upper limits in ResolveBucket, so a row exactly 30 days out still
        /// falls in Month1.
        /// </summary>
        private const int Month1Days = 30;
        private const int Month3Days = 90;
        private const int Month6Days = 180;
        private const int Year1Days = 365;

        /// <summary>
        /// This order fixes the order of BucketCounts in the result, and every bucket is listed
        /// even when its count is zero.
        /// </summary>
        private static readonly PushExpirationBucket[] AllBuckets =
        {
            PushExpirationBucket.Over,
            PushExpirationBucket.Today,
            PushExpirationBucket.Month1,
            PushExpirationBucket.Month3,
            PushExpirationBucket.Month6,
            PushExpirationBucket.Year1,
            PushExpirationBucket.Over1Year
        };

        public ExpirationQueryService(PushPushLocalDBContext db)
        {
            _db = db;
        }

        /// <summary>
        /// 유효기일 경과 및 유효기간 임박 약품 조회
        /// </summary>
        public ResPushExpirationList GetList(
            string institutionNo,
            PushExpirationBucket? bucket = null,
            string keyword = null,
            DateTime? today = null)
        {
            // The time of day is dropped so that day counts are whole calendar days. Passing today
            // pins the base date to a fixed day.
            var baseDate = (today ?? DateTime.Today).Date;

            var holdings = GetHoldings(institutionNo, keyword);

            var all = holdings
                .Where(x => x.ExpirationDate != null)
                .Select(x =>
                {
                    // Both sides are dates without time, so the difference is an exact whole
                    // number. An expiration 30 days after the base gives 30 (Month1), and one a
                    // day before gives -1 (Over).
                    var days = (int)(x.ExpirationDate.Value.Date - baseDate).TotalDays;
                    return new ResPushExpirationItem
                    {
                        Id = x.LocalId,
                        DrugName = x.DrugName,
                        StandardCode = x.StandardCode,
                        EdiCode = x.EdiCode,
                        LotNumber = x.LotNumber,
                        SupplierName = x.SupplierName,
                        SupplierBizNo = x.SupplierBizNo,
                        SupplyQty = x.SupplyQty,
                        SupplyUnitPrice = x.SupplyUnitPrice,
                        SupplyDate = x.SupplyDate,
                        ExpirationDate = x.ExpirationDate,
                        DaysLeft = days,
                        Bucket = ResolveBucket(days)
                    };
                })
                .ToList();

            // The counts come from the full list, so they ignore the bucket argument but still
            // reflect the keyword filter.
            var counts = AllBuckets
                .Select(b => new ResPushExpirationBucketCount
                {
                    Bucket = b,
                    BucketName = GetBucketName(b),
                    Count = all.Count(x => x.Bucket == b)
                })
                .ToList();

            IEnumerable<ResPushExpirationItem> q = all;
            if (bucket.HasValue)
                q = q.Where(x => x.Bucket == bucket.Value);

            // Negative DaysLeft values sort first, so expired items lead the list, and items with
            // equal days are ordered by name. TotalCount is the count after the bucket filter.
            var items = q.OrderBy(x => x.DaysLeft).ThenBy(x => x.DrugName).ToList();

            return new ResPushExpirationList
            {
                Items = items,
                TotalCount = items.Count,
                BucketCounts = counts
            };
        }

        /// <summary>
        /// 보유내역 raw 조회.
        ///  - 출고/정정 행만 보유로 봄
        ///  - (약품 + 로트) 묶음 단위로 최신 출고행 1건만 (재전송 중복 제거)
        /// </summary>
        internal List<RawWarehousing> GetHoldings(string institutionNo, string keyword)
        {
            // These conditions are applied before the rows are loaded, so rows without an
            // expiration or supply date never reach the grouping.
            var q = _db.RawWarehousings.Where(x =>
                x.InstitutionNo == institutionNo &&
                x.Status != RECORD_STATUS.DELETED &&
                x.ExpirationDate != null &&
                x.SupplyDate != null &&
                HoldingSupplyTypes.Contains(x.SupplyType));

            // A blank keyword means no filter. Otherwise the keyword is a substring match against
            // name, standard code, EDI code or lot number.
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                q = q.Where(x =>
                    x.DrugName.Contains(keyword) ||
                    x.StandardCode.Contains(keyword) ||
                    x.EdiCode.Contains(keyword) ||
                    x.LotNumber.Contains(keyword));
            }

            // The grouping runs in memory after loading. The drug key is StandardCode, or EdiCode
            // when StandardCode is blank, and a null lot counts as empty. When the same drug and
            // lot were sent twice, only the row with the latest SupplyDate is kept, with ties
            // going to the larger LocalId.
            return q.ToList()
                .GroupBy(x => new
                {
                    Drug = string.IsNullOrWhiteSpace(x.StandardCode) ? x.EdiCode : x.StandardCode,
                    Lot = x.LotNumber ?? ""
                })
                .Select(g => g.OrderByDescending(x => x.SupplyDate)
                              .ThenByDescending(x => x.LocalId)
                              .First())
                .ToList();
        }

        /// <summary>
        /// Boundaries: -1 gives Over, 0 gives Today, 1 to 30 give Month1, 31 to 90 give Month3, 91
        /// to 180 give Month6, 181 to 365 give Year1, and 366 or more give Over1Year.
        /// </summary>
        internal static PushExpirationBucket ResolveBucket(int daysLeft)
        {
            if (daysLeft < 0) return PushExpirationBucket.Over;
            if (daysLeft == 0) return PushExpirationBucket.Today;
            if (daysLeft <= Month1Days) return PushExpirationBucket.Month1;
            if (daysLeft <= Month3Days) return PushExpirationBucket.Month3;
            if (daysLeft <= Month6Days) return PushExpirationBucket.Month6;
            if (daysLeft <= Year1Days) return PushExpirationBucket.Year1;
            return PushExpirationBucket.Over1Year;
        }

        /// <summary>
        /// These are display names for the bucket counts. Any value not listed falls back to its
        /// enum name.
        /// </summary>
        internal static string GetBucketName(PushExpirationBucket bucket)
        {
            switch (bucket)
            {
                case PushExpirationBucket.Over: return "유효기간 초과";
                case PushExpirationBucket.Today: return "오늘";
                case PushExpirationBucket.Month1: return "1개월 이내";
                case PushExpirationBucket.Month3: return "3개월 이내";
                case PushExpirationBucket.Month6: return "6개월 이내";
                case PushExpirationBucket.Year1: return "1년 이내";
                case PushExpirationBucket.Over1Year: return "1년 초과";
                default: return bucket.ToString();
            }
        }
    }
}
