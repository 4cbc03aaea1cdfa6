/*
 * Runs a manual collection for a period the user chooses. It first checks the "CollectTransfer"
 * consent, then turns the request into a date range with ResolveRange. If the range is valid, it
 * hands the range to WarehousingCollector.CollectAsync and maps that result, including the claim
 * sub-result, into ResPushCollectResult. When consent is missing or the range is invalid, it
 * returns an unsuccessful result and the collector is never called.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PushCollect;
using PushQuery.Models;
using Repository.Interfaces;

namespace PushQuery
{
    /// <summary>
    /// 업무화면 "자료 가져오기" 수동 수집 Service.
    ///
    /// 사용자가 지정한 기간을 즉시 수집합니다.
    /// </summary>
    public class ManualCollectService
    {
        /// <summary>
        /// The default window is from end minus 6 days up to end, which covers 7 days counting both
        /// ends.
        /// </summary>
        private const int DefaultRangeDays = 7;

        /// <summary>
        /// This is the message returned when the consent check fails. It is public so callers can
        /// recognise this case.
        /// </summary>
        public const string NotAgreedMessage = "자료 가져오기에 동의하지 않으셨습니다. 설정에서 동의해 주세요.";

        private readonly WarehousingCollector _collector;
        private readonly IDataConsentRepository _consents;

        public ManualCollectService(
            WarehousingCollector collector,
            IDataConsentRepository consents)
        {
            _collector = collector;
            _consents = consents;
        }

        public async Task<ResPushCollectResult> CollectAsync(
            string institutionNo,
            ReqPushCollect req,
            DateTime? today = null,
            CancellationToken ct = default)
        {
            // 수집 동의가 있어야 수집을 진행합니다.
            if (!_consents.IsAgreed(institutionNo, "CollectTransfer"))
            {
                // No dates are set here because the range is not resolved until after the consent
                // check.
                return new ResPushCollectResult
                {
                    InstitutionNo = institutionNo,
                    IsSuccess = false,
                    Message = NotAgreedMessage
                };
            }

            // The time of day is dropped so the default end date is a whole day. Passing today
            // pins it to a fixed day.
            var baseDate = (today ?? DateTime.Today).Date;
            var (from, to, error) = ResolveRange(req, baseDate);
            if (error != null)
            {
                // Parsing failed, so the raw request strings are echoed back as given. A null req
                // gives null dates.
                return new ResPushCollectResult
                {
                    InstitutionNo = institutionNo,
                    FromDate = req?.StartDate,
                    ToDate = req?.EndDate,
                    IsSuccess = false,
                    Message = error
                };
            }

            // 기존 수집 코드를 통해 입고 수집과 청구내역 수집을 처리합니다.
            var r = await _collector.CollectAsync(institutionNo, from, to, ct, true).ConfigureAwait(false);

            // The resolved dates are returned in yyyyMMdd form. AppliedCount takes the collector's
            // InsertedCount.
            return new ResPushCollectResult
            {
                InstitutionNo = institutionNo,
                FromDate = from.ToString("yyyyMMdd"),
                ToDate = to.ToString("yyyyMMdd"),
                FetchedCount = r.FetchedCount,
                AppliedCount = r.InsertedCount,
                ChunkCount = r.ChunkCount,
                IsSuccess = r.IsSuccess,
                Message = r.Message,
                Claim = ToClaimDto(r.Claim)
            };
        }

        /// <summary>
        /// A null claim result maps to a null Claim. The message comes from claim.Describe() rather
        /// than a stored field.
        /// </summary>
        private static ResPushClaimCollectResult ToClaimDto(ClaimCollector.Result claim)
        {
            if (claim == null) return null;
            return new ResPushClaimCollectResult
            {
                FromMonth = claim.FromMonth,
                ToMonth = claim.ToMonth,
                ProgressCount = claim.ProgressFetched,
                ProgressInserted = claim.ProgressInserted,
                ProgressUpdated = claim.ProgressUpdated,
                ReturnedCount = claim.ReturnedCount,
                UnpayableCount = claim.UnpayableCount,
                NoteCount = claim.NoteCount,
                IsSuccess = claim.IsSuccess,
                FailureCode = claim.FailureCode,
                Message = claim.Describe()
            };
        }

        /// <summary>
        /// 요청 기간을 (from, to, error)로 환산.
        /// 종료일 미입력 → 오늘까지. 시작일이 없으면 종료-6일(7일창).
        /// 형식 오류/역전이면 error 문자열.
        /// </summary>
        internal static (DateTime from, DateTime to, string error) ResolveRange(ReqPushCollect req, DateTime today)
        {
            // A blank value means use the default, but a non-blank value that ParseYmd cannot read
            // is an error rather than being ignored.
            var hasStart = !string.IsNullOrWhiteSpace(req?.StartDate);
            var hasEnd = !string.IsNullOrWhiteSpace(req?.EndDate);

            var parsedStart = WarehousingQueryService.ParseYmd(req?.StartDate);
            var parsedEnd = WarehousingQueryService.ParseYmd(req?.EndDate);

            if (hasStart && !parsedStart.HasValue)
                return (default, default, "시작일은 yyyyMMdd 형식이어야 합니다.");
            if (hasEnd && !parsedEnd.HasValue)
                return (default, default, "종료일은 yyyyMMdd 형식이어야 합니다.");

            // With no input and the base on day 20, the range is day 14 to day 20. With only an
            // end of day 10, the range is day 4 to day 10.
            var to = parsedEnd ?? today;
            var from = parsedStart ?? to.AddDays(-(DefaultRangeDays - 1));

            // A start equal to the end is allowed and collects a single day. A start given alone
            // that is later than today fails here.
            if (from > to)
                return (default, default, "시작일이 종료일보다 늦을 수 없습니다.");

            return (from, to, null);
        }
    }
}
