/*
 * Collects one institution's receipt details from HIRA and merges them into the local
 * RawWarehousings table, optionally followed by claims. CollectAsync opens a session through
 * HiraSessionOpener, splits the date range into chunks of at most 31 days, and queries each chunk
 * in turn. Each chunk's rows are merged and saved as they arrive, so earlier chunks stay stored if
 * a later one fails. Once every chunk succeeds, the certificate is marked as collected, and claims
 * are then read over the same session if requested. The session is disposed whenever it was
 * opened. MergeDetails removes duplicates by a key plus a content fingerprint and versions changed
 * content through MergeCount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using AgentModel.Model.PushPush;
using HiraClient;
using HiraClient.Models;
using Repository.Interfaces;

namespace PushCollect
{
    /// <summary>
    /// 입고내역 수집(로컬).
    ///
    /// 등록된 인증서로 연 세션에서 입고내역을 기간별로 조회해 로컬 테이블에 합친다.
    /// </summary>
    public class WarehousingCollector
    {
        /// <summary>
        /// MergeDetails reads existing rows and adds new ones through this context.
        /// </summary>
        private readonly PushPushLocalDBContext _db;
        private readonly ILocalCertificateRepository _certificates;
        private readonly HiraSessionOpener _opener;
        /// <summary>
        /// When this is null, claims are skipped even if requested.
        /// </summary>
        private readonly ClaimCollector _claims;
        private readonly ILogger<WarehousingCollector> _logger;

        public WarehousingCollector(PushPushLocalDBContext db, ILocalCertificateRepository certificates,
            HiraSessionOpener opener, ClaimCollector claims, ILogger<WarehousingCollector> logger)
        {
            _db = db;
            _certificates = certificates;
            _opener = opener;
            _claims = claims;
            _logger = logger;
        }

        /// <summary>
        /// 지정 기관의 입고내역을 수집한다.
        ///
        /// 입고내역과 청구조회는 같은 세션으로 이어서 읽는다.
        /// </summary>
        public virtual async Task<CollectResult> CollectAsync(string institutionNo, DateTime from, DateTime to,
            CancellationToken ct = default, bool collectClaims = false)
        {
            // An open failure returns before the try, so there is no session to dispose and every
            // count is zero.
            var opened = await _opener.OpenAsync(institutionNo, ct).ConfigureAwait(false);
            if (!opened.IsSuccess)
                return CollectResult.Fail(opened.Error, 0, 0, 0);

            try
            {
                var session = opened.Session;
                var pharmacyName = session.OrganizationName;

                int inserted = 0, fetched = 0, chunks = 0;
                // For example, a 70-day range gives chunks of 31, 31 and 8 days, and chunks counts
                // queries attempted, including a failing one.
                foreach (var chunk in SplitPeriod(from, to, 31))
                {
                    chunks++;
                    // Cancellation is checked before each query, so it surfaces as an
                    // OperationCanceledException rather than as a failed result.
                    ct.ThrowIfCancellationRequested();

                    var result = await session.SearchReceiptsAsync(new HiraReceiptRequest
                    {
                        StartDate = chunk.From.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                        EndDate = chunk.To.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                    }, ct).ConfigureAwait(false);

                    if (!result.IsSuccess)
                    {
                        _logger.LogWarning("입고내역 조회 실패. 기간 {From:yyyyMMdd}~{To:yyyyMMdd}, 사유 {Code} {Message}",
                            chunk.From, chunk.To, result.FailureCode, result.Message);
                        // The partial counts report what earlier chunks already saved, and
                        // MarkCollected is not reached.
                        return CollectResult.Fail(result.Message ?? "조회에 실패했습니다.", inserted, fetched, chunks);
                    }

                    fetched += result.Details.Count;
                    // Each chunk is merged and saved on its own, before the next query.
                    inserted += MergeDetails(institutionNo, pharmacyName, result.Details);
                }

                // This runs only after every chunk succeeded, and it records the local clock, not
                // the requested range.
                _certificates.MarkCollected(institutionNo, DateTime.Now);

                _logger.LogInformation("입고내역 수집 완료. 기관 {InstitutionNo}, 기간 {From:yyyyMMdd}~{To:yyyyMMdd}, 신규 {Inserted}건",
                    institutionNo, from, to, inserted);

                // The receipt result is built first, and the claims step only attaches its own
                // result to it.
                var collected = CollectResult.Ok(inserted, fetched, chunks);

                // 청구조회가 실패해도 위 입고내역 저장은 되돌리지 않는다.
                if (collectClaims && _claims != null)
                    collected.Claim = await CollectClaimsAsync(session, institutionNo, to, ct).ConfigureAwait(false);

                return collected;
            }
            finally
            {
                // Disposing in finally closes the session after a normal return, a failure return
                // or an exception, including any from the claims step.
                opened.Session?.Dispose();
            }
        }

        /// <summary>
        /// 기준일로부터 최근 몇 개월의 청구현황을 수집한다.
        /// </summary>
        private async Task<ClaimCollector.Result> CollectClaimsAsync(HiraApiClient.HiraSession session,
            string institutionNo, DateTime baseDate, CancellationToken ct)
        {
            // The month list is derived from the end date of the receipt range.
            var months = ClaimCollector.ResolveMonths(baseDate, ClaimCollector.DefaultMonths);
            try
            {
                return await _claims.CollectAsync(session, institutionNo, months, DateTime.Now, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // The filter lets cancellation propagate. Any other exception becomes a Result
                // that carries its message, with the first and last month of the list as its
                // range.
                _logger.LogError(ex, "청구현황 수집 예외. 기관 {InstitutionNo}", institutionNo);
                return new ClaimCollector.Result
                {
                    FromMonth = months[0],
                    ToMonth = months[months.Count - 1],
                    Errors = { ex.Message }
                };
            }
        }

        /// <summary>
        /// 수집 결과를 테이블에 합친다.
        ///
        /// 중복 판정은 (공급사사업자번호 | 명세서번호 | 일련번호) 키와 내용 지문으로 한다.
        /// 같은 키에 내용이 다르면 기존 건의 최대 합치기차수(MergeCount) + 1로 새로 넣는다.
        /// </summary>
        internal int MergeDetails(string institutionNo, string pharmacyName, List<HiraReceiptDetail> details)
        {
            // Null or empty input saves nothing and returns zero.
            if (details == null || details.Count == 0) return 0;

            var mapped = details.Select(d => MapToEntity(institutionNo, pharmacyName, d)).ToList();
            // MakeMd5Checksum runs on every mapped row before any row is compared or saved.
            foreach (var row in mapped) row.MakeMd5Checksum();

            // Existing rows are narrowed in the database by institution and by this batch's
            // receipt numbers. Supplier and sequence are matched in memory through BuildKey.
            var receiptNos = mapped.Select(x => x.ReceiptNo).Distinct().ToList();

            // 기관 내 명세서번호로 기존 건을 가져와 키별로 묶는다.
            var existed = _db.RawWarehousings
                .Where(x => x.InstitutionNo == institutionNo && receiptNos.Contains(x.ReceiptNo))
                .ToList()
                .GroupBy(BuildKey)
                .ToDictionary(g => g.Key, g => new KeyState
                {
                    MaxMergeCount = g.Max(x => x.MergeCount),
                    Fingerprints = new HashSet<string>(g.Select(BuildFingerprint))
                });

            var toInsert = new List<RawWarehousing>();
            // This set holds key plus fingerprint, so a line repeated within one response is
            // inserted once, while a changed line under the same key is kept.
            var seen = new HashSet<string>();

            foreach (var row in mapped)
            {
                var key = BuildKey(row);
                var fingerprint = BuildFingerprint(row);

                // 응답 안의 중복도 걸러낸다
                if (!seen.Add(key + "|" + fingerprint)) continue;

                if (existed.TryGetValue(key, out var state))
                {
                    if (state.Fingerprints.Contains(fingerprint)) continue;
                    // For example, if stored rows under a key have MergeCount 0 and 1 and a new
                    // fingerprint arrives, the new row is inserted with MergeCount 2. A matching
                    // fingerprint is skipped.
                    row.MergeCount = state.MaxMergeCount + 1;
                }

                toInsert.Add(row);
            }

            // SaveChanges runs only when something is new, and at most once per call.
            if (toInsert.Count > 0)
            {
                _db.RawWarehousings.AddRange(toInsert);
                _db.SaveChanges();
            }

            return toInsert.Count;
        }

        /// <summary>
        /// A null part concatenates as empty text, so a null field and an empty field give the same
        /// key.
        /// </summary>
        private static string BuildKey(RawWarehousing x)
        {
            return x.SupplierBizNo + "|" + x.ReceiptNo + "|" + x.Seq;
        }

        /// <summary>
        /// The fingerprint leaves out the key fields, institution, pharmacy and supplier names,
        /// status and timestamps. Re-reading unchanged data later therefore matches despite a new
        /// CreationDateTime. Decimals use invariant formatting, dates keep only the day, and null
        /// text or null dates become empty.
        /// </summary>
        internal static string BuildFingerprint(RawWarehousing x)
        {
            return string.Join(FieldSeparator,
                x.ContractMethod ?? "", x.SupplyType ?? "", x.EdiCode ?? "",
                x.DrugName ?? "", x.StandardCode ?? "", x.Category ?? "", x.DrugKind ?? "",
                x.DangerousGrade ?? "",
                x.PackageQty.ToString(CultureInfo.InvariantCulture),
                x.SupplyQty.ToString(CultureInfo.InvariantCulture),
                x.SupplyDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? "",
                x.SupplyUnitPrice.ToString(CultureInfo.InvariantCulture),
                x.SupplyTotalPrice.ToString(CultureInfo.InvariantCulture),
                x.ReturnCode ?? "", x.LotNumber ?? "",
                x.ExpirationDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? "");
        }

        private const string FieldSeparator = "";

        /// <summary>
        /// This holds, per key, the highest stored MergeCount and the fingerprints already present.
        /// </summary>
        private sealed class KeyState
        {
            public int MaxMergeCount;
            public HashSet<string> Fingerprints;
        }

        /// <summary>
        /// One now value fills SignDate, CreationDateTime and UpdatedAt, and DrugKind and
        /// DangerousGrade stay null. Numbers and dates go through the tolerant parsers, so bad text
        /// becomes 0 or null instead of throwing.
        /// </summary>
        internal static RawWarehousing MapToEntity(string institutionNo, string pharmacyName, HiraReceiptDetail d)
        {
            var now = DateTime.Now;
            return new RawWarehousing
            {
                PharmacyName = pharmacyName,
                InstitutionNo = institutionNo,
                SupplierName = d.SplyNm,
                SupplierBizNo = d.SplyRegNo,
                ReceiptNo = d.MsupRcvNo,
                Seq = d.MsupMsfrSno,
                ContractMethod = d.MsupCtrtMthCd,
                SupplyType = d.SplyTpCd,
                EdiCode = d.CrtrPrdCd3,
                DrugName = d.MsupStdNm,
                StandardCode = d.MsupStdCd,
                Category = d.SpcGnlDtlTpCdNm,
                DrugKind = null,
                DangerousGrade = null,
                PackageQty = ParseDecimal(d.MsupPackInTotQty),
                SupplyQty = ParseDecimal(d.MsupSplyQty),
                SupplyDate = ParseYmd(d.SplyDd),
                SupplyUnitPrice = ParseDecimal(d.MsupSplyUnprc),
                SupplyTotalPrice = ParseDecimal(d.MsupSplyAmt),
                ReturnCode = d.MsupRetnCmpsCd,
                LotNumber = d.MsupMnfNo,
                ExpirationDate = ParseYmd(d.MaxDstbDd),
                Status = ITEM_STAUTS.NONE,
                SignDate = now,
                CreationDateTime = now,
                UpdatedAt = now
            };
        }

        /// <summary>조회기간을 최대 조회가능일만큼씩 나눈다. 위아래가 같으면 날짜 하나다.</summary>
        internal static IEnumerable<Period> SplitPeriod(DateTime from, DateTime to, int maxDays)
        {
            // Time of day is dropped from both ends, and both ends are inclusive. If from is after
            // to, nothing is yielded.
            var start = from.Date;
            var end = to.Date;
            DateTime chunkEnd;

            for (var cursor = start; cursor <= end; cursor = chunkEnd.AddDays(1))
            {
                // The end is maxDays - 1 days after the cursor because both ends count, so 31
                // covers day 1 through day 31.
                chunkEnd = cursor.AddDays(maxDays - 1);
                if (chunkEnd > end) chunkEnd = end;
                yield return new Period(cursor, chunkEnd);
            }
        }

        internal static DateTime? ParseYmd(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Dash, dot and slash separators are removed so that those forms reduce to eight
            // digits. Anything that still fails yyyyMMdd gives null.
            var normalized = value.Trim().Replace("-", "").Replace(".", "").Replace("/", "");
            return DateTime.TryParseExact(normalized, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : (DateTime?)null;
        }

        internal static decimal ParseDecimal(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0m;
            // Thousands commas are stripped, so "1,234.5" gives 1234.5. Text that cannot be parsed
            // gives 0 instead of an error, so a bad amount is stored as zero.
            return decimal.TryParse(value.Replace(",", "").Trim(), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
        }

        /// <summary>
        /// An inclusive date range for one receipt query.
        /// </summary>
        internal struct Period
        {
            public Period(DateTime from, DateTime to)
            {
                From = from;
                To = to;
            }

            public DateTime From { get; }
            public DateTime To { get; }
        }
    }
}
