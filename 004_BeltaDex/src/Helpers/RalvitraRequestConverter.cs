/*
 * Converts a `RalvitraRequest`, pill view models and stored user settings into the objects used to
 * print medication guides and receipts. Pill view models become `PillType` entries whose drug
 * images come from a product-code-keyed blob cache. When the internet is available and the cache
 * is missing, invalid or bypassed by a forced refresh, images are fetched through the API client.
 * Refreshed blobs are collected during concurrent per-pill work and handed to a write queue once
 * every pill finishes. Other methods map print options, request fields and settings into
 * `DrugInfoOptions`, `ErpDataType` and `RalvitraServerData`, check raw JSON for receipt keys, and
 * attach print-source, agent-version and receipt data to `PrescriptionPrintData`. Dependencies
 * that are not passed in are resolved from `ServiceResolver`, and several builders log exceptions
 * and return defaults or partly filled objects instead of throwing.
 */
using AgentModel.Api.Res;
using AgentModel.Model;
using AgentModel.Model.Enums;
using AgentModel.Model.MedicationGuide;
using AgentModel.Model.NamedPipe;
using AgentModel.Model.WebView2Message.Callback;
using AgentModel.Model.WebView2Message.vo;
using Newtonsoft.Json.Linq;
using BeltaDex.Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;
using System.Linq;
using AgentModel.MedicationGuide;
using Utils;
using BeltaDex.Scheduler.Interfaces;
using System.Collections.Concurrent;
using APIClient.Interfaces;
using AgentModel.Interfaces;
using Repository.Interfaces;
using AgentModel.Model.AppDatabase;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// Every member is static and the only shared state is the logger and constants, so each call
    /// resolves or receives its own dependencies.
    /// </summary>
    public static class RalvitraRequestConverter
    {
        /// <summary>
        /// `AttachErpPrintMeta` writes this marker into `PrescriptionPrintData.PrintSource`;
        /// `AttachTestPrintMeta` writes `PrintSourceTest` instead, so the consumer can tell the two
        /// print paths apart.
        /// </summary>
        public const string PrintSourceErp = "erp";
        public const string PrintSourceTest = "test";
        /// <summary>
        /// One NLog logger shared by every method for the warnings and errors logged when a step
        /// falls back to a default.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// J400 원본 JSON에 그대로 존재해야 하는 영수증 관련 키.
        /// </summary>
        public static readonly IReadOnlyList<string> ReceiptKeys = new[]
        {
            "TotalDrugCost",
            "SelfCoverAmount",
            "InsuranceCoverAmount",
            "InsuranceNonCoverAmount",
            "TotalPaidAmount",
            "CardPaidAmount",
            "CashPaidReceiptAmount",
            "CashPaidAmount",
            "IsIssueCashReceipt",
            "IsReIssueCashReceipt",
            "ReceiptIssueDate",
            "KioskTypeName",
            "KioskPaymentType",
            "KioskPaymentAmount",
            "SurChargeType",
            "SelfCoverSurchargeRate"
        };

        /// <summary>
        /// Calculates expiration date based on pharmacy date and dosing days
        /// </summary>
        private static string CalculateExpirationDate(string pharmacyDate, long dosingDays)
        {
            // An empty date or a zero or negative day count returns an empty string at once, so no
            // date is produced for a missing dosing period.
            if (string.IsNullOrEmpty(pharmacyDate) || dosingDays <= 0)
            {
                return string.Empty;
            }

            // An unparsable date falls through to the empty result instead of throwing. With
            // `dosingDays` 3, the parsed day moves forward three calendar days and is written as
            // yyyy-MM-dd with no time part.
            if (DateTime.TryParse(pharmacyDate, out DateTime pharmacyDateTime))
            {
                return pharmacyDateTime.AddDays(dosingDays).ToString("yyyy-MM-dd");
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps each pill view model to a `PillType` and fills `drugImageBase64` from the image
        /// cache or the API. Output order matches `Pills`. `forceApiImageRetrieval` only has effect
        /// when `isInternetAvailable` is true.
        /// </summary>
        public static async Task<List<AgentModel.Model.WebView2Message.vo.PillType>> ConvertPrescriptionsToPills(
            List<PillViewModel> Pills,
            bool forceApiImageRetrieval = false,
            bool isInternetAvailable = false)
        {
            // These are resolved on every call rather than injected; the repository is read once
            // below, and the write queue receives all updated blobs at the end.
            var cachedPillImageBlobRepo = ServiceResolver.Resolve<Repository.Interfaces.ICachedPillImageBlobRepository>();
            var cachedPillImageBlobWriteQueue = ServiceResolver.Resolve<BeltaDex.Scheduler.Interfaces.ICachedPillImageBlobWriteQueue>();
            var ralviTraApiClient = ServiceResolver.Resolve<APIClient.Interfaces.IRalviTraApiClient>();
            // A concurrent bag is needed because the per-pill lambdas resume on different threads
            // after their awaits and may add blobs at the same time.
            var pendingCachedImageBlobs = new ConcurrentBag<CachedPillImageBlob>();

            // Null or blank product codes are dropped and duplicates removed, so pills with codes
            // A, A and blank lead to a single lookup for [A].
            List<string> uniqueProductCodes = Pills
                .Select(p => p.약품이미지?.ProductCode)
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Distinct()
                .ToList();

            // A null result from the repository becomes an empty list, so every later cache lookup
            // simply finds no blob.
            List<CachedPillImageBlob> cachedImageBlobs = (cachedPillImageBlobRepo.GetCachedPillImageBlobsByProductCodes(uniqueProductCodes)?.ToList())
                ?? new List<CachedPillImageBlob>();
            var userSetting = ServiceResolver.Resolve<AgentModel.Interfaces.IUserSettingProvider>();
            int expiredDays = userSetting.GetDrugImageCacheExpiryDays();
            // The business number read here is passed with every image request made below.
            string bizNo = userSetting.GetUserBizNo();

            // Each pill runs as its own task; they all start here and are awaited together by
            // `Task.WhenAll` further down.
            var tasks = Pills.Select(async item =>
            {
                string base64String = string.Empty;
                var productCode = item.약품이미지?.ProductCode ?? string.Empty;
                // Takes the first cached entry with the same product code; a blank code is never
                // looked up through the API because of the check below.
                var cachedBlob = cachedImageBlobs.FirstOrDefault(c => c.ProductCode == productCode);

                // Pills without a product code skip both the API and the cache, and their image
                // string stays empty.
                if (!string.IsNullOrWhiteSpace(productCode))
                {
                    try
                    {
                        // force 조건:
                        // 1. forceApiImageRetrieval이 명시적으로 true인 경우 (출력 시 등 최신 이미지 강제 요구)
                        // 2. 항상 불러오고 최신 이미지로 갱신해야 하는 조건:
                        //    - 캐시한 이미지가 없을 때 (cachedBlob == null)
                        //    - 캐시된 이미지가 유효하지 않을 때 (cachedBlob?.Base64Blob == null)

                        bool productCodeNotExists = cachedBlob == null;
                        // Worked cases: with no cached entry this is true; an entry with a blob is
                        // false; an entry with no blob and Reason "NOT_FOUND" is false, so a
                        // product known to have no image is not fetched again unless forced.
                        bool cacheInvalid = cachedBlob?.Base64Blob == null && cachedBlob?.Reason != "NOT_FOUND";

                        // Without internet this is always false, so offline calls only ever read
                        // the cache, even when a forced refresh was requested.
                        bool shouldForce = (isInternetAvailable && (forceApiImageRetrieval || productCodeNotExists || cacheInvalid));

                        if (shouldForce)
                        {
                            // The logged reason follows priority: a forced refresh is reported
                            // first even when the cache is also missing or invalid.
                            var reason = forceApiImageRetrieval ? "forced retrieval (always fetch latest image for printing)" :
                                         productCodeNotExists ? "cache entry does not exist" :
                                         "cache is invalid (Base64Blob is null)";
                            logger.Info($"[Pill Image Sync] Will call API for productCode={productCode}. Reason: {reason}");
                        }
                        else if (!isInternetAvailable)
                        {
                            if (cachedBlob != null)
                            {
                                logger.Info($"[Pill Image Sync] Internet not available. Using existing cache for productCode={productCode}.");
                            }
                            else
                            {
                                logger.Warn($"[Pill Image Sync] Internet not available and no cache exists for productCode={productCode}. Cannot display image.");
                            }
                        }
                        else
                        {
                            logger.Info($"[Pill Image Sync] Internet available but cache is valid. Using cache for productCode={productCode}.");
                        }

                        // 인터넷 사용 가능하면 서버에 갱신 요청 (302/304 처리 포함), 불가능하면 캐시 사용
                        if (shouldForce)
                        {
                            // The cached ETag is sent so the server can answer NOT_MODIFIED;
                            // clearing it below turns the request into an unconditional fetch.
                            string etag = cachedBlob?.ETAG;
                            if (item.ModifyAt != null)
                            {
                                // The item's server-side modification time is compared after
                                // conversion to local time; if either time is missing, the cached
                                // ETag is kept.
                                var localTime = TimeHelper.GetLocalTime(item.ModifyAt);
                                if (localTime != null && cachedBlob?.ModificationDateTime != null && localTime > cachedBlob.ModificationDateTime)
                                {
                                    // 서버 데이터 최신 상태임으로 캐시 버림
                                    etag = null;
                                }
                            }

                            // The final argument is `!isInternetAvailable`, which is always false
                            // inside this branch because `shouldForce` requires internet.
                            var response = await ralviTraApiClient.GetDrugInfoBlobImageByEdiCodeAsync(productCode, bizNo, item.약품이미지?.EdiCode, etag, !isInternetAvailable);

                            // Only a real new payload updates the cache. A null response,
                            // NOT_MODIFIED or NO_INTERNET falls through to using the existing
                            // cached blob, if one exists.
                            if (response != null && response.Reason != "NOT_MODIFIED" && response.Reason != "NO_INTERNET")
                            {
                                // The cached object is updated in place and queued for writing, so
                                // the repository entry is changed rather than duplicated.
                                if (cachedBlob != null)
                                {
                                    cachedBlob.Base64Blob = response.Base64Blob;
                                    cachedBlob.Extension = response.Extension;
                                    // The modification time is set to the local time of the
                                    // download, which is what the `ModifyAt` comparison above
                                    // checks against on later calls.
                                    cachedBlob.ModificationDateTime = DateTime.Now;
                                    cachedBlob.ETAG = response.ETAG;
                                    cachedBlob.Reason = response.Reason;

                                    // Queued blobs are not written here; they are handed to the
                                    // write queue after every pill task has completed.
                                    pendingCachedImageBlobs.Add(cachedBlob);
                                    base64String = cachedBlob.Base64String;
                                }
                                else
                                {
                                    // First-time entries record both creation and modification
                                    // times as now, and keep the server Reason so a NOT_FOUND
                                    // answer is remembered for the `cacheInvalid` check.
                                    var newBlob = new CachedPillImageBlob
                                    {
                                        ProductCode = productCode,
                                        Base64Blob = response.Base64Blob,
                                        Extension = response.Extension,
                                        CreationDateTime = DateTime.Now,
                                        ModificationDateTime = DateTime.Now,
                                        ETAG = response.ETAG,
                                        Reason = response.Reason
                                    };
                                    pendingCachedImageBlobs.Add(newBlob);
                                    // Reads `Base64String` from the new blob instead of
                                    // `response.Base64Blob`, matching the update branch above.
                                    base64String = newBlob.Base64String;
                                }
                            }
                            else if (cachedBlob != null)
                            {
                                // NOT_MODIFIED (304) 또는 NO_INTERNET: 캐시 사용
                                base64String = cachedBlob.Base64String;
                            }
                        }
                        else
                        {
                            // 강제 불러오기가 아닌 경우: 기존 캐시(Base64String) 사용
                            base64String = cachedBlob?.Base64String;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the fetch path is logged and the cached image is used if
                        // present; otherwise the pill keeps the empty string set at the start.
                        logger.Warn(ex, $"Error retrieving drug image blob for product code: {productCode}");
                        if (cachedBlob != null)
                        {
                            base64String = cachedBlob.Base64String;
                        }
                    }
                }
                else
                {
                    logger.Info($"[Pill Image Sync] No productCode found in item, skip API call and cache lookup.");
                }

                // Builds the output pill with null-safe defaults: a missing `약품이미지` yields empty
                // codes, a default `erpProgramKind` and `터울Base64` false; a missing `식별정보` yields
                // `DisplayType.표시`, `TEXT_LANGUAGE.None` and empty strings.
                return new AgentModel.Model.WebView2Message.vo.PillType
                {
                    약이미지크기 = item.약이미지크기,
                    성분명표시 = item.성분명표시,
                    A4효능설명 = item.A4효능설명,
                    약품위치표기 = item.약품위치표기,
                    복용법영상안내표기 = item.복용법영상안내표기,
                    필첵QRCODE표기 = item.필첵QRCODE표기,
                    처방용법표기 = item.처방용법표기,
                    약품크기Width = item.약품크기Width,
                    약품크기Height = item.약품크기Height,
                    의약품명 = item.의약품명,
                    약품이미지 = new RequestIdentity
                    {
                        erpProgramKind = item.약품이미지 != null ? item.약품이미지.erpProgramKind : default,
                        ProductCode = productCode,
                        EdiCode = item.약품이미지?.EdiCode ?? string.Empty,
                        PharmBizNo = item.약품이미지?.PharmBizNo ?? string.Empty,
                        터울Base64 = item.약품이미지?.터울Base64 ?? false,
                        약국Base64FileName = item.약품이미지?.약국Base64FileName,
                        drugImageBase64 = base64String
                    },
                    식별정보 = new AgentModel.Model.MedicationGuide.식별정보
                    {
                        약품식별문자 = item.식별정보?.약품식별문자 ?? DisplayType.표시,
                        TextLanguage = item.식별정보?.TextLanguage ?? TEXT_LANGUAGE.None,
                        앞면색 = item.식별정보?.앞면색 ?? string.Empty,
                        뒷면색 = item.식별정보?.뒷면색 ?? string.Empty,
                        앞식별표시 = item.식별정보?.앞식별표시 ?? string.Empty,
                        뒤식별표시 = item.식별정보?.뒤식별표시 ?? string.Empty,
                        앞식별표시코드 = item.식별정보?.앞식별표시코드 ?? string.Empty,
                        뒤식별표시코드 = item.식별정보?.뒤식별표시코드 ?? string.Empty
                    },
                    약효설명 = item.약효설명,
                    약품분류 = item.약품분류,
                    효능설명 = item.효능설명,
                    약품위치 = item.약품위치,
                    depletionNutrient = item.depletionNutrient,
                    고갈영양소 = item.고갈영양소,
                    텍스트그램 = item.텍스트그램,
                    간편복약안내 = item.간편복약안내,
                    복용시기방법 = item.복용시기방법,
                    처방전요약 = item.처방전요약,
                    복용법ID = item.복용법ID,
                    A4복약안내 = item.A4복약안내,
                    IsBefore = item.IsBefore,
                    InsuranceMatchType = item.InsuranceMatchType,
                    PrescriptionMsg = item.PrescriptionMsg,
                    IngredientCodeWithoutStrength = item.IngredientCodeWithoutStrength,
                    주성분코드 = item.주성분코드
                };
            });

            // `Task.WhenAll` returns results in the same order as the input tasks, so
            // `resultList[i]` corresponds to `Pills[i]`; an exception escaping a lambda outside
            // its try would fail the whole call.
            List<AgentModel.Model.WebView2Message.vo.PillType> resultList = (await Task.WhenAll(tasks)).ToList();

            // The queue is only touched when at least one blob was refreshed, and the whole bag is
            // passed in a single call.
            if (! pendingCachedImageBlobs.IsEmpty)
            {
                cachedPillImageBlobWriteQueue.Enqueue(pendingCachedImageBlobs);
            }

            return resultList;
        }

        /// <summary>
        /// Copies print options into a `DrugInfoOptions`. A null `printOptions` yields all
        /// defaults, and the defaults differ per field: for example `처방전동일약품처리` defaults to true,
        /// `약품위치표기` to `숨김` and `고갈영양소표시여부` to false.
        /// </summary>
        public static DrugInfoOptions ConvertPrintOptionToDrugInfoOption(PrintOptions printOptions)
        {
            // The category strings are parsed only when non-null. An empty string is not null, so
            // "" gives an empty category list rather than the default list.
            var drugInfoOptions = new DrugInfoOptions
            {
                텍스트어드바이스사용여부 = printOptions?.텍스트어드바이스사용여부 ?? false,
                처방전동일약품처리 = printOptions?.처방전동일약품처리 ?? true,
                영수증동일약품처리 = printOptions?.영수증동일약품처리 ?? DisplayType.표시,
                약품위치표기 = printOptions?.약품위치표기 ?? DisplayType.숨김,
                병원처방용법출력 = printOptions?.병원처방용법출력 ?? DisplayType.표시,
                성분명표시 = printOptions?.성분명표시 ?? DisplayType.표시,
                A4효능설명 = printOptions?.A4효능설명 ?? DisplayType.표시,
                약품식별문자 = printOptions?.약품식별문자 ?? DisplayType.표시,
                약이미지크기 = printOptions?.약이미지크기 ?? 약이미지크기.M,
                복용법영상안내표기 = printOptions?.복용법영상안내표기 ?? DisplayType.표시,
                필첵QRCODE표기 = printOptions?.필첵QRCODE표기 ?? DisplayType.표시,
                처방용법표기 = printOptions?.처방용법표기 ?? DisplayType.표시,
                대체조제표시 = printOptions?.대체조제표시 ?? DisplayType.표시,
                제외할단어 = printOptions?.제외할단어 ?? "",
                고갈영양소표시여부 = printOptions?.고갈영양소표시여부 ?? false,
                약효분류표시여부 = printOptions?.약효분류표시여부 ?? true,
                Textgram분류 = printOptions?.Textgram분류 != null ? ParseTextgramCategories(printOptions.Textgram분류) : DrugInfoOptions.GetDefaultTextGramCategory(),
                복용시주의사항분류 = printOptions?.복용시주의사항분류 != null ? Parse복용시주의사항분류Categories(printOptions.복용시주의사항분류) : DrugInfoOptions.GetDefault복용시주의사항분류Category()
            };

            return drugInfoOptions;
        }

        /// <summary>
        /// Builds the ERP display data from the request. Money becomes grouped strings, the name
        /// can be masked and the age is derived. Any exception is logged, and the object filled so
        /// far is returned.
        /// </summary>
        public static ErpDataType GenerateErpDataType(
            RalvitraRequest ralvitraRequest,
            IRalviTraApiClient ralviTraApiClient,
            IUserSettingProvider userSettingProvider)
        {
            var erpDataType = new ErpDataType();

            try
            {
                // A caller may pass null; the provider is then resolved here, since masking and
                // the business number below depend on it.
                if (userSettingProvider == null)
                {
                    userSettingProvider = ServiceResolver.Resolve<AgentModel.Interfaces.IUserSettingProvider>();
                }

                // 환자 이름 마킹: 설정 시 두 번째 글자를 ○로 가림
                if (userSettingProvider.GetPrintOptionType(true).환자이름표시마킹여부.GetValueOrDefault())
                {
                    // Masking replaces only the second character: "AB" becomes "A○", "ABCD"
                    // becomes "A○CD", and a one-character or blank name is left unchanged.
                    var patientName = ralvitraRequest?.PatientName ?? string.Empty;
                    var maskedName = patientName;
                    if (!string.IsNullOrWhiteSpace(patientName))
                    {
                        if (patientName.Length == 2)
                        {
                            maskedName = patientName.Substring(0, 1) + "○";
                        }
                        else if (patientName.Length > 2)
                        {
                            maskedName = patientName.Substring(0, 1) + "○" + patientName.Substring(2);
                        }
                    }
                    // The masked value goes only to `patientName`; `PatientName` below always
                    // receives the unmasked name.
                    erpDataType.patientName = maskedName;
                }
                else
                {
                    erpDataType.patientName = ralvitraRequest?.PatientName ?? string.Empty;
                }

                // 생년월일 처리 (ERP YYYYMMDD -> 사용자 정의 형식)
                // 나이 계산: BirthDate가 없으면 BirthYear로 생년월일을 합성하여 계산
                DateTime birthDateForAge;
                // The exact yyyyMMdd format is required; a date with separators or the wrong
                // length fails and triggers the fallback to the birth year.
                if (!DateTime.TryParseExact(ralvitraRequest?.PatientBirthDate ?? string.Empty, "yyyyMMdd", null, DateTimeStyles.AssumeLocal, out birthDateForAge))
                {
                    // BirthDate가 없거나 파싱 실패 시 BirthYear로 합성 (yyyyMMdd 형태)
                    var birthDateString = $"{ralvitraRequest?.PatientBirthYear ?? string.Empty}0630";
                    // The year is joined with the fixed month-day suffix to form an eight-digit
                    // string. If the year is empty or not four digits, this also fails and
                    // `birthDateForAge` keeps the default `DateTime` value.
                    DateTime.TryParseExact(birthDateString, "yyyyMMdd", null, DateTimeStyles.AssumeLocal, out birthDateForAge);
                }
                erpDataType.PatientBirthDate = ralvitraRequest?.PatientBirthDate ?? string.Empty;
                erpDataType.PatientBirthYear = ralvitraRequest?.PatientBirthYear ?? string.Empty;
                // The raw birth date and birth year strings are passed through unchanged; only the
                // age uses the parsed or synthesized date.
                erpDataType.PatientAge = birthDateForAge.ToAge();

                // The invariant culture fixes the N0 output to comma grouping with no decimals,
                // independent of the machine's locale.
                var currencyCultureInfo = CultureInfo.InvariantCulture;

                // 모든 기본 필드 매핑
                erpDataType.WaitingNumber = ralvitraRequest?.WaitingNumber ?? string.Empty;
                erpDataType.ReceiptNumber = ralvitraRequest?.ReceiptNumber ?? string.Empty;
                erpDataType.PatientName = ralvitraRequest?.PatientName ?? string.Empty;
                erpDataType.PharmacyDate = ralvitraRequest?.PharmacyDate ?? string.Empty;
                // Example: 12345 formats as "12,345" and -1500 as "-1,500". A null request gives
                // empty strings instead of "0".
                erpDataType.TotalDrugCost = ralvitraRequest != null ? ralvitraRequest.TotalDrugCost.ToString("N0", currencyCultureInfo) : string.Empty;
                erpDataType.SelfCoverAmount = ralvitraRequest != null ? ralvitraRequest.SelfCoverAmount.ToString("N0", currencyCultureInfo) : string.Empty;
                erpDataType.InsuranceCoverAmount = ralvitraRequest != null ? ralvitraRequest.InsuranceCoverAmount.ToString("N0", currencyCultureInfo) : string.Empty;
                erpDataType.InsuranceNonCoverAmount = ralvitraRequest != null ? ralvitraRequest.InsuranceNonCoverAmount.ToString("N0", currencyCultureInfo) : string.Empty;
                erpDataType.CardPaidAmount = ralvitraRequest != null ? ralvitraRequest.CardPaidAmount.ToString("N0", currencyCultureInfo) : string.Empty;
                erpDataType.CashPaidReceiptAmount = ralvitraRequest != null ? ralvitraRequest.CashPaidReceiptAmount.ToString("N0", currencyCultureInfo) : string.Empty;
                erpDataType.CashPaidAmount = ralvitraRequest != null ? ralvitraRequest.CashPaidAmount.ToString("N0", currencyCultureInfo) : string.Empty;
                erpDataType.TotalPaidAmount = ralvitraRequest != null ? ralvitraRequest.TotalPaidAmount.ToString("N0", currencyCultureInfo) : string.Empty;
                erpDataType.GoDangAmount = ralvitraRequest != null ? ralvitraRequest.GoDangAmount.ToString("N0", currencyCultureInfo) : string.Empty;
                erpDataType.CfhcdmdAmount = ralvitraRequest != null ? ralvitraRequest.CfhcdmdAmount.ToString("N0", currencyCultureInfo) : string.Empty;
                // Whitespace-only rates are normalized to an empty string rather than copied
                // through.
                erpDataType.MildOutpatientCopaySurchargeRate = ((!string.IsNullOrWhiteSpace(ralvitraRequest?.MildOutpatientCopaySurchargeRate)) ? ralvitraRequest.MildOutpatientCopaySurchargeRate : string.Empty);
                erpDataType.IdentificationNumber = ralvitraRequest?.IdentificationNumber ?? string.Empty;
                erpDataType.CashApprovalNumber = ralvitraRequest?.CashApprovalNumber ?? string.Empty;
                erpDataType.BusinessLicenseNumber = ralvitraRequest?.BusinessLicenseNumber ?? string.Empty;
                erpDataType.PharmAddress = ralvitraRequest?.PharmacyAddress ?? string.Empty;
                erpDataType.PharmacyName = ralvitraRequest?.PharmacyName ?? string.Empty;
                erpDataType.PrescriptionPharmacistName = ralvitraRequest?.PrescriptionPharmacistName ?? string.Empty;
                erpDataType.ReceiptIssueDate = ralvitraRequest?.ReceiptIssueDate ?? string.Empty;
                erpDataType.diseaseSign = $"{ralvitraRequest?.DiseaseCode ?? string.Empty}";
                erpDataType.specificDiseaseCode = $"{ralvitraRequest?.SpecificDiseaseCode ?? string.Empty}";
                // Trim removes surrounding spaces from the hospital name; a null name becomes an
                // empty string.
                erpDataType.hospitalInfo = $"{ralvitraRequest?.HospitalName ?? string.Empty}".Trim();
                // `HospitalTel` wins when non-empty, otherwise `HospitalPhone` is used, and an
                // empty string is returned when both are null or empty.
                erpDataType.hospitalTel = (!string.IsNullOrEmpty(ralvitraRequest?.HospitalTel) ? ralvitraRequest?.HospitalTel : (!string.IsNullOrEmpty(ralvitraRequest?.HospitalPhone) ? ralvitraRequest?.HospitalPhone : string.Empty));
                erpDataType.hospitalUnitName = ralvitraRequest?.HospitalUnitName ?? string.Empty;
                erpDataType.hospitalRoomName = ralvitraRequest?.HospitalRoomName ?? string.Empty;
                erpDataType.hospitalChartNumber = ralvitraRequest?.HospitalChartNumber ?? string.Empty;

                // PreparationDay 계산 (PharmacyDate를 미국식 '월 일, 년' 형식으로 변환)
                // 항상 정의된 형식으로 변환하며, 실패 시 빈 문자열로 반환하여 데이터 무결성을 보장합니다.
                try
                {
                    string pharmDateStr = ralvitraRequest?.PharmacyDate?.Trim() ?? string.Empty;
                    // The length check rejects strings longer or shorter than eight characters
                    // before the parse. Parsing uses the invariant culture, so the result does not
                    // depend on the machine's locale.
                    if (!string.IsNullOrEmpty(pharmDateStr) &&
                        pharmDateStr.Length == 8 &&
                        DateTime.TryParseExact(pharmDateStr, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
                    {
                        // 미국식으로 변환 ('MMM d, yyyy' 형식)
                        erpDataType.preparationDay = parsedDate.ToStringForBoardUsStyle();
                    }
                    else
                    {
                        // A bad date only logs a warning and leaves `preparationDay` empty; the
                        // rest of the mapping continues.
                        logger.Warn($"Invalid PharmacyDate format: '{pharmDateStr}'");
                        erpDataType.preparationDay = "";
                    }
                }
                catch (Exception dateEx)
                {
                    logger.Warn(dateEx, "Error parsing PharmacyDate to PreparationDay");
                    erpDataType.preparationDay = "";
                }

                // 추가 필드 매핑
                erpDataType.ErpKind = ralvitraRequest?.ERPProgramKind ?? null; // ERP 종류
                erpDataType.KioskTypeName = ralvitraRequest?.KioskTypeName ?? null; // 키오스크 구분 (일반/해피콜)
                erpDataType.KioskPaymentType = ralvitraRequest?.KioskPaymentType ?? null; // 키오스크 결제구분 (카드/현금/페이코)
                erpDataType.KioskPaymentAmount = ralvitraRequest != null ? ralvitraRequest.KioskPaymentAmount.ToString("N0", currencyCultureInfo) : string.Empty; // 키오스크 결제금액
                erpDataType.Gender = ralvitraRequest?.PatientGender ?? null; // 성별
                erpDataType.SurChargeType = ralvitraRequest?.SurChargeType ?? null; // 가산세 구분
                erpDataType.RecentVisitDate = ralvitraRequest?.RecentVisitDate ?? null; // 최근 방문일
                erpDataType.NextVisitDate = ralvitraRequest?.NextVisitDate ?? null; // 팔로업 방문일
                erpDataType.PrescriptionNumber = ralvitraRequest?.PrescriptionNumber ?? null; // 처방번호
                // The nullable value is cast to `decimal?`, so a null request or missing amount
                // stays null instead of becoming zero.
                erpDataType.PostPaidAmount = (decimal?)ralvitraRequest?.PostPaidAmount; // 후불금액
                erpDataType.HospitalAppointmentDate = ralvitraRequest?.HospitalAppointmentDate ?? null; // 병원예약일
                // Unlike the fields around it, this reads ralvitraRequest without ?. A null
                // request throws here, and the outer catch returns the partly filled object.
                erpDataType.NumberDosingDays = ralvitraRequest.NumberDosingDays; // 조제유효기간 계산용 - Ralvitra이 미리 정해둔 복약기간중 최대 복용일자

                // 병원명 필드 매핑
                erpDataType.HospitalName = ralvitraRequest?.HospitalName ?? null; // 병원 요양기관명칭

                // 의료기관번호 필드 매핑
                erpDataType.MedicalInstitutionNo = ralvitraRequest?.MedicalInstitutionNo ?? null; // 의료기관번호(암호화 됨)

                // 의사명 및 진료과 필드 매핑
                erpDataType.DoctorName = ralvitraRequest?.DoctorName; // 의사명
                erpDataType.MedicalDepartmentName = ralvitraRequest?.MedicalDepartmentName; // 진료과명

                // Bizno 필드 설정 - userSettingProvider에서 가져옴
                erpDataType.Bizno = userSettingProvider.GetUserBizNo();

                // These two are always blanked here, whatever the request or settings contain.
                erpDataType.PharmAddressDetail = ""; // 약국 주소상세정보
                erpDataType.PharmContact = ""; // 약국 연락처

                return erpDataType;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error generating ErpDataType");

            }
            // Reached only after an exception, returning whatever fields were assigned before the
            // failure.
            return erpDataType;
        }

        /// <summary>
        /// ralviTraApiClient와 userSettingProvider를 호출하여 RalvitraServerData를 생성
        /// </summary>
        public static async Task<RalvitraServerData> GenerateRalvitraServerDataType(
            IRalviTraApiClient ralviTraApiClient,
            IUserSettingProvider userSettingProvider,
            PrintOptions printOptionsParams = null,
            bool isInternetAvailable = false)
        {
            // Builds the server-side pharmacy data from settings, optionally refreshing the logo
            // and stamp images first.
            var serverData = new RalvitraServerData();
            // Explicit options override stored settings. `userSettingProvider` is used before the
            // try block, so it must not be null here.
            var printOptionType = printOptionsParams ?? userSettingProvider.GetPrintOptionType(true);

            // Logo와 Stamp 이미지는 항상 패스 처리 (초기화)
            Task<byte[]> logoBytesTask = null;
            Task<byte[]> stampTask = null;

            try
            {
               // Offline calls start no image queries and only read the logo and stamp already
               // stored in settings.
               if (isInternetAvailable)
                {
                    if (ralviTraApiClient == null)
                    {
                        ralviTraApiClient = ServiceResolver.Resolve<APIClient.Interfaces.IRalviTraApiClient>();
                    }

                    // 필요 시 Task 시작 (Lazy Loading)
                    // 약국 로고 옵션이 약국 이름이거나, 로고 이미지 옵션이 이미지일 때만 독립적으로 받아옴
                    if (printOptionType.약국정보표시방법.GetValueOrDefault(false))
                    {
                        // A null `약국정보표시방법` counts as off, so the logo is queried only when the
                        // option is explicitly true. The offline argument is always false inside
                        // this branch.
                        logoBytesTask = ralviTraApiClient.QueryUserLogoImageAsync(!isInternetAvailable);
                    }

                    // 기본 도장 이미지 옵션이 사용일 경우만 독립적으로 받아옴
                    if (printOptionType.기본도장이미지사용여부.GetValueOrDefault(true) || printOptionType.기본도장이미지사용여부A5.GetValueOrDefault(true))
                    {
                        // Unlike the logo, a null stamp option counts as on, so the stamp is
                        // queried unless both stamp options are explicitly false.
                        stampTask = ralviTraApiClient.QueryUserStampImageAsync(!isInternetAvailable);
                    }
                }

                // 모든 필드 매핑
                serverData.accessToken = userSettingProvider.GetAccessToken();
                // These settings reads run while the image queries started above are still in
                // flight.
                serverData.Bizno = userSettingProvider.GetUserBizNo();
                serverData.PharmacyContact = userSettingProvider.GetUserPharmPhone(); // 약국 연락처
                serverData.PharmacyName = userSettingProvider.GetUserPharmName(); // 약국 이름
                serverData.PharmacyAddress = userSettingProvider.GetUserPharmAddress();
                serverData.PharmacyAddressDetail = userSettingProvider.GetUserPharmAddressDetail(); // 약국 상세주소 (안전한 조회)
                serverData.OwnPharmacistName = userSettingProvider.GetUserMenuName(); // 사용자 이름 (안전한 조회)

                // UserType 설정 - ERP 병원 여부에 따라 결정
                serverData.UserType = userSettingProvider.GetUserIsHospital()
                    ? AgentModel.Model.NamedPipe.RalvitraUserType.ERP_Hospital
                    : AgentModel.Model.NamedPipe.RalvitraUserType.ERP_Pharmacy;

                // 필첵QRCODE표기 설정 - 홈페이지 보기 클릭시 서버로 보내는 CFG에서 필첵QR코드 보여줄지 여부
                serverData.필첵QRCODE표기 = userSettingProvider.GetUserIsShowQRCode() ? AgentModel.Model.Enums.DisplayType.표시 : AgentModel.Model.Enums.DisplayType.숨김;

                // Pre-set to empty so that if both reads below throw, the outer catch leaves empty
                // strings rather than null.
                serverData.Logo = "";
                serverData.PharmStampImage = "";

                try
                {
                    // 시작된 Task 대기
                    if (logoBytesTask != null)
                    {
                        // The returned bytes are not used; the logo is read from the settings
                        // provider once the query has finished.
                        await logoBytesTask;
                    }

                    serverData.Logo = userSettingProvider.GetUserLogoBase64Blob();
                }
                catch (Exception logoEx)
                {
                    logger.Warn(logoEx, "Error retrieving Logo");
                    // On a failed query, the logo already stored in settings is used; if this read
                    // throws as well, the outer catch takes over.
                    serverData.Logo = userSettingProvider.GetUserLogoBase64Blob();
                }

                try
                {
                    // 시작된 Task 대기
                    if (stampTask != null)
                    {
                        await stampTask;
                    }

                    serverData.PharmStampImage = userSettingProvider.GetUserStampBase64Blob();
                }
                catch (Exception stampEx)
                {
                    logger.Warn(stampEx, "Error retrieving PharmStampImage");
                    // Same fallback as the logo: the stamp already stored in settings is used when
                    // the query fails.
                    serverData.PharmStampImage = userSettingProvider.GetUserStampBase64Blob();
                }

                // ERP 종류 설정 (정의되지 않은 값은 ERP_UNKNOWN으로 처리)
                serverData.erpKind = ParseErpKind(userSettingProvider.GetUserErpKind());
            }
            catch (Exception ex)
            {
                // Any failure leaves the remaining fields at their defaults, and the partly filled
                // object is still returned.
                logger.Error(ex, "Error generating ErpDataType");
            }

            return serverData;
        }

        /// <summary>
        /// Parses textgram categories string into a list of TextgramCategory enums
        /// </summary>
        public static List<TextgramCategory> ParseTextgramCategories(string categoriesString)
        {
            // Example: "A, B ,bad" trims to "A", "B", "bad"; unparsable entries become None and
            // are then filtered out. The parse is case-sensitive, and numeric text such as "7"
            // parses even when no member has that value. A null input throws.
            return categoriesString.Split(',')
                .Select(s => Enum.TryParse<TextgramCategory>(s.Trim(), out TextgramCategory category) ? category : TextgramCategory.None)
                .Where(c => c != TextgramCategory.None)
                .ToList();
        }

        /// <summary>
        /// Parses 복용시주의사항분류 string into a list of 복용시주의사항분류Category enums
        /// </summary>
        public static List<AgentModel.Model.DrugInfo.복용시주의사항분류Category> Parse복용시주의사항분류Categories(string categoriesString)
        {
            // Keeps exactly the entries whose parse succeeded, without filtering any member value.
            // As above, the parse is case-sensitive, numeric strings are accepted and a null input
            // throws.
            return categoriesString.Split(',')
                .Select(s => new { Success = Enum.TryParse<AgentModel.Model.DrugInfo.복용시주의사항분류Category>(s.Trim(), out var cat), Category = cat })
                .Where(x => x.Success)
                .Select(x => x.Category)
                .ToList();
        }

        /// <summary>
        /// Chooses the guide layout from print options. The `printType` range decides which option
        /// is read, and the method falls back to `복약안내문_내용` when that option is unset or an error
        /// occurs.
        /// </summary>
        public static MedicationGuideType GetMedicalGuideType(int? printType, IUserSettingProvider userSettingProvider, PrintOptions printOptions = null)
        {
            MedicationGuideType medicationGuideType = MedicationGuideType.복약안내문_내용;

            try
            {
                // 기본값 보정: DI 또는 직접 주입 값이 없으면 로컬 Resolve 방식으로 조회
                if (userSettingProvider == null)
                {
                    userSettingProvider = ServiceResolver.Resolve<AgentModel.Interfaces.IUserSettingProvider>();
                }

                if (printOptions == null)
                {
                    printOptions = userSettingProvider.GetPrintOptionType(true);
                }

                // Worked cases: `printType` 0, 1 or 2 reads `복약안내문타입`; null, negative values or 3
                // and above read `A5복약안내문타입`. The selected option having no value keeps the
                // default.
                if (printType.HasValue && printType.Value >= 0 && printType.Value <= 2)
                {
                    if (printOptions.복약안내문타입.HasValue)
                    {
                        // The stored integer is cast without a range check, so any value the
                        // options hold becomes the result.
                        medicationGuideType = (MedicationGuideType)printOptions.복약안내문타입.Value;
                    }
                }
                else if (printOptions.A5복약안내문타입.HasValue)
                {
                    medicationGuideType = (MedicationGuideType)printOptions.A5복약안내문타입.Value;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"Error selecting MedicationGuideType using default MedicationGuideType.Contents");
            }

            return medicationGuideType;
        }

        /// <summary>
        /// Converts a stored integer to `ERP_KIND`. Null and undefined values both map to
        /// `ERP_UNKNOWN`, so callers never receive an out-of-range enum.
        /// </summary>
        public static ERP_KIND ParseErpKind(int? erpKindInt)
        {
            // null 체크
            if (!erpKindInt.HasValue)
            {
                return ERP_KIND.ERP_UNKNOWN;
            }
                        
            // 정의된 값인지 확인하고 반환
            if (Enum.IsDefined(typeof(ERP_KIND), erpKindInt.Value))
            {
                // `Enum.IsDefined` accepts only exact member values; a combination or any other
                // integer falls through to `ERP_UNKNOWN`.
                return (ERP_KIND)erpKindInt.Value;
            }
                        
            // 정의되지 않은 값일 경우 기본값 반환
            return ERP_KIND.ERP_UNKNOWN;
        }

        /// <summary>
        /// J400 원본 JSON에서 <see cref="ReceiptKeys"/> 중 없거나 값이 null인 키를 찾는다.
        /// </summary>
        public static List<string> FindMissingReceiptKeys(string rawJson)
        {
            // `JObject.Parse` throws on invalid JSON or when the root is not an object, such as an
            // array; this method does not catch that.
            var root = JObject.Parse(rawJson);
            var missing = new List<string>();
            foreach (var key in ReceiptKeys)
            {
                // The lookup checks only top-level properties and ignores case, so "totaldrugcost"
                // satisfies "TotalDrugCost".
                var property = root.Property(key, StringComparison.OrdinalIgnoreCase);
                // A key counts as missing when absent or set to JSON null. An empty string or zero
                // counts as present.
                if (property == null || property.Value == null || property.Value.Type == JTokenType.Null)
                {
                    missing.Add(key);
                }
            }
            // Missing keys appear in `ReceiptKeys` order; an empty list means every key was
            // present.
            return missing;
        }

        /// <summary>
        /// 금액을 JSON에 실을 값으로 변환한다.
        /// 안전 정수 범위(±(2^53-1))를 넘는 값은 double 정밀도 왕복을 피하도록 invariant 문자열로,
        /// 그 외의 값은 숫자 그대로 반환한다.
        /// </summary>
        public static object ToJsonSafeAmount(long value)
        {
            // 브라우저 JS Number는 IEEE-754 double이므로 ±(2^53-1)을 넘는 값은 숫자로 실으면 정밀도가 깨진다.
            if (value > MaxSafeJsonInteger || value < -MaxSafeJsonInteger)
            {
                // Example: 9007199254740992 is one above the limit and returns the string
                // "9007199254740992". Comparing against both bounds avoids negating the value, so
                // `long.MinValue` also takes this path safely.
                return value.ToString(CultureInfo.InvariantCulture);
            }

            // In-range values are returned as a boxed long so they serialize as JSON numbers.
            return value;
        }

        /// <summary>
        /// This limit equals 2^53-1, the largest integer a double represents exactly along with
        /// every smaller integer.
        /// </summary>
        public const long MaxSafeJsonInteger = 9007199254740991L;

        /// <summary>
        /// J400 원본 값을 유지한 Kiosk 전용 영수증 출력 데이터를 생성한다.
        ///
        /// 이 DTO는 Web/Peacock 인쇄 판단에 사용하지 않으며, PillChaek에서 별도 영수증 파출력기로
        /// 인쇄할 때만 SERVER-DATA.Receipt 아래에 포함된다.
        /// </summary>
        public static ReceiptPrintData GenerateReceiptPrintData(RalvitraRequest ralvitraRequest)
        {
            // A null request yields null, which `AttachErpPrintMeta` stores as no receipt.
            if (ralvitraRequest == null) return null;
            // Every amount goes through `ToJsonSafeAmount`, and the three enums are stored as
            // their integer values. Exceptions are not caught here and surface to the caller.
            return new ReceiptPrintData
            {
                TotalDrugCost = ToJsonSafeAmount(ralvitraRequest.TotalDrugCost),
                SelfCoverAmount = ToJsonSafeAmount(ralvitraRequest.SelfCoverAmount),
                InsuranceCoverAmount = ToJsonSafeAmount(ralvitraRequest.InsuranceCoverAmount),
                InsuranceNonCoverAmount = ToJsonSafeAmount(ralvitraRequest.InsuranceNonCoverAmount),
                TotalPaidAmount = ToJsonSafeAmount(ralvitraRequest.TotalPaidAmount),
                CardPaidAmount = ToJsonSafeAmount(ralvitraRequest.CardPaidAmount),
                CashPaidReceiptAmount = ToJsonSafeAmount(ralvitraRequest.CashPaidReceiptAmount),
                CashPaidAmount = ToJsonSafeAmount(ralvitraRequest.CashPaidAmount),
                IsIssueCashReceipt = ralvitraRequest.IsIssueCashReceipt,
                IsReIssueCashReceipt = ralvitraRequest.IsReIssueCashReceipt,
                ReceiptIssueDate = ralvitraRequest.ReceiptIssueDate,
                KioskType = (int)ralvitraRequest.KioskTypeName,
                KioskPaymentType = (int)ralvitraRequest.KioskPaymentType,
                KioskPaymentAmount = ToJsonSafeAmount(ralvitraRequest.KioskPaymentAmount),
                SurChargeType = (int)ralvitraRequest.SurChargeType,
                SelfCoverSurchargeRate = ralvitraRequest.SelfCoverSurchargeRate,
                MissingKeys = ralvitraRequest.MissingReceiptKeys != null
                    ? new List<string>(ralvitraRequest.MissingReceiptKeys)
                    : null,
            };
        }

        /// <summary>
        /// 현재 에이전트 버전 문자열을 반환한다.
        /// 읽기 실패 시 null을 반환한다.
        /// </summary>
        public static string GetAgentVersion()
        {
            try
            {
                // Returns whatever `AssemblyInfoHelper` reports; any exception it throws becomes a
                // null version.
                return AssemblyInfoHelper.AssemblyVersion;
            }
            catch (Exception ex)
            {
                // ex.Message는 남기지 않고 예외 유형만 기록한다.
                logger.Warn($"[Receipt] Failed to read agent version. type={ex.GetType().Name}");
                return null;
            }
        }

        /// <summary>
        /// 출력 데이터에 printSource, agentVersion을 채우고 영수증 생성 가능 여부에 따라
        /// Receipt를 포함하거나 null(필드 생략)로 둔다. 영수증 생성 예외가 발생해도
        /// Web/Peacock 처방전 출력 경로는 중단하지 않는다.
        /// </summary>
        public static void AttachErpPrintMeta(
            PrescriptionPrintData data,
            RalvitraRequest ralvitraRequest,
            Func<RalvitraRequest, ReceiptPrintData> receiptBuilder = null)
        {
            // A null target is ignored silently, with no logging and no metadata written.
            if (data == null) return;

            // The source and version are set before the receipt step, so they are present even
            // when the receipt is skipped or fails.
            data.PrintSource = PrintSourceErp;
            data.AgentVersion = GetAgentVersion();

            // 기본값: 영수증 미생성. 실패해도 Web/Peacock 출력은 계속 진행.
            data.Receipt = null;

            try
            {
                // A null `MissingReceiptKeys` means no key check was recorded for this request, so
                // no receipt is built. An empty list passes and a receipt is still built.
                if (ralvitraRequest == null || ralvitraRequest.ReceiptCollectionFailed
                    || ralvitraRequest.MissingReceiptKeys == null)
                {
                    // 원문 JSON 없이 ERP 요청이 들어온 경우 등. Web/Peacock 출력은 계속 진행.
                    logger.Warn("[Receipt] Receipt collection unavailable for this print request. Sending without receipt.");
                    return;
                }

                // Callers may inject a builder; by default `GenerateReceiptPrintData` is used. A
                // builder that returns null leaves `Receipt` null.
                var builder = receiptBuilder ?? GenerateReceiptPrintData;
                data.Receipt = builder(ralvitraRequest);
            }
            catch (Exception ex)
            {
                // 타입만 기록(ex.Message에 환자명/금액/QR 등이 포함될 수 있으므로 생략).
                data.Receipt = null;
                // Only the exception type is logged, and the caller's print flow continues without
                // a receipt.
                logger.Warn($"[Receipt] Failed to build receipt. Sending without receipt. type={ex.GetType().Name}");
            }
        }

        /// <summary>
        /// 테스트 출력(ERP 직접요청이 아닌 미리보기/리스트 경로) 메타 부착.
        /// PrintSource를 "test"로 지정하고 영수증은 포함하지 않는다.
        /// </summary>
        public static void AttachTestPrintMeta(PrescriptionPrintData data)
        {
            // Like the ERP variant, a null target is ignored without logging.
            if (data == null) return;

            // Any receipt set earlier on `data` is cleared below, so test output never carries
            // receipt data.
            data.PrintSource = PrintSourceTest;
            data.AgentVersion = GetAgentVersion();

            // 영수증 부가정보는 전송하지 않는다.
            data.Receipt = null;
        }
    }
}
