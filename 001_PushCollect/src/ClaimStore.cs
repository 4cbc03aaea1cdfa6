/*
 * Writes claim progress, returned claims, unpayable claims and a per-institution unclaimed
 * snapshot into the local DB context as upserts. Each record is keyed by a string built from
 * trimmed, digit-filtered or length-cut response fields. The same cutting is applied before keys
 * are built, so keys match the stored column values. Each batch loads the existing rows for its
 * receipt numbers with one query, skips repeated keys within the batch, then adds or updates
 * tracked entities. UpsertReturned and UpsertUnpayable do not save on their own; the SaveChanges
 * at the end of UpsertUnclaimed commits them together with the snapshot.
 */
using AgentModel.Model.PushPush;
using HiraClient.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PushCollect
{
    /// <summary>
    /// 청구현황/미청구 결과를 PushPushLocalDB 에 저장.
    /// ClaimCollector 에서 분리 — DB 저장 책임만 맡는다.
    /// DB 컨텍스트는 생성자 주입 — 호출 측이 스레드별로 컨텍스트를 만들어 넘긴다.
    /// </summary>
    public class ClaimStore
    {
        private readonly PushPushLocalDBContext _db;

        /// <summary>
        /// These prefixes are matched with ordinal StartsWith against HiraUnclaimedResult.Errors to
        /// tell which sub-query failed.
        /// </summary>
        private const string ErrorPrefixNotes = "미청구";
        private const string ErrorPrefixReturned = "반송";
        private const string ErrorPrefixUnpayable = "불능";

        public ClaimStore(PushPushLocalDBContext db) { _db = db; }

        /// <summary>
        /// 심사진행과정 행을 심사과정차수(접수번호+명세서일련번호+심사회차) 기준으로 upsert.
        /// 신규면 insert, 기존이면 상태·금액 비교해 변경된 컬럼만 update(변경 없으면 아무것도 하지 않음 — 변경내역 보존).
        /// LastSeenDateTime 은 신규·변경 여부와 무관하게 항상 seenAt 으로 갱신(이번 조회에서 확인됐다는 뜻).
        /// 반환: 조회 N건 중 신규 inserted / 변경 updated / 변경없음 unchanged.
        /// </summary>
        public UpsertSummary UpsertProgress(string institutionNo, string branchCode, IReadOnlyCollection<HiraClaimProgressRow> rows, DateTime seenAt)
        {
            // Fetched counts every raw row, including blank receipts and repeats, so it can exceed
            // Inserted + Updated + Unchanged.
            var sum = new UpsertSummary { Fetched = rows.Count };
            if (rows.Count == 0) return sum;

            // Receipts are cut to 30 here, as when they are stored, so the Contains filter matches
            // saved rows.
            var receiptNos = rows.Select(r => Cut(Norm(r.ReceiptNo), 30)).Where(x => x.Length > 0).Distinct().ToList();
            // Stored rows must be unique per progress key, because ToDictionary throws on a
            // repeated key.
            var existing = _db.ClaimProgresses
                .Where(x => x.InstitutionNo == institutionNo && receiptNos.Contains(x.ReceiptNo))
                .ToList()
                .ToDictionary(x => ProgressKey(x.ReceiptNo, x.BillSeqNo, x.ReviewRound), x => x);
            var saved = new HashSet<string>();

            foreach (var r in rows)
            {
                var receipt = Cut(Norm(r.ReceiptNo), 30);
                // Rows without a receipt number are dropped and are not counted in any summary
                // field.
                if (receipt.Length == 0) continue;

                // 행 수준 중복(똑같은 차수가 응답에 두 번 온 경우)은 차수 단위로 한 번만 저장.
                var seq = Cut(Norm(r.BillSeqNo), 20);
                var round = Cut(Norm(r.ReviewRound), 10);
                var key = ProgressKey(receipt, seq, round);
                // The first row with a given key wins; a later row with the same key is skipped
                // and counted neither as updated nor as unchanged.
                if (!saved.Add(key)) continue;

                if (existing.TryGetValue(key, out var e))
                {
                    // Only the columns handled by ApplyProgress decide changed; a new branch code
                    // or LastSeen alone does not count as an update.
                    var changed = ApplyProgress(e, r);
                    // 지원코드가 비어 있으면 기존 값을 지키고, 값이 있으면 따라간다.
                    e.BranchCode = string.IsNullOrWhiteSpace(branchCode) ? e.BranchCode : Cut(branchCode, 10);
                    e.LastSeenDateTime = seenAt;
                    Touch(e, seenAt);
                    if (changed) { e.ModificationDateTime = seenAt; sum.Updated++; } else sum.Unchanged++;
                }
                else
                {
                    // Norm turns a null branch code into an empty string on new rows.
                    var n = new PharmacyClaimProgress
                    {
                        InstitutionNo = institutionNo,
                        BranchCode = Cut(Norm(branchCode), 10),
                        ReceiptNo = Cut(receipt, 30),
                        BillSeqNo = seq,
                        ReviewRound = round,
                        FirstSeenDateTime = seenAt,
                        LastSeenDateTime = seenAt
                    };
                    ApplyProgress(n, r);
                    Touch(n, seenAt);
                    _db.ClaimProgresses.Add(n);
                    // Registers the new entity under its key, so the dictionary stays in step with
                    // what was added.
                    existing[key] = n;
                    sum.Inserted++;
                }
            }
            // One SaveChanges covers the whole batch; an exception here propagates to the caller.
            _db.SaveChanges();
            return sum;
        }

        /// <summary>
        /// 미청구 결과 저장. 부분 실패가 있어도 성공한 쪽은 저장한다.
        /// 반송·불능 내역은 누적 테이블에 건별 키로 저장하고, 스냅샷은 조회 시각·건수·요약을 덮어쓴다.
        /// </summary>
        public void UpsertUnclaimed(string institutionNo, HiraUnclaimedResult res, string unpayableFromMonth, DateTime seenAt)
        {
            // A failed sub-query is detected only by its error prefix, so an error message that
            // does not start with one of these prefixes leaves that part treated as successful.
            bool notesFailed = res.Errors.Any(e => e.StartsWith(ErrorPrefixNotes, StringComparison.Ordinal));
            bool returnedFailed = res.Errors.Any(e => e.StartsWith(ErrorPrefixReturned, StringComparison.Ordinal));
            bool unpayableFailed = res.Errors.Any(e => e.StartsWith(ErrorPrefixUnpayable, StringComparison.Ordinal));

            // 해당 조회가 실패한 경우에만 기존 값을 지킨다(성공했는데 비운 경우는 비운 값으로 갱신).
            if (!returnedFailed) UpsertReturned(institutionNo, res.Returned, seenAt);
            // When a sub-query succeeded with zero rows, nothing is removed; stored rows remain
            // and only the snapshot count drops to 0.
            if (!unpayableFailed) UpsertUnpayable(institutionNo, res.Unpayable, seenAt);

            // Each institution has at most one snapshot row, which is overwritten on every call.
            var s = _db.ClaimUnclaimedSnapshots.FirstOrDefault(x => x.InstitutionNo == institutionNo);
            if (s == null)
            {
                s = new PharmacyClaimUnclaimedSnapshot { InstitutionNo = institutionNo };
                _db.ClaimUnclaimedSnapshots.Add(s);
            }
            // Period and branch fields are overwritten even when some sub-queries failed.
            s.BranchCode = Cut(Norm(res.BranchCode), 10);
            s.FromMonth = Cut(Norm(res.FromMonth), 6);
            s.ToMonth = Cut(Norm(res.ToMonth), 6);
            s.UnpayableFromMonth = Cut(Norm(unpayableFromMonth), 6);
            if (!notesFailed) s.UnclaimedNotes = JoinLines(res.UnclaimedNotes);
            if (!returnedFailed) s.ReturnedCount = res.Returned.Count;
            if (!unpayableFailed) s.UnpayableCount = res.Unpayable.Count;
            // Errors becomes null when there were none, so a stale error list from an earlier run
            // does not linger.
            s.Errors = res.Errors.Count == 0 ? null : JoinLines(res.Errors);
            s.QueriedDateTime = seenAt;
            Touch(s, seenAt);

            // This single save also commits the rows added or modified by UpsertReturned and
            // UpsertUnpayable above.
            _db.SaveChanges();
        }

        /// <summary>
        /// 반송내역. 건의 키(접수번호+반송구분코드)가 같으면 갱신, 아니면 추가한다 —
        /// 행을 배열로 통째 덮어쓰면 과거 반송 건이 응답에서 빠질 때 사라진다.
        /// </summary>
        private void UpsertReturned(string institutionNo, List<HiraReturnedClaimRow> rows, DateTime seenAt)
        {
            var receiptNos = rows.Select(r => Cut(Norm(r.ReceiptNo), 30)).Where(x => x.Length > 0).Distinct().ToList();
            // When there is no usable receipt number, the database query is skipped and an empty
            // dictionary is used.
            var existing = (receiptNos.Count == 0
                    ? new List<PharmacyClaimReturn>()
                    : _db.ClaimReturns
                        .Where(x => x.InstitutionNo == institutionNo && receiptNos.Contains(x.ReceiptNo))
                        .ToList())
                .ToDictionary(x => x.ReceiptNo + "|" + x.ReasonCode);
            var saved = new HashSet<string>();

            foreach (var r in rows)
            {
                // As in the progress path, the receipt is cut to 30 before building the key, so
                // the key agrees with the stored ReceiptNo.
                var receipt = Cut(Norm(r.ReceiptNo), 30);
                if (receipt.Length == 0) continue;
                var reasonCode = Cut(Norm(r.ReasonCode), 20);
                var key = receipt + "|" + reasonCode;
                if (!saved.Add(key)) continue;

                // New and existing entities both fall through to the field assignments below.
                if (!existing.TryGetValue(key, out var e))
                {
                    e = new PharmacyClaimReturn
                    {
                        InstitutionNo = institutionNo,
                        ReceiptNo = receipt,
                        ReasonCode = reasonCode,
                        FirstSeenDateTime = seenAt
                    };
                    _db.ClaimReturns.Add(e);
                    existing[key] = e;
                }

                // ReceiptDate keeps digits only, cut to 8, and MonthOf takes its first six digits,
                // e.g. "2026-08-15" gives "20260815" and "202608".
                e.ReceiptDate = Cut(Digits(r.ReceiptDate), 8);
                e.ReceiptMonth = MonthOf(r.ReceiptDate);
                e.InsurerCode = Cut(Norm(r.InsurerCode), 20);
                e.TreatMonth = Cut(Digits(r.TreatMonth), 6);
                e.ClaimUnitCode = Cut(Norm(r.ClaimUnitCode), 10);
                e.ClaimCount = r.ClaimCount;
                e.TotalAmount = r.TotalAmount;
                e.Reason = Norm(r.Reason);
                // Unlike UpsertProgress there is no change detection here; every matched row has
                // all fields reassigned and UpdatedAt touched.
                e.LastSeenDateTime = seenAt;
                Touch(e, seenAt);
            }
        }

        /// <summary>
        /// 불능내역. 건의 키(접수번호+명세서일련번호+사유코드)가 같으면 갱신, 아니면 추가한다.
        /// </summary>
        private void UpsertUnpayable(string institutionNo, List<HiraUnpayableClaimRow> rows, DateTime seenAt)
        {
            var receiptNos = rows.Select(r => Cut(Norm(r.ReceiptNo), 30)).Where(x => x.Length > 0).Distinct().ToList();
            var existing = (receiptNos.Count == 0
                    ? new List<PharmacyClaimUnpayable>()
                    : _db.ClaimUnpayables
                        .Where(x => x.InstitutionNo == institutionNo && receiptNos.Contains(x.ReceiptNo))
                        .ToList())
                .ToDictionary(x => x.ReceiptNo + "|" + x.StatementSeq + "|" + x.ReasonCode);
            var saved = new HashSet<string>();

            foreach (var r in rows)
            {
                var receipt = Cut(Norm(r.ReceiptNo), 30);
                if (receipt.Length == 0) continue;
                var seq = Cut(Norm(r.StatementSeq), 20);
                var reasonCode = Cut(Norm(r.ReasonCode), 20);
                // The key includes the statement sequence, so one receipt can hold several
                // unpayable rows with the same reason.
                var key = receipt + "|" + seq + "|" + reasonCode;
                if (!saved.Add(key)) continue;

                if (!existing.TryGetValue(key, out var e))
                {
                    e = new PharmacyClaimUnpayable
                    {
                        InstitutionNo = institutionNo,
                        ReceiptNo = receipt,
                        StatementSeq = seq,
                        ReasonCode = reasonCode,
                        FirstSeenDateTime = seenAt
                    };
                    _db.ClaimUnpayables.Add(e);
                    existing[key] = e;
                }

                e.InsurerCode = Cut(Norm(r.InsurerCode), 20);
                e.TotalAmount = r.TotalAmount;
                e.Reason = Norm(r.Reason);
                e.LastSeenDateTime = seenAt;
                Touch(e, seenAt);
            }
        }

        /// <summary>
        /// Example: ("A1","2","1") gives "A1|2|1"; loaded entities and response rows must build
        /// keys the same way.
        /// </summary>
        internal static string ProgressKey(string receiptNo, string billSeqNo, string reviewRound)
            => receiptNo + "|" + billSeqNo + "|" + reviewRound;

        /// <summary>
        /// 응답 행을 저장 엔티티에 반영하고, 값이 실제로 달라진 컬럼이 있으면 true.
        /// </summary>
        internal static bool ApplyProgress(PharmacyClaimProgress e, HiraClaimProgressRow r)
        {
            // The |= operator does not short-circuit, so every Set runs and assigns its value even
            // after an earlier field has changed.
            var changed = false;
            changed |= Set(e.ClaimNo, Cut(Norm(r.ClaimNo), 40), v => e.ClaimNo = v);
            changed |= Set(e.ReceiptDate, Cut(Digits(r.ReceiptDate), 8), v => e.ReceiptDate = v);
            changed |= Set(e.ReceiptMonth, MonthOf(r.ReceiptDate), v => e.ReceiptMonth = v);
            changed |= Set(e.TreatMonth, Cut(Digits(r.TreatMonth), 6), v => e.TreatMonth = v);
            changed |= Set(e.ClaimType, Cut(Norm(r.ClaimType), 40), v => e.ClaimType = v);
            changed |= Set(e.ClaimUnitCode, Cut(Norm(r.ClaimUnitCode), 10), v => e.ClaimUnitCode = v);
            changed |= Set(e.InsurerCode, Cut(Norm(r.InsurerCode), 20), v => e.InsurerCode = v);
            changed |= Set(e.TreatFormType, Cut(Norm(r.TreatFormType), 20), v => e.TreatFormType = v);
            changed |= Set(e.TreatFieldCode, Cut(Norm(r.TreatFieldCode), 10), v => e.TreatFieldCode = v);
            changed |= Set(e.Status, Cut(Norm(r.Status), 40), v => e.Status = v);
            changed |= Set(e.ReturnType, Cut(Norm(r.ReturnType), 10), v => e.ReturnType = v);
            changed |= Set(e.ReturnDate, Cut(Digits(r.ReturnDate), 8), v => e.ReturnDate = v);
            changed |= Set(e.NotifiedDate, Cut(Digits(r.NotifiedDate), 8), v => e.NotifiedDate = v);
            changed |= Set(e.PaidDate, Cut(Digits(r.PaidDate), 8), v => e.PaidDate = v);
            changed |= Set(e.MediaCode, Cut(Norm(r.MediaCode), 10), v => e.MediaCode = v);
            changed |= Set(e.ClaimCount, r.ClaimCount, v => e.ClaimCount = v);
            changed |= Set(e.UnpayableCount, r.UnpayableCount, v => e.UnpayableCount = v);
            changed |= Set(e.AnalysisReviewCount, r.AnalysisReviewCount, v => e.AnalysisReviewCount = v);
            changed |= Set(e.ClaimAmount, r.ClaimAmount, v => e.ClaimAmount = v);
            changed |= Set(e.VeteransClaimAmount, r.VeteransClaimAmount, v => e.VeteransClaimAmount = v);
            changed |= Set(e.TotalAmount, r.TotalAmount, v => e.TotalAmount = v);
            return changed;
        }

        /// <summary>접수일자에서 청구월(YYYYMM) — 저장용 컬럼이라 여기서 잘라 둔다.</summary>
        internal static string MonthOf(string date)
        {
            // Input with fewer than six digits yields an empty string, e.g. "2026-8" becomes
            // "20268" and then "".
            var d = Digits(date);
            return d.Length >= 6 ? d.Substring(0, 6) : string.Empty;
        }

        private static void Touch(ISyncEntity entity, DateTime now) { entity.UpdatedAt = now; }

        private static bool Set<T>(T current, T next, Action<T> assign)
        {
            // Uses default equality, so a stored null against a new "" counts as a change and is
            // overwritten.
            if (EqualityComparer<T>.Default.Equals(current, next)) return false;
            assign(next);
            return true;
        }

        /// <summary>
        /// Turns null into an empty string, so later Cut and Length checks never see null.
        /// </summary>
        private static string Norm(string value) => (value ?? string.Empty).Trim();

        private static string Digits(string value) => new string((Norm(value)).Where(char.IsDigit).ToArray());

        private static string Cut(string value, int max)
        {
            // Null passes through unchanged; values that went through Norm or Digits are never
            // null.
            if (value == null) return null;
            return value.Length <= max ? value : value.Substring(0, max);
        }

        /// <summary>
        /// Null input gives an empty string; entries are trimmed, blank ones dropped, and the rest
        /// joined with "\n".
        /// </summary>
        private static string JoinLines(IEnumerable<string> lines) => string.Join("\n", (lines ?? Enumerable.Empty<string>()).Select(Norm).Where(x => x.Length > 0));

        /// <summary>Upsert 결과 — 신규 / 변경 / 변경없음으로 세어 둔다.</summary>
        public class UpsertSummary
        {
            public int Fetched { get; set; }
            public int Inserted { get; set; }
            public int Updated { get; set; }
            public int Unchanged { get; set; }
        }
    }
}
