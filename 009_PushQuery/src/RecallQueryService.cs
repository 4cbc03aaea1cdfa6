/*
 * Builds a recall alert list for one institution by matching its held drug stock against recall
 * notices from a reference source. GetListAsync loads deduplicated holdings through GetHoldings
 * and indexes the notices by product names produced by SplitProductNames. For each holding it
 * keeps the strongest match among the notices that share its name, or adds a risk-grade-only item
 * when no name matches. Notice names and holding names both pass through NormalizeName, because
 * the lookup is an exact dictionary key comparison. Results are ranked by Strength, then by newest
 * command date, then by drug name.
 */
using AgentModel.Model.PushPush;
using PushQuery.Models;
using PushQuery.Reference;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PushQuery {
    public class RecallQueryService {
        /// <summary>
        /// GetHoldings counts a row as held stock only when its SupplyType equals one of these
        /// values exactly.
        /// </summary>
        static readonly string[] HoldingSupplyTypes = { "출고", "정정" };
        static readonly Regex WhitespacePattern = new Regex(@"\s+", RegexOptions.Compiled);
        /// <summary>
        /// Matches a leading item number such as "1." or "2)" together with the spaces around it.
        /// </summary>
        static readonly Regex ItemNumberPattern = new Regex(@"^\s*\d+\s*[.)]\s*", RegexOptions.Compiled);

        readonly PushPushLocalDBContext _db;
        readonly IReferenceDataSource _reference;

        public RecallQueryService(PushPushLocalDBContext db,
                                  IReferenceDataSource reference) {
            _db = db;
            _reference = reference;
        }

        public async Task<ResPushRecallList> GetListAsync(string institutionNo,
                                                          int months = 0,
                                                          bool onlyUnprocessed = false,
                                                          bool includeLotDiffer = false,
                                                          CancellationToken ct = default(CancellationToken)) {
            // With no holdings, an empty result is returned before the reference source is called,
            // so RecallNoticeCount and LatestRecallCommandDate stay unset.
            var holdings = GetHoldings(institutionNo);
            if (holdings.Count == 0)
                return new ResPushRecallList();

            var notices = (await _reference.GetRecallsAsync(months, ct).ConfigureAwait(false)).ToList();
            // The latest date is chosen by string ordering, so this relies on CommandDate text
            // sorting in date order.
            string latestDate = notices.Select(n => n.CommandDate)
                                       .Where(d => !string.IsNullOrWhiteSpace(d))
                                       .OrderByDescending(d => d)
                                       .FirstOrDefault();

            // 회수 제품명 → 원소 하나씩 정규화해 키로 색인
            var byProduct = new Dictionary<string, List<ReferenceRecall>>();
            // A notice that names several products is filed under each of its keys, so one notice
            // can sit in several lists. Duplicate names within one notice are removed beforehand,
            // so it is added at most once per key.
            foreach (var n in notices) {
                foreach (var p in SplitProductNames(n.ProductName)) {
                    List<ReferenceRecall> list;
                    if (!byProduct.TryGetValue(p, out list)) {
                        list = new List<ReferenceRecall>();
                        byProduct[p] = list;
                    }
                    list.Add(n);
                }
            }

            var items = new List<ResPushRecallItem>();
            foreach (var holding in holdings) {
                string key = NormalizeName(holding.DrugName);
                List<ReferenceRecall> matched;

                // A holding with no name match still appears when its DangerousGrade marks a risk,
                // carrying no notice data; otherwise it is dropped.
                if (string.IsNullOrEmpty(key) || !byProduct.TryGetValue(key, out matched)) {
                    if (HasRiskGrade(holding.DangerousGrade))
                        items.Add(ToItem(holding, null, null, PushRecallMatchType.RiskGrade));
                    continue;
                }

                // A null lot becomes empty, and an empty lot never counts as a lot match below.
                string holdingLot = (holding.LotNumber ?? "").Trim();
                ResPushRecallItem best = null;
                foreach (var notice in matched) {
                    var lots = SplitLots(notice.LotNumbers);

                    PushRecallMatchType type;
                    string matchedLot = null;
                    // A notice with no lot numbers covers every lot of the product.
                    if (lots.Count == 0) {
                        type = PushRecallMatchType.ProductAll;
                    } else if (!string.IsNullOrEmpty(holdingLot) &&
                               lots.Any(l => string.Equals(l, holdingLot, StringComparison.OrdinalIgnoreCase))) {
                        type = PushRecallMatchType.LotMatch;
                        // This stores the notice's spelling of the lot, which may differ in case
                        // from the holding's.
                        matchedLot = lots.First(l => string.Equals(l, holdingLot, StringComparison.OrdinalIgnoreCase));
                    } else {
                        type = PushRecallMatchType.LotDiffer;
                        // Only the first five lots are shown, for example lots A1 to A7 give "A1,
                        // A2, A3, A4, A5".
                        matchedLot = string.Join(", ", lots.Take(5));
                    }

                    if (type == PushRecallMatchType.LotDiffer && !includeLotDiffer)
                        continue;

                    var item = ToItem(holding, notice, matchedLot, type);
                    // The strict comparison keeps the first notice, in notice order, among matches
                    // of equal strength.
                    if (best == null || Strength(item.MatchType) > Strength(best.MatchType))
                        best = item;
                }

                // best stays null when every matched notice was a skipped LotDiffer, and then the
                // holding is left out entirely, without the risk-grade fallback.
                if (best != null)
                    items.Add(best);
            }

            // Filtering happens before the counts, so TotalCount covers only unprocessed items and
            // equals UnprocessedCount when this is set.
            if (onlyUnprocessed)
                items = items.Where(x => !x.IsProcessed).ToList();

            return new ResPushRecallList {
                Items = items
                    .OrderByDescending(x => Strength(x.MatchType))
                    .ThenByDescending(x => x.RecallCommandDate)
                    .ThenBy(x => x.DrugName)
                    .ToList(),
                TotalCount = items.Count,
                UnprocessedCount = items.Count(x => !x.IsProcessed),
                RecallNoticeCount = notices.Count,
                LatestRecallCommandDate = latestDate
            };
        }

        /// <summary>
        /// Rows are loaded, then grouped in memory by code and lot, where the code falls back to
        /// EdiCode when StandardCode is blank. Each group yields its row with the latest
        /// SupplyDate, with ties going to the highest LocalId. A null lot and an empty lot fall
        /// into the same group.
        /// </summary>
        internal List<RawWarehousing> GetHoldings(string institutionNo) {
            var rows = _db.RawWarehousings
                .Where(x => x.InstitutionNo == institutionNo
                            && x.Status != SOURCE_DATA_STATUS.Deleted
                            && HoldingSupplyTypes.Contains(x.SupplyType))
                .ToList();

            return rows
                .GroupBy(x => new {
                    Code = !string.IsNullOrWhiteSpace(x.StandardCode) ? x.StandardCode : x.EdiCode,
                    Lot = x.LotNumber ?? "",
                })
                .Select(g => g.OrderByDescending(x => x.SupplyDate)
                              .ThenByDescending(x => x.LocalId)
                              .First())
                .ToList();
        }

        static ResPushRecallItem ToItem(RawWarehousing holding,
                                        ReferenceRecall notice,
                                        string matchedLot,
                                        PushRecallMatchType matchType) {
            // IsProcessed is true only when RecoveryProcessStatus is Completed; a null notice
            // leaves all recall fields null.
            return new ResPushRecallItem {
                Id = holding.LocalId,
                DrugName = holding.DrugName,
                EdiCode = holding.EdiCode,
                StandardCode = holding.StandardCode,
                LotNumber = holding.LotNumber,
                SupplierName = holding.SupplierName,
                SupplyQty = holding.SupplyQty,
                SupplyDate = holding.SupplyDate,
                ExpirationDate = holding.ExpirationDate,
                RecallProductName = notice?.ProductName,
                RecallLotNumber = matchedLot,
                RecallCommandDate = notice?.CommandDate,
                RecallReason = notice?.Reason,
                RecallCompanyName = notice?.CompanyName,
                DangerousGrade = holding.DangerousGrade,
                MatchType = matchType,
                IsProcessed = holding.RecoveryProcessStatus == PROCESS_STATUS.Completed,
            };
        }

        /// <summary>쉼표로 나눈 여러 로트 표기를 각각 분리(괄호 내 쉼표는 유지, 대소문자 무시 중복 제거)</summary>
        internal static List<string> SplitLots(string lotNumbers) {
            // Distinct keeps the first spelling of lots that differ only in case.
            return SplitTopLevel(lotNumbers)
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .ToList();
        }

        /// <summary>회수 공표 제품명을 품목 단위로 분리하고 정규화</summary>
        internal static List<string> SplitProductNames(string product) {
            // Example: "1. Abc Tab, 2) ABC  Tab" splits into "1. Abc Tab" and "2) ABC  Tab", loses
            // the numbers, normalizes both to "abctab", and returns that single key.
            return SplitTopLevel(product)
                   .Select(StripItemNumber)
                   .Select(NormalizeName)
                   .Where(x => x.Length > 0)
                   .Distinct()
                   .ToList();
        }

        /// <summary>
        /// 쉼표로 나누되 괄호 안의 쉼표는 보존.
        /// </summary>
        internal static List<string> SplitTopLevel(string value) {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(value)) return result;

            // Round and square brackets share one depth counter. A closing bracket without an
            // opening one is ignored, and an unclosed opening bracket stops every later comma from
            // splitting.
            int depth = 0;
            int start = 0;
            for (int i = 0; i < value.Length; i++) {
                char c = value[i];
                if (c == '(' || c == '[') {
                    depth++;
                } else if (c == ')' || c == ']') {
                    if (depth > 0) depth--;
                } else if (c == ',' && depth == 0) {
                    result.Add(value.Substring(start, i - start));
                    start = i + 1;
                }
            }
            // The text after the last comma is added here. Pieces that are blank after trimming,
            // such as those from ",," or a trailing comma, are dropped. Example: "A(1,2), B" gives
            // "A(1,2)" and "B".
            result.Add(value.Substring(start));

            return result.Select(x => x.Trim())
                         .Where(x => x.Length > 0)
                         .ToList();
        }

        /// <summary>원소 앞에 붙은 품목 번호(예: <c>1.</c>, <c>2)</c>) 제거</summary>
        internal static string StripItemNumber(string name) {
            // The pattern is anchored at the start, so only one leading number is removed.
            return string.IsNullOrEmpty(name) ? name : ItemNumberPattern.Replace(name, "");
        }

        /// <summary>회수 품목명 매칭용 정규화 — 공백·가운뎃점·(주) 제거, 영문 소문자화</summary>
        internal static string NormalizeName(string name) {
            if (string.IsNullOrWhiteSpace(name)) return "";
            // Whitespace is removed first, so "( 주 )" becomes "(주)" and is then removed as well;
            // both removals apply anywhere in the name.
            return WhitespacePattern.Replace(name, "")
                .Replace("·", "")
                .Replace("(주)", "")
                .ToLowerInvariant();
        }

        /// <summary>
        /// Higher numbers rank first in GetListAsync; LotDiffer falls to the default 0, below a
        /// risk-grade-only item.
        /// </summary>
        static int Strength(PushRecallMatchType type) {
            switch (type) {
                case PushRecallMatchType.LotMatch:
                    return 3;
                case PushRecallMatchType.ProductAll:
                    return 2;
                case PushRecallMatchType.RiskGrade:
                    return 1;
                default:
                    return 0;
            }
        }

        internal static bool HasRiskGrade(string grade) {
            if (string.IsNullOrWhiteSpace(grade)) return false;
            string t = grade.Trim();
            // After trimming, the listed placeholder values mean no grade, and any other non-blank
            // text counts as a risk.
            return t != "-" && t != "0" && t != "해당없음";
        }
    }
}
