/*
 * Answers a fixed set of local JSON endpoints for a WebView2 page by intercepting resource
 * requests whose path contains a push segment. ShouldHandle and HandleAsync normalize the URL the
 * same way: everything before the last push segment is dropped, and a trailing numeric segment is
 * removed and kept as an id. HandleAsync switches on the normalized path, and each handler checks
 * the HTTP method, resolves the institution number from the stored certificate, resolves services
 * from ServiceResolver and writes one envelope through Respond. Every envelope carries data,
 * isSuccess, message, messages and responseCode and goes out with HTTP 200, so callers read the
 * outcome from isSuccess. Exceptions that escape a handler become a failure envelope carrying the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AgentModel.Model.PushPush;
using AgentModel.Interfaces;
using Autofac;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NLog;
using BeltaDex.Scheduler.Interfaces;
using PushCollect;
using PushQuery;
using PushQuery.Models;
using PushQuery.Reference;
using PushSync;
using Repository.Interfaces;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// /push/* 로 들어오는 요청 중
    /// 로컬에서 처리할 경로를 가로채 WebView2 에 JSON 으로 응답한다.
    ///
    /// 조회·포맷은 PushQuery 서비스가 맡는다.
    /// 이 클래스는 인증서 본문 읽기 · 수집 · 자료전송 동의(Repository) ·
    /// 현재 PC 인증서 기관번호 해석을 맡는다.
    ///
    /// 라우트:
    ///   GET  /push                                조제내역
    ///   GET  /push/summary?groupBy=               기간별 사용량
    ///   GET  /push/expiration?bucket=&amp;keyword=    유효기한 임박 품목
    ///   GET  /push/claim-progress[/saved]         청구완료현황
    ///   GET  /push/claim-unclaimed[/saved]        미청구입고
    ///   GET  /push/mode                           로컬 모드 여부
    ///   GET/POST/DELETE  /push/certificate        인증서 조회/등록/해제
    ///   GET  /push/drug-price                     조회
    ///   PUT  /push/drug-price/process             처리 상태 표시
    ///   GET  /push/recall                         회수·폐기
    ///   PUT  /push/recall/process                 처리 상태 표시
    ///   POST /push/collect                        수집
    ///   GET/POST/PUT/DELETE  /push/collect-schedule[/{id}]  수집 스케줄
    ///   GET/PUT  /push/consent                    자료 전송 동의
    ///   DELETE   /push/consent/data               수집 자료 삭제
    /// </summary>
    public static class PushLocalApiRouter
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by every Respond call. The camelCase resolver only changes typed models from the
        /// services, because the anonymous envelopes already use lowercase names. Including nulls
        /// keeps every key present in the JSON even when its value is empty.
        /// </summary>
        static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            // 기존 클라이언트 호환: null 필드(조제일시 등)는 그대로 null 로 내려간다.
            NullValueHandling = NullValueHandling.Include
        };

        /// <summary>
        /// The routes ShouldHandle claims, compared case-insensitively after NormalizePath and
        /// StripTrailingId. This set and the switch in HandleAsync must list the same paths; a path
        /// that is only in the set is intercepted but gets no response.
        /// </summary>
        static readonly HashSet<string> LocalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "/push/certificate",
            "/push",
            "/push/summary",
            "/push/expiration",
            "/push/claim-progress/saved",
            "/push/claim-unclaimed/saved",
            "/push/claim-progress",
            "/push/claim-unclaimed",
            "/push/mode",
            "/push/drug-price",
            "/push/drug-price/process",
            "/push/recall",
            "/push/recall/process",
            "/push/collect",
            "/push/collect-schedule",
            "/push/consent",
            "/push/consent/data"
        };

        /// <summary>
        /// Applies the same normalization as HandleAsync, so /app/push/collect-schedule/152 is
        /// claimed because it reduces to /push/collect-schedule.
        /// </summary>
        public static bool ShouldHandle(Uri uri)
        {
            if (uri == null) return false;
            return LocalPaths.Contains(StripTrailingId(NormalizePath(uri)));
        }

        /// <summary>후행 숫자(ID) 세그먼트를 제거한다. collect-schedule/152 → collect-schedule</summary>
        internal static string StripTrailingId(string path)
        {
            // Example: /push/collect-schedule/152 has its last slash before 152, which is all
            // digits, so the result is /push/collect-schedule. Any route with a numeric tail is
            // reduced this way, so /push/summary/5 also matches /push/summary.
            var slash = path.LastIndexOf('/');
            // A slash at index 0 or none means a single segment such as /push, which is never
            // shortened; a trailing slash leaves nothing to test.
            if (slash <= 0 || slash == path.Length - 1) return path;
            var last = path.Substring(slash + 1);
            return IsDigits(last) ? path.Substring(0, slash) : path;
        }

        static bool IsDigits(string value)
        {
            // An empty segment is not treated as an id. Only ASCII 0 to 9 count, so signs, spaces
            // and other digit characters keep the segment.
            if (value.Length == 0) return false;
            foreach (var ch in value) if (ch < '0' || ch > '9') return false;
            return true;
        }

        /// <summary>후행 숫자 세그먼트. collect-schedule/152 → 152</summary>
        static long? TrailingId(string path)
        {
            // Uses the same slash rules as StripTrailingId so that the id always matches the
            // segment that was removed.
            var slash = path.LastIndexOf('/');
            if (slash <= 0 || slash == path.Length - 1) return null;
            var last = path.Substring(slash + 1);
            // A digit run too long for a long, such as twenty digits, fails TryParse and gives
            // null even though StripTrailingId still removed it. Such a GET on collect-schedule
            // therefore returns the list rather than one item.
            return IsDigits(last) && long.TryParse(last, out var id) ? id : (long?)null;
        }

        /// <summary>
        /// /push 앞 경로를 잘라 /push… 만 남긴다.
        /// </summary>
        internal static string NormalizePath(Uri uri)
        {
            // Trailing slashes are removed first, so /push/ and /push take the same route.
            var path = uri.AbsolutePath.TrimEnd('/');
            var segs = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The exact-case search runs first, and the case-insensitive search below is used only
            // when no segment is exactly push. The last match wins, so /push/a/push/summary keeps
            // only /push/summary.
            var i = Array.LastIndexOf(segs, "push");
            if (i < 0) i = Array.FindLastIndex(segs, s => string.Equals(s, "push", StringComparison.OrdinalIgnoreCase));
            // With no push segment the trimmed path comes back unchanged. It matches no entry in
            // LocalPaths, so ShouldHandle returns false for it.
            if (i < 0) return path;
            // Segments are joined again with single slashes, so repeated or empty slashes in the
            // original path disappear. Example: /x//push/recall/ becomes /push/recall.
            return "/" + string.Join("/", segs.Skip(i));
        }

        /// <summary>
        /// Entry point for an intercepted request. The path decides which handler runs, and each
        /// handler decides whether its method is supported. Unmatched paths and unsupported methods
        /// leave args.Response unset.
        /// </summary>
        public static async Task HandleAsync(CoreWebView2Environment environment, CoreWebView2WebResourceRequestedEventArgs args)
        {
            try
            {
                // Parsing happens inside the try block, so a malformed URI is reported as a
                // failure envelope instead of escaping to the caller.
                var uri = new Uri(args.Request.Uri);
                var rawPath = NormalizePath(uri);
                var path = StripTrailingId(rawPath);
                // The id is read from rawPath before stripping. Only the collect-schedule handler
                // uses it; other routes ignore a numeric tail.
                var scheduleId = TrailingId(rawPath);
                // A missing method counts as GET. Upper-casing lets each handler compare against
                // GET, PUT, POST and DELETE directly.
                var method = (args.Request.Method ?? "GET").ToUpperInvariant();

                // Lower-casing here matches the case-insensitive set in ShouldHandle, so
                // /PUSH/Mode reaches the same case as /push/mode.
                switch (path.ToLowerInvariant())
                {
                    case "/push":
                        HandleList(environment, args, uri, method);
                        break;
                    case "/push/summary":
                        HandleSummary(environment, args, uri, method);
                        break;
                case "/push/expiration":
                    HandleExpiration(environment, args, uri, method);
                    break;
                    case "/push/claim-progress/saved":
                    HandleClaimProgress(environment, args, uri, method);
                        break;
                    case "/push/claim-unclaimed/saved":
                        HandleClaimUnclaimed(environment, args, uri, method);
                        break;
                    case "/push/claim-progress":
                    await HandleClaimProgressLiveAsync(environment, args, uri, method);
                        break;
                    case "/push/claim-unclaimed":
                    await HandleClaimUnclaimedLiveAsync(environment, args, uri, method);
                        break;
                    case "/push/mode":
                        HandleMode(environment, args, method);
                        break;
                    case "/push/certificate":
                        await HandleCertificateAsync(environment, args, method);
                        break;
                    case "/push/drug-price":
                        await HandleDrugPriceAsync(environment, args, uri, method);
                        break;
                    case "/push/drug-price/process":
                        HandleDrugPriceProcess(environment, args, method);
                        break;
                    case "/push/recall":
                        await HandleRecallAsync(environment, args, uri, method);
                        break;
                    case "/push/recall/process":
                        HandleRecallProcess(environment, args, method);
                        break;
                case "/push/collect":
                    await HandleCollectAsync(environment, args, method);
                    break;
                case "/push/collect-schedule":
                    HandleCollectSchedule(environment, args, method, scheduleId);
                    break;
                case "/push/consent":
                    HandleConsent(environment, args, method);
                    break;
                case "/push/consent/data":
                    HandleConsentData(environment, args, method);
                    break;
                }
            }
            catch (Exception ex)
            {
                // Catches body deserialization errors, service errors and resolver failures from
                // every handler. A handler that already wrote a response has it replaced by this
                // failure.
                logger.Error(ex, "[PushLocalApi] 로컬 처리 실패");
                Respond(environment, args, Failure("요청 처리 중 오류가 발생했습니다. (" + ex.Message + ")"));
            }
        }

        // ─────────────────────────────────────────────────────────────
        // 인증서
        // ─────────────────────────────────────────────────────────────

        static async Task HandleCertificateAsync(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, string method)
        {
            // GET reports the stored certificate or a 404 envelope, DELETE removes it and answers
            // success with null data, and POST registers a new one from the body. Any other method
            // writes nothing.
            var service = ServiceResolver.Resolve<LocalCertificateService>();
            switch (method)
            {
                case "GET":
                    var info = service.Get();
                    Respond(environment, args, info == null
                        ? NotFound("등록된 인증서가 없습니다.")
                        : Success(info));
                    break;
                case "DELETE":
                    service.Delete();
                    Respond(environment, args, Success<object>(null));
                    break;
                case "POST":
                    await HandleRegisterAsync(environment, args, service);
                    break;
            }
        }

        static async Task HandleRegisterAsync(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, LocalCertificateService service)
        {
            // An empty or whitespace body is rejected before deserialization, so RegisterAsync
            // never receives a request built from no input.
            var body = ReadBody(args.Request.Content);
            if (string.IsNullOrWhiteSpace(body))
            {
                Respond(environment, args, Failure("요청 본문이 비어 있습니다."));
                return;
            }
            var request = JsonConvert.DeserializeObject<RegisterRequest>(body);
            // The business number saved in user settings is passed along with the request so that
            // registration can check or use it. The result's IsSuccess decides between the info
            // and its message.
            var stored = ServiceResolver.Resolve<IUserSettingProvider>().GetUserBizNo();
            var result = await service.RegisterAsync(request, stored);
            Respond(environment, args, result.IsSuccess ? Success(result.Info) : Failure(result.Message));
        }

        // ─────────────────────────────────────────────────────────────
        // 조회 (읽기·포맷은 PushQuery)
        // ─────────────────────────────────────────────────────────────

        static void HandleList(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, Uri uri, string method)
        {
            // Read-only route: only GET produces a response.
            if (method != "GET") return;
            // Every data route is scoped to the institution number of the current certificate.
            // Without one, a NoCertificate failure is returned before any service is resolved.
            var institutionNo = ResolveInstitutionNo();
            if (institutionNo == null)
            {
                Respond(environment, args, NoCertificate());
                return;
            }
            var q = ParseQuery(uri);
            var service = ServiceResolver.Resolve<WarehousingQueryService>();
            // Paging, date range, supplier and sort filters all come from the query string through
            // ToListQuery, with page 1 and size 100 as defaults.
            Respond(environment, args, Success(service.GetList(institutionNo, ToListQuery(q))));
        }

        static void HandleSummary(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, Uri uri, string method)
        {
            if (method != "GET") return;
            var institutionNo = ResolveInstitutionNo();
            if (institutionNo == null)
            {
                Respond(environment, args, NoCertificate());
                return;
            }
            var q = ParseQuery(uri);
            // Grouping defaults to date when the parameter is absent or blank. Any other value is
            // passed to GetSummary unchanged.
            var groupBy = Get(q, "groupBy") ?? "date";
            var service = ServiceResolver.Resolve<WarehousingQueryService>();
            Respond(environment, args, Success(service.GetSummary(institutionNo, groupBy, ToListQuery(q))));
        }

        static void HandleExpiration(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, Uri uri, string method)
        {
            if (method != "GET") return;
            var institutionNo = ResolveInstitutionNo();
            if (institutionNo == null)
            {
                Respond(environment, args, NoCertificate());
                return;
            }
            var q = ParseQuery(uri);
            var service = ServiceResolver.Resolve<ExpirationQueryService>();
            // The bucket filter is applied only when the query value is an integer that is a
            // defined PushExpirationBucket member. Example: bucket=abc or a number outside the
            // enum leaves bucket null, and keyword may also be null.
            PushExpirationBucket? bucket = null;
            if (int.TryParse(Get(q, "bucket"), out var b) && Enum.IsDefined(typeof(PushExpirationBucket), b))
                bucket = (PushExpirationBucket)b;
            Respond(environment, args, Success(service.GetList(institutionNo, bucket, Get(q, "keyword"))));
        }

        static void HandleClaimProgress(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, Uri uri, string method)
        {
            // The saved variants read stored claim data. Each passes null as the last argument and
            // maps the service result to the tuple HandleClaim expects.
            HandleClaim(environment, args, uri, method, (service, institutionNo, q) =>
            {
                var r = service.GetSavedProgress(institutionNo, Get(q, "fromMonth"), Get(q, "toMonth"), null);
                return (r.IsSuccess, r.Data, r.Message);
            });
        }

        static void HandleClaimUnclaimed(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, Uri uri, string method)
        {
            HandleClaim(environment, args, uri, method, (service, institutionNo, q) =>
            {
                var r = service.GetSavedUnclaimed(institutionNo, Get(q, "fromMonth"), Get(q, "toMonth"), null);
                return (r.IsSuccess, r.Data, r.Message);
            });
        }

        /// <summary>
        /// Common flow for the saved claim routes: a GET check, then the certificate check, then
        /// the delegate, then one response. A successful result keeps the service's own message
        /// instead of OK.
        /// </summary>
        static void HandleClaim(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, Uri uri, string method,
            Func<ClaimQueryService, string, Dictionary<string, string>, (bool ok, object data, string msg)> run)
        {
            if (method != "GET") return;
            var institutionNo = ResolveInstitutionNo();
            if (institutionNo == null)
            {
                Respond(environment, args, NoCertificate());
                return;
            }
            var service = ServiceResolver.Resolve<ClaimQueryService>();
            // The query is parsed only after the certificate check, so a request without a
            // certificate never reaches the delegate.
            var (ok, data, msg) = run(service, institutionNo, ParseQuery(uri));
            Respond(environment, args, ok ? SuccessWithMessage(data, msg) : Failure(msg));
        }

        static Task HandleClaimProgressLiveAsync(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, Uri uri, string method)
        {
            // The live variants call the remote-facing service asynchronously. Data is cast to
            // object so both result types fit the shared tuple.
            return HandleClaimLiveAsync(environment, args, uri, method, async (svc, no, q) =>
            {
                var r = await svc.GetProgressAsync(no, Get(q, "fromMonth"), Get(q, "toMonth")).ConfigureAwait(false);
                return (r.IsSuccess, (object)r.Data, r.Message);
            });
        }

        static Task HandleClaimUnclaimedLiveAsync(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, Uri uri, string method)
        {
            return HandleClaimLiveAsync(environment, args, uri, method, async (svc, no, q) =>
            {
                var r = await svc.GetUnclaimedAsync(no, Get(q, "fromMonth"), Get(q, "toMonth")).ConfigureAwait(false);
                return (r.IsSuccess, (object)r.Data, r.Message);
            });
        }

        /// <summary>
        /// Same shape as HandleClaim, but the service is resolved from its own scope and awaited.
        /// </summary>
        static async Task HandleClaimLiveAsync(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, Uri uri, string method,
            Func<ClaimLiveService, string, Dictionary<string, string>, Task<(bool ok, object data, string msg)>> run)
        {
            if (method != "GET") return;
            var institutionNo = ResolveInstitutionNo();
            if (institutionNo == null)
            {
                Respond(environment, args, NoCertificate());
                return;
            }
            // The scope lives until the response is written, so ClaimLiveService and anything it
            // depends on stay alive for the whole call and are released right after.
            using (var scope = ServiceResolver.BeginScope())
            {
                var service = scope.Resolve<ClaimLiveService>();
                var (ok, data, msg) = await run(service, institutionNo, ParseQuery(uri)).ConfigureAwait(false);
                Respond(environment, args, ok ? SuccessWithMessage(data, msg) : Failure(msg));
            }
        }

        /// <summary>
        /// 실행 모드 안내. 로컬(HIRA 직거래) 모드임을 알린다.
        /// </summary>
        static void HandleMode(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, string method)
        {
            if (method != "GET") return;
            // Fixed payload that needs no certificate, so the page can check its mode before
            // anything is registered.
            Respond(environment, args, Success(new { mode = "hira-direct-local", isLocal = true }));
        }

        static async Task HandleDrugPriceAsync(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, Uri uri, string method)
        {
            if (method != "GET") return;
            var institutionNo = ResolveInstitutionNo();
            if (institutionNo == null)
            {
                Respond(environment, args, NoCertificate());
                return;
            }
            var q = ParseQuery(uri);
            try
            {
                var service = ServiceResolver.Resolve<DrugPriceQueryService>();
                // Months defaults to 12, and each flag is true only when its query value is the
                // text true. Keyword and the applied date bounds stay null when they are missing.
                var result = await service.GetListAsync(institutionNo, new DrugPriceQuery
                {
                    Months = GetInt(q, "months", 12),
                    OnlyUnprocessed = GetBool(q, "onlyUnprocessed"),
                    OnlyPriceCut = GetBool(q, "onlyPriceCut"),
                    IncludeEmpty = GetBool(q, "includeEmpty"),
                    OnlyUpcoming = GetBool(q, "onlyUpcoming"),
                    Keyword = Get(q, "keyword"),
                    AppliedFrom = Get(q, "appliedFrom"),
                    AppliedTo = Get(q, "appliedTo")
                });
                Respond(environment, args, Success(result));
            }
            catch (ReferenceUnavailableException ex)
            {
                // Reference data failures are answered here with a retry message. Other exceptions
                // still reach the generic handler in HandleAsync.
                Respond(environment, args, ReferenceUnavailable(ex));
            }
        }

        static void HandleDrugPriceProcess(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, string method)
        {
            // Marking a price item as processed is a PUT only, scoped to the certificate's
            // institution.
            if (method != "PUT") return;
            var institutionNo = ResolveInstitutionNo();
            if (institutionNo == null)
            {
                Respond(environment, args, NoCertificate());
                return;
            }
            // A null result means the body was empty. A body that is not valid JSON throws instead
            // and ends in the generic failure.
            var request = ReadJson<DrugPriceProcessRequest>(args);
            if (request == null)
            {
                Respond(environment, args, Failure("요청 본문이 비어 있습니다."));
                return;
            }

            var service = ServiceResolver.Resolve<ProcessStatusService>();
            // The EDI code and flag are passed through unchanged. The outcome goes through
            // RespondProcess so the service's result code reaches the page.
            var result = service.SetDrugPriceProcessed(institutionNo, request.EdiCode, request.IsProcessed);
            RespondProcess(environment, args, result);
        }

        static async Task HandleRecallAsync(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, Uri uri, string method)
        {
            if (method != "GET") return;
            var institutionNo = ResolveInstitutionNo();
            if (institutionNo == null)
            {
                Respond(environment, args, NoCertificate());
                return;
            }
            var q = ParseQuery(uri);
            try
            {
                var service = ServiceResolver.Resolve<RecallQueryService>();
                // Months defaults to 0 here, unlike the price route's 12. The unprocessed and lot
                // flags need the literal true.
                var result = await service.GetListAsync(institutionNo, GetInt(q, "months", 0),
                    GetBool(q, "onlyUnprocessed"), GetBool(q, "includeLotDiffer"));
                Respond(environment, args, Success(result));
            }
            catch (ReferenceUnavailableException ex)
            {
                Respond(environment, args, ReferenceUnavailable(ex));
            }
        }

        static void HandleRecallProcess(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, string method)
        {
            if (method != "PUT") return;
            var institutionNo = ResolveInstitutionNo();
            if (institutionNo == null)
            {
                Respond(environment, args, NoCertificate());
                return;
            }
            var request = ReadJson<RecallProcessRequest>(args);
            if (request == null)
            {
                Respond(environment, args, Failure("요청 본문이 비어 있습니다."));
                return;
            }

            var service = ServiceResolver.Resolve<ProcessStatusService>();
            // Several recall rows are marked in one call through the Ids list. An absent Ids field
            // reaches the service as an empty list.
            var result = service.SetRecallProcessed(institutionNo, request.Ids, request.IsProcessed);
            RespondProcess(environment, args, result);
        }

        /// <summary>
        /// Turns a ProcessResult into the envelope. Success sends data true; failure sends data
        /// false with the service's message and its ResultCode in place of the fixed 400 that
        /// Failure would use.
        /// </summary>
        static void RespondProcess(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, ProcessResult result)
        {
            Respond(environment, args, result.IsSuccess
                ? Success(true)
                : new { data = false, isSuccess = false, message = result.Message, messages = (string[])null, responseCode = result.ResultCode });
        }

        /// <summary>
        /// Returns null for a missing or blank body so callers can choose between rejecting it and
        /// using a default. Malformed JSON throws from DeserializeObject.
        /// </summary>
        static T ReadJson<T>(CoreWebView2WebResourceRequestedEventArgs args) where T : class
        {
            var body = ReadBody(args.Request.Content);
            return string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject<T>(body);
        }

        // ─────────────────────────────────────────────────────────────
        // 수집
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// 수집 요청. 결과를 돌려주고, 반영된 건이 있으면 동기화를 요청한다.
        /// </summary>
        static async Task HandleCollectAsync(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, string method)
        {
            if (method != "POST") return;
            var institutionNo = ResolveInstitutionNo();
            if (institutionNo == null)
            {
                Respond(environment, args, NoCertificate());
                return;
            }
            // An empty body still triggers a collection, using the default ReqPushCollect
            // settings.
            var request = ReadJson<ReqPushCollect>(args) ?? new ReqPushCollect();
            var service = ServiceResolver.Resolve<ManualCollectService>();
            var result = await service.CollectAsync(institutionNo, request);
            // The result is sent even when result.IsSuccess is false, wrapped in a success
            // envelope, so the page reads the collection outcome from data.
            Respond(environment, args, Success(result));

            // Sync is requested only after the response is set and only when at least one row was
            // applied. Example: AppliedCount 0 or a failed collect sends no sync request.
            if (result.IsSuccess && result.AppliedCount > 0)
                TryRequestSync();
        }

        /// <summary>수집 직후 동기화를 요청한다. 실패하면 경고만 남긴다.</summary>
        static void TryRequestSync()
        {
            // Any failure is logged and swallowed. Otherwise the generic catch in HandleAsync
            // would replace the collect result already sent with a failure envelope.
            try
            {
                ServiceResolver.Resolve<ILocalSyncScheduler>().RequestSyncNow();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[PushLocalApi] 수집 직후 동기화 요청 실패");
            }
        }

        /// <summary>
        /// 수집 스케줄 조회/등록/수정/삭제.
        /// POST   /collect-schedule          등록
        /// PUT    /collect-schedule/{id}     수정
        /// DELETE /collect-schedule/{id}     삭제
        /// </summary>
        static void HandleCollectSchedule(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, string method, long? scheduleId)
        {
            // Without a certificate, a plain GET list answers an empty list so the screen can
            // render. Single-item GET, POST, PUT and DELETE answer NoCertificate.
            var institutionNo = ResolveInstitutionNo();
            if (institutionNo == null)
            {
                if (method == "GET" && !scheduleId.HasValue)
                    Respond(environment, args, Success(new List<ResPushCollectSchedule>()));
                else Respond(environment, args, NoCertificate());
                return;
            }
            var service = ServiceResolver.Resolve<CollectScheduleQueryService>();

            switch (method)
            {
                case "GET":
                    // No id means list all schedules; with an id, only that schedule is fetched
                    // and its ScheduleResult is mapped through ToResponse.
                    if (!scheduleId.HasValue)
                        Respond(environment, args, Success(service.GetList(institutionNo)));
                    else Respond(environment, args, ToResponse(service.Get(institutionNo, scheduleId.Value)));
                    return;
                case "POST":
                    // Creation passes a literal true and the current CollectTransfer consent
                    // state, read at request time. The body may be null here and is handed to
                    // Create as is.
                    var created = service.Create(institutionNo, ReadJson<ReqPushCollectSchedule>(args),
                        true, IsAgreed(institutionNo));
                    Respond(environment, args, ToResponse(created));
                    return;
                case "PUT":
                    // Update and delete need the numeric tail from the URL; without it a 400
                    // failure is returned and the service is not called.
                    if (!scheduleId.HasValue) { Respond(environment, args, Failure("스케줄 번호가 없습니다.")); return; }
                    Respond(environment, args, ToResponse(service.Update(institutionNo, scheduleId.Value,
                        ReadJson<ReqPushCollectSchedule>(args))));
                    return;
                case "DELETE":
                    if (!scheduleId.HasValue) { Respond(environment, args, Failure("스케줄 번호가 없습니다.")); return; }
                    Respond(environment, args, ToResponse(service.Delete(institutionNo, scheduleId.Value)));
                    return;
            }
        }

        /// <summary>
        /// Like RespondProcess, but a successful result carries the schedule data and a failed one
        /// carries the service's ResultCode with null data.
        /// </summary>
        static object ToResponse(ScheduleResult result)
        {
            return result.IsSuccess
                ? Success(result.Data)
                : new { data = (object)null, isSuccess = false, message = result.Message,
                    messages = (string[])null, responseCode = result.ResultCode };
        }

        /// <summary>수집·전송 동의. GET 현재 상태 / PUT 동의 또는 철회.</summary>
        static void HandleConsent(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, string method)
        {
            // All consent records here use the CollectTransfer kind. GET works without a
            // certificate, while PUT requires one.
            var repo = ServiceResolver.Resolve<IDataConsentRepository>();

            if (method == "GET")
            {
                var institutionNo = ResolveInstitutionNo();
                // Without a certificate the current record is read regardless of institution; with
                // one the record for that institution is read.
                var consent = institutionNo == null
                    ? repo.GetCurrent("CollectTransfer")
                    : repo.Get(institutionNo, "CollectTransfer");
                Respond(environment, args, Success<object>(ToConsentInfo(consent)));
                return;
            }

            if (method != "PUT") return;

            var institutionNo2 = ResolveInstitutionNo();
            if (institutionNo2 == null)
            {
                Respond(environment, args, NoCertificate());
                return;
            }
            var body = ReadJson<ConsentRequest>(args);
            if (body == null)
            {
                Respond(environment, args, Failure("요청 본문이 비어 있습니다."));
                return;
            }

            // Agreeing stores the terms version and the user id from ResolveUserId, which may be
            // null. Revoking needs only the institution and the kind.
            var result = body.IsAgreed
                ? repo.Agree(institutionNo2, body.TermsVersion, ResolveUserId(), "CollectTransfer")
                : repo.Revoke(institutionNo2, "CollectTransfer");

            // 철회 + 자료 삭제 요청 — 로컬에 모은 수집 자료도 함께 지운다.
            var purged = 0;
            // Data is purged only when the request both revokes and sets DeleteCollected. Agreeing
            // ignores DeleteCollected, and purgedCount then stays 0.
            if (!body.IsAgreed && body.DeleteCollected)
            {
                purged = repo.PurgeCollectedData(institutionNo2);
                logger.Info("[PushLocalApi] 수집 자료 삭제 {Count}행", purged);
            }

            logger.Info("[PushLocalApi] 자료 전송 동의 {State}", body.IsAgreed ? "동의" : "철회");
            Respond(environment, args, Success<object>(ToConsentInfo(result, purged)));
        }

        /// <summary>이 PC의 자료 삭제 요청. 동의 상태는 그대로다.</summary>
        static void HandleConsentData(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, string method)
        {
            if (method != "DELETE") return;
            var institutionNo = ResolveInstitutionNo();
            if (institutionNo == null)
            {
                Respond(environment, args, NoCertificate());
                return;
            }
            var repo = ServiceResolver.Resolve<IDataConsentRepository>();
            // Removes the locally collected rows and leaves the consent record unchanged, then
            // reports the current record together with the number of rows removed.
            var purged = repo.PurgeCollectedData(institutionNo);
            logger.Info("[PushLocalApi] 자료 삭제 요청 {Count}행", purged);
            Respond(environment, args, Success<object>(ToConsentInfo(repo.Get(institutionNo, "CollectTransfer"), purged)));
        }

        /// <summary>
        /// The consenting account is the user's stored email. A failure to read it is logged and
        /// gives null, so it does not block the consent change.
        /// </summary>
        static string ResolveUserId()
        {
            try
            {
                return ServiceResolver.Resolve<IUserSettingProvider>().GetUserMenuEmail();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[PushLocalApi] 동의자 계정 확인 실패");
                return null;
            }
        }

        /// <summary>
        /// Builds the consent payload shared by GET, PUT and the data delete route.
        /// </summary>
        static object ToConsentInfo(DataConsent consent, int purgedCount = 0)
        {
            return new
            {
                agreed = consent != null,
                isAgreed = consent?.IsAgreed ?? false,
                termsVersion = consent?.TermsVersion,
                agreedAt = consent?.AgreedAt,
                revokedAt = consent?.RevokedAt,
                agreedBy = consent?.AgreedBy,
                purgedCount = purgedCount
            };
        }

        /// <summary>
        /// Reads the current CollectTransfer consent for one institution; used when a schedule is
        /// created.
        /// </summary>
        static bool IsAgreed(string institutionNo)
        {
            return ServiceResolver.Resolve<IDataConsentRepository>()
                .IsAgreed(institutionNo, "CollectTransfer");
        }

        /// <summary>
        /// The institution number comes from the certificate currently stored on this PC. A missing
        /// certificate or a blank number both give null, which every data handler treats as no
        /// certificate.
        /// </summary>
        static string ResolveInstitutionNo()
        {
            var cert = ServiceResolver.Resolve<ILocalCertificateRepository>().GetCurrent();
            return string.IsNullOrWhiteSpace(cert?.InstitutionNo) ? null : cert.InstitutionNo;
        }

        /// <summary>
        /// Maps query values to the list filter. Blank values become null, and page and pageSize
        /// fall back to 1 and 100 when they are missing or not integers.
        /// </summary>
        static WarehousingListQuery ToListQuery(Dictionary<string, string> q)
        {
            return new WarehousingListQuery
            {
                FromDate = Get(q, "fromDate"),
                ToDate = Get(q, "toDate"),
                CompanyNm = Get(q, "companyNm"),
                SupplierName = Get(q, "supplierName"),
                SupplierBizNo = Get(q, "supplierBizNo"),
                Keyword = Get(q, "keyword"),
                SupplyType = Get(q, "supplyType"),
                Page = GetInt(q, "page", 1),
                PageSize = GetInt(q, "pageSize", 100),
                SortBy = Get(q, "sortBy"),
                SortDir = Get(q, "sortDir")
            };
        }

        // ─────────────────────────────────────────────────────────────
        // 보조
        // ─────────────────────────────────────────────────────────────

        internal static Dictionary<string, string> ParseQuery(Uri uri)
        {
            // Keys are case-insensitive, so groupBy, GROUPBY and groupby all read the same value.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var query = uri.Query;
            // Both no query and a lone question mark give an empty dictionary.
            if (string.IsNullOrEmpty(query) || query == "?") return result;
            // Pairs are split on ampersands only. Empty pairs, as in a=1&&b=2, are skipped below.
            var pairs = query.TrimStart('?').Split('&');
            foreach (var pair in pairs)
            {
                if (pair.Length == 0) continue;
                var idx = pair.IndexOf('=');
                string key, value;
                if (idx < 0)
                {
                    // A key without an equals sign, such as flag, is stored with an empty value,
                    // which Get then reports as null.
                    key = pair;
                    value = string.Empty;
                }
                else
                {
                    key = pair.Substring(0, idx);
                    value = pair.Substring(idx + 1);
                }
                // Plus signs become spaces in values only, before unescaping, so an encoded %2B
                // still yields a literal plus. A repeated key keeps its last value.
                result[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value.Replace("+", " "));
            }
            return result;
        }

        /// <summary>
        /// A present but blank value counts as missing, so every default and null check downstream
        /// treats the two alike.
        /// </summary>
        static string Get(Dictionary<string, string> q, string key)
            => q.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

        /// <summary>
        /// Example: page=abc or page missing both give the fallback; page=3 gives 3.
        /// </summary>
        static int GetInt(Dictionary<string, string> q, string key, int fallback)
            => int.TryParse(Get(q, key), out var value) ? value : fallback;

        /// <summary>
        /// Only the text true in any case enables a flag; 1, yes or a missing value all give false.
        /// </summary>
        static bool GetBool(Dictionary<string, string> q, string key)
            => string.Equals(Get(q, key), "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null when there is no content stream, which ReadJson and the register handler
        /// treat as an empty body.
        /// </summary>
        static string ReadBody(Stream content)
        {
            if (content == null) return null;
            // Rewinds a seekable stream so the whole body is read even if it was read before.
            if (content.CanSeek) content.Position = 0;
            // UTF-8 is the default, but a byte order mark can switch the encoding. The last
            // argument keeps the request stream open after the reader is disposed.
            using (var reader = new StreamReader(content, Encoding.UTF8, true, 1024, true))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Every reply, success or failure, goes out as HTTP 200 with a JSON content type; the
        /// outcome is carried in isSuccess and responseCode inside the body.
        /// </summary>
        static void Respond(CoreWebView2Environment environment,
            CoreWebView2WebResourceRequestedEventArgs args, object payload)
        {
            var json = JsonConvert.SerializeObject(payload, JsonSettings);
            var bytes = Encoding.UTF8.GetBytes(json);
            // Each response gets its own stream over the serialized bytes, created from the same
            // environment that raised the request.
            args.Response = environment.CreateWebResourceResponse(
                new MemoryStream(bytes), 200, "OK", "Content-Type: application/json; charset=utf-8");
        }

        /// <summary>
        /// The four envelope builders share one field set. Success and SuccessWithMessage leave
        /// responseCode null, while Failure and NotFound set 400 and 404 in the body only.
        /// </summary>
        static object Success<T>(T data) => new { data, isSuccess = true, message = "OK", messages = (string[])null, responseCode = (string)null };
        static object SuccessWithMessage(object data, string message) => new { data, isSuccess = true, message, messages = (string[])null, responseCode = (string)null };
        static object Failure(string message) => new { data = (object)null, isSuccess = false, message, messages = (string[])null, responseCode = "400" };
        static object NotFound(string message) => new { data = (object)null, isSuccess = false, message, messages = (string[])null, responseCode = "404" };

        /// <summary>기준정보 조회 실패. 일시적이므로 화면에서 재시도하게 한다.</summary>
        static object ReferenceUnavailable(ReferenceUnavailableException e)
        {
            // Logged as a warning and answered with a fixed message asking the user to check the
            // network, so the screen can retry.
            logger.Warn(e, "[PushLocalApi] 기준정보 조회 실패");
            return Failure("기준정보를 불러오지 못했습니다. 인터넷 연결을 확인해 주세요.");
        }

        /// <summary>
        /// The shared reply for every data route when ResolveInstitutionNo finds no usable
        /// certificate.
        /// </summary>
        static object NoCertificate() => Failure("등록된 인증서가 없습니다. 인증서를 먼저 등록해 주세요.");

        /// <summary>
        /// Body for the price process route: the item's EDI code and the processed flag to store.
        /// </summary>
        class DrugPriceProcessRequest
        {
            public string EdiCode { get; set; }
            public bool IsProcessed { get; set; }
        }

        class RecallProcessRequest
        {
            /// <summary>
            /// The initializer leaves an empty list when the body omits Ids.
            /// </summary>
            public List<long> Ids { get; set; } = new List<long>();
            public bool IsProcessed { get; set; }
        }

        // 수집·전송 동의 갱신 본문.
        class ConsentRequest
        {
            /// <summary>
            /// IsAgreed chooses between Agree and Revoke. TermsVersion is used only when agreeing,
            /// and DeleteCollected only when revoking.
            /// </summary>
            public bool IsAgreed { get; set; }
            public string TermsVersion { get; set; }
            public bool DeleteCollected { get; set; }
        }
    }
}
