using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HiraClient.Models;
using HiraClient.Requests;
using Microsoft.Extensions.Logging;

namespace HiraClient
{
    /// <summary>
    /// HIRA(요양기관업무포털) 클라이언트. 공동인증서로 로그인해 세션을 열고, 세션에서 입고내역·청구현황을 조회한다.
    /// 요청·응답은 Nexacro SSV 형식(<see cref="Ssv"/>)이다.
    /// </summary>
    public class HiraApiClient
    {
        private readonly ILogger<HiraApiClient> _logger;
        private readonly int _timeoutSeconds;

        public HiraApiClient(ILogger<HiraApiClient> logger, int timeoutSeconds)
        {
            _logger = logger;
            _timeoutSeconds = timeoutSeconds;
        }

        /// <summary>포털의 기본 주소(설정값). 화면 경로는 이 아래에 붙는다.</summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// 인증서를 읽어 로그인 원문에 서명하고 로그인한다. 인증서를 못 읽거나(비밀번호 오류 포함) 포털이 거절하면
        /// <see cref="HiraException"/>을 던진다.
        /// </summary>
        public async Task<HiraSession> LoginAsync(HiraCertificateMaterial material, CancellationToken cancellationToken = default)
        {
            Npki.Loaded cert;
            try
            {
                cert = string.Equals(material.CertType, HiraCertTypes.Pfx, StringComparison.OrdinalIgnoreCase)
                    ? Npki.LoadFromPfxBytes(Convert.FromBase64String(material.CertFile), material.Password)
                    : Npki.LoadFromDerAndKey(Convert.FromBase64String(material.CertFile), Convert.FromBase64String(material.KeyFile), material.Password);
            }
            catch (Exception ex)
            {
                throw new HiraException(HiraFailureCodes.Certificate,
                    $"인증서를 읽지 못했습니다. 인증서 비밀번호와 파일을 확인해 주세요. ({ex.Message})", ex);
            }

            var body = HiraRequests.LoginBody(HiraCmsSigner.SignLoginChallenge(cert.Certificate, cert.PrivateKey));
            var http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
            {
                BaseAddress = new Uri(BaseUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(_timeoutSeconds),
            };
            try
            {
                var res = await PostAsync(http, HiraRequests.Login, body, cancellationToken).ConfigureAwait(false);
                if (!IsOk(res))
                    throw new HiraException(CodeOf(res), res.ErrorMsg ?? "인증서 로그인이 거부되었습니다.");
                // 기관번호가 빠진 응답도 세션은 연다 — 확인 못 한 기관번호는 호출자가 거른다.
                res.Variables.TryGetValue("InstitutionNo", out var institutionNo);
                res.Variables.TryGetValue("OrganizationName", out var organizationName);
                var session = new HiraSession(http, institutionNo, organizationName);
                _logger.LogInformation("HIRA 로그인. 요양기관번호 {InstitutionNo} ({Name}), 개인키 {Algorithm}",
                    session.InstitutionNo, session.OrganizationName, cert.KeyAlgorithm);
                return session;
            }
            catch
            {
                http.Dispose();
                throw;
            }
        }

        private static async Task<Ssv.Response> PostAsync(HttpClient http, string path, string body, CancellationToken ct)
        {
            using (var content = new StringContent(body, Encoding.UTF8, "text/plain"))
            using (var res = await http.PostAsync(path, content, ct).ConfigureAwait(false))
            {
                if (!res.IsSuccessStatusCode)
                    throw new HiraException(HiraFailureCodes.Unavailable, $"HIRA 응답 오류 (HTTP {(int)res.StatusCode})");
                return Ssv.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        /// <summary>ErrorCode 0만 성공 — ErrorCode가 없는 응답은 포털 응답이 아니다.</summary>
        private static bool IsOk(Ssv.Response res) => res.ErrorCode == "0";

        private static string CodeOf(Ssv.Response res) => res.ErrorCode ?? HiraFailureCodes.Unavailable;

        private static string MessageOf(Ssv.Response res) => res.ErrorMsg ?? "HIRA 응답을 해석하지 못했습니다.";

        /// <summary>Dataset 행을 같은 이름(대소문자 무시)의 속성에 옮긴다. 빈 숫자 칸은 0으로 둔다.</summary>
        private static List<T> ReadRows<T>(Ssv.Response res, string dataset) where T : new()
        {
            var list = new List<T>();
            if (!res.Datasets.TryGetValue(dataset, out var ds)) return list;
            var props = typeof(T).GetProperties();
            foreach (var row in ds.Rows)
            {
                var item = new T();
                foreach (var p in props)
                {
                    var v = ds.Value(row, p.Name);
                    if (p.PropertyType == typeof(string)) p.SetValue(item, v);
                    else if (!string.IsNullOrWhiteSpace(v))
                        p.SetValue(item, Convert.ChangeType(v.Replace(",", "").Trim(), p.PropertyType, CultureInfo.InvariantCulture));
                }
                list.Add(item);
            }
            return list;
        }

        /// <summary>로그인된 세션. 쿠키로 이어지며, Dispose하면 연결을 닫는다.</summary>
        public sealed class HiraSession : IDisposable
        {
            private readonly HttpClient _http;
            private string _branchCode;

            internal HiraSession(HttpClient http, string institutionNo, string organizationName)
            {
                _http = http;
                InstitutionNo = institutionNo;
                OrganizationName = organizationName;
            }

            public string InstitutionNo { get; }
            public string OrganizationName { get; }

            /// <summary>관할 지원코드.</summary>
            public async Task<string> GetBranchCodeAsync(CancellationToken ct = default)
            {
                var res = await PostAsync(_http, HiraRequests.Branch, HiraRequests.SearchBody(), ct).ConfigureAwait(false);
                if (!IsOk(res)) throw new HiraException(CodeOf(res), MessageOf(res));
                res.Variables.TryGetValue("BranchCode", out _branchCode);
                return _branchCode;
            }

            /// <summary>심사진행과정 — 접수년월(yyyyMM) 한 달.</summary>
            public async Task<HiraClaimProgressResult> SearchClaimProgressAsync(string receiptMonth, CancellationToken ct = default)
            {
                var res = await PostAsync(_http, HiraRequests.ClaimProgress,
                    HiraRequests.SearchBody(("receiptMonth", receiptMonth)), ct).ConfigureAwait(false);
                return IsOk(res)
                    ? new HiraClaimProgressResult { IsSuccess = true, Rows = ReadRows<HiraClaimProgressRow>(res, "dsProgress") }
                    : new HiraClaimProgressResult { FailureCode = CodeOf(res), Message = MessageOf(res) };
            }

            /// <summary>
            /// 미청구 안내·반송·불능을 각각 조회한다(반송·안내는 fromMonth~toMonth, 불능은 그 가운데 최근 6개월).
            /// 한 조회의 실패는 그 이름으로 시작하는 Errors 줄이 되고, 세 조회가 모두 실패하면 Errors 없이 실패다.
            /// </summary>
            public async Task<HiraUnclaimedResult> SearchUnclaimedAsync(string fromMonth, string toMonth, CancellationToken ct = default)
            {
                var result = new HiraUnclaimedResult { BranchCode = _branchCode, FromMonth = fromMonth, ToMonth = toMonth };
                var failures = new List<(string Code, string Message)>();

                var notes = await SearchPartAsync(HiraRequests.UnclaimedNotes, fromMonth, toMonth, "미청구", result, failures, ct).ConfigureAwait(false);
                if (notes != null && notes.Datasets.TryGetValue("dsNotes", out var ds))
                    result.UnclaimedNotes = ds.Rows.Select(r => ds.Value(r, "NOTE")).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

                var returned = await SearchPartAsync(HiraRequests.ReturnedClaims, fromMonth, toMonth, "반송", result, failures, ct).ConfigureAwait(false);
                if (returned != null) result.Returned = ReadRows<HiraReturnedClaimRow>(returned, "dsReturned");

                var unpayable = await SearchPartAsync(HiraRequests.UnpayableClaims, ClampToLastMonths(fromMonth, toMonth, 6), toMonth,
                    "불능", result, failures, ct).ConfigureAwait(false);
                if (unpayable != null) result.Unpayable = ReadRows<HiraUnpayableClaimRow>(unpayable, "dsUnpayable");

                result.IsSuccess = failures.Count == 0;
                if (failures.Count > 0)
                {
                    result.FailureCode = failures[0].Code;
                    result.Message = string.Join(" | ", failures.Select(f => f.Message));
                }
                // 한 곳도 받지 못했으면 부분 실패가 아니라 전체 실패다.
                if (failures.Count == 3) result.Errors.Clear();
                return result;
            }

            private async Task<Ssv.Response> SearchPartAsync(string path, string fromMonth, string toMonth, string part,
                HiraUnclaimedResult result, List<(string Code, string Message)> failures, CancellationToken ct)
            {
                Ssv.Response res;
                try
                {
                    res = await PostAsync(_http, path, HiraRequests.SearchBody(("fromMonth", fromMonth), ("toMonth", toMonth)), ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    failures.Add(((ex as HiraException)?.Code ?? HiraFailureCodes.Unavailable, ex.Message));
                    result.Errors.Add(part + ": " + ex.Message);
                    return null;
                }
                if (IsOk(res)) return res;
                failures.Add((CodeOf(res), MessageOf(res)));
                result.Errors.Add(part + ": " + CodeOf(res) + " " + MessageOf(res));
                return null;
            }

            /// <summary>입고내역 — 공급일자 StartDate~EndDate(yyyyMMdd).</summary>
            public async Task<HiraReceiptResult> SearchReceiptsAsync(HiraReceiptRequest request, CancellationToken ct = default)
            {
                var res = await PostAsync(_http, HiraRequests.Receipts,
                    HiraRequests.SearchBody(("fromDate", request.StartDate), ("toDate", request.EndDate)), ct).ConfigureAwait(false);
                return IsOk(res)
                    ? new HiraReceiptResult { IsSuccess = true, Details = ReadRows<HiraReceiptDetail>(res, "dsReceipts") }
                    : new HiraReceiptResult { FailureCode = CodeOf(res), Message = MessageOf(res) };
            }

            /// <summary>
            /// fromMonth~toMonth(yyyyMM)를 끝에서 months개월로 줄인 시작월. 예: 202601~202612, 6 → 202607;
            /// 범위가 그보다 짧으면 fromMonth 그대로.
            /// </summary>
            public static string ClampToLastMonths(string fromMonth, string toMonth, int months)
            {
                var start = DateTime.ParseExact(toMonth, "yyyyMM", CultureInfo.InvariantCulture)
                    .AddMonths(-(months - 1)).ToString("yyyyMM", CultureInfo.InvariantCulture);
                return string.CompareOrdinal(fromMonth, start) > 0 ? fromMonth : start;
            }

            public void Dispose() => _http.Dispose();
        }
    }
}
