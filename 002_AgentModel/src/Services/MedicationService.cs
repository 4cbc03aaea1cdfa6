/*
 * Builds the medication guide view model for one prescription request. Process first asks the
 * prescriptions mapper for enriched prescription rows, then folds the pharmacy's display options
 * and those rows into a PageStrategyParam, which drives both the per-pill conversion and the
 * prescription summary. Each pill is assembled in Convert from several request objects whose
 * Handle methods format one field each, with A5 and A4 layouts taking different guidance paths.
 * Vertical A4 guides also get a pharmacist advice chosen by matching advice combinations against
 * the prescription's EDI codes, and both A4 layouts get up to four food-interaction cautions.
 */
using AgentModel.Api.Res;
using AgentModel.ContentItemWashHandler;
using AgentModel.ContentItemWashHandler.Extension;
using AgentModel.Interfaces;
using AgentModel.MedicationGuide;
using AgentModel.MedicationGuide.Extension;
using AgentModel.Model;
using AgentModel.Model.DrugInfo;
using AgentModel.Model.DrugInfo.DBContext;
using AgentModel.Model.Enums;
using AgentModel.Model.MedicationGuide;
using AgentModel.Model.MedicationGuide.PharmacistAdvice;
using AgentModel.Model.NamedPipe;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AgentModel.Services
{
    public partial class MedicationService
    {
        /// <summary>
        /// Returned by Get약품분류 in place of a drug class when class display is turned off.
        /// </summary>
        public const string EMPTY_약효분류_MARK = "%nbsp;";
        /// <summary>
        /// Advice rows whose 조합명 equals this key are the pharmacy's default advices, used when no
        /// combination advice qualifies.
        /// </summary>
        public static readonly string DefaultAdviceKey = "DefaultAdviceKey";

        /// <summary>
        /// Fallback HTML list items used only in text-advice mode when no default advice row has
        /// non-blank text.
        /// </summary>
        public const string
            DefaultTextAdvice = "<li>정시/정량복용은 정말 중요합니다. 잊지말고 꼭 드세요.</li>" +
                                "<li>복약 알리미를 활용하는 것도 좋은 방법입니다.</li>" +
                                "<li>요즘같은 무더운 날씨에는 온열질환을 조심하셔야 하며, 온열 질환에 좋은 음식으로는 수박, 참외, 오이가 좋습니다.</li>";

        private const int DefaultDepletionNutrientMaxCount = 1; // 고갈영양소 최대 표시개수

        /// <summary>
        /// Supplies the enriched prescription rows that every later step works from.
        /// </summary>
        private readonly IRaltavelPrescriptionsMapper _prescriptionsMapper;
        private readonly PersonalDBContext _personalDbContext;
        private readonly DrugInfoDBContext _drugInfoDbContext;

        public MedicationService(IRaltavelPrescriptionsMapper prescriptionsMapper, PersonalDBContext personalDbContext,
            DrugInfoDBContext drugInfoDbContext)
        {
            _prescriptionsMapper = prescriptionsMapper;
            _personalDbContext = personalDbContext;
            _drugInfoDbContext = drugInfoDbContext;
        }

        public async Task<MedicationGuideViewModel> Process(ProcessViewModel param)
        {
            // The prescription query runs before the page parameters are built, because
            // CreatePageStrategyParam needs its result.
            var prescriptionList = await GetPrescriptionInfos(param.MedicationGuideType, param.DrugInfoOptions, param.RequestBody, param.BizNo, DefaultDepletionNutrientMaxCount, param.TextLanguage);
            var pageSplitParam = CreatePageStrategyParam(param.BizNo, param.DrugInfoOptions, param.RequestBody,
                prescriptionList, param.GetMaxPageCount, param.TextLanguage);

            var pills = CreatePillViewModels(pageSplitParam);


            // The summary uses the full list when the receipt duplicate option is ON and the
            // de-duplicated list otherwise; the pill list is chosen separately by 처방전동일약품처리.
            var result = new MedicationGuideViewModel
            {
                Pills = pills,
                처방전요약s = new Teoul처방전요약
                {
                    PrescriptionList = pageSplitParam.영수증동일약품처리 == EXCEPT_DUPLICATE.ON ? pageSplitParam.PrescriptionList : pageSplitParam.GetPrescriptionListWithoutDuplicate(),
                    TextLanguage = pageSplitParam.TextLanguage,
                    대체조제표시 = pageSplitParam.대체조제표시
                }.Handle()
            };

            DateTime pharmacyDate;
            // PharmacyDate must be exactly yyyyMMdd; the expiration is that date plus
            // NumberDosingDays, written as yyyy.MM.dd, and it stays unset when parsing fails.
            if (DateTime.TryParseExact(param.RequestBody.PharmacyDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out pharmacyDate))
            {
                result.MedicationExpirationDate = string.Format("{0:yyyy}.{0:MM}.{0:dd}", pharmacyDate.AddDays(param.RequestBody.NumberDosingDays));
            }

            // A4 세로형
            if (param.MedicationGuideType == MedicationGuideType.Vertical)
            {
                // A4_세로일 때만 표시
                var edis = prescriptionList.Select(n => n.Edicode).ToList();
                // The advice is picked by matching against the EDI codes of the rows returned by
                // the mapper.
                var advice = await GetPharmacistAdvice(param.BizNo, pageSplitParam.텍스트어드바이스사용여부, edis);

                var 음식물상호작용대체s = await Handle음식물(prescriptionList.Select(n => n.음식물상호작용주의사항).ToList());
                result.A4ContentsHeaderSummary = new A4ContentsHeaderSummary
                {
                    약사의어드바이스 = advice?.AdviceContents,
                    어드바이스헤더 = advice?.AdviceHeader,
                    주의해서섭취해야할영양소와음식 = 음식물상호작용대체s
                };
            }
            else if (param.MedicationGuideType == MedicationGuideType.Horizontal)
            {
                // Horizontal guides get only the food cautions and no pharmacist advice; other
                // guide types get no header summary at all.
                result.A4ContentsHeaderSummary = new A4ContentsHeaderSummary
                {
                    주의해서섭취해야할영양소와음식 = await Handle음식물(prescriptionList.Select(n => n.음식물상호작용주의사항).ToList())
                };
            }

            return result;
        }


        /// <summary>
        /// Returns an empty list for null or empty input; otherwise keeps rows with priority below
        /// 4 whose caution matches one given, orders by priority then replacement text, and returns
        /// at most four texts. The query runs synchronously and is wrapped in a completed task.
        /// </summary>
        Task<List<string>> Handle음식물(ICollection<string> cautions)
        {
            if (cautions == null || !cautions.Any()) return Task.FromResult(new List<string>());
            return Task.FromResult(
                _drugInfoDbContext.음식물상호작용대체
                    .AsNoTracking()
                    .Where(n => n.노출우선순위 < 4 && cautions.Contains(n.주의사항))
                    .OrderBy(f => f.노출우선순위)
                    .ThenBy(f => f.주의사항2)
                    .Take(4)
                    .Select(n => n.주의사항2)
                    .ToList()
            );
        }

       
        /// <summary>
        /// Chooses one pharmacist advice for the pharmacy. Each advice is linked to combination
        /// rows, each carrying an EDI code; an advice qualifies when every one of its combination
        /// groups has a code on the prescription. When none qualifies the pharmacy's default advice
        /// is used. usingTextAdvice only matters on the default path.
        /// </summary>
        private Task<ResponsePharmacyAdvice?> GetPharmacistAdvice(string bizNo, bool usingTextAdvice, ICollection<string> ediCodes)
        {
            // The date of each row is the later of 등록일 and modifyAt, falling back to 등록일 and then
            // to the current time when both are null.
            var matchedAdvices = _personalDbContext.약사어드바이스
                .Join(_personalDbContext.조합, a => (int?)a.어드바이스_일련번호, c => c.어드바이스_일련번호, (a, c) => new { a, c })
                .Where(h => h.a.약국사업자등록번호 == bizNo)
                .OrderByDescending(c => c.c.등록일)
                .Select(h => new PharmacistAdviceViewModel
                {
                    어드바이스 = h.a.어드바이스,
                    AdviceId = h.c.어드바이스_일련번호.GetValueOrDefault(),
                    조합순번 = h.c.조합순번.GetValueOrDefault(),
                    표준코드 = h.c.표준코드,
                    등록일 = (h.c.modifyAt != null && h.c.등록일 > h.c.modifyAt ? h.c.등록일 : h.c.modifyAt) ?? h.c.등록일 ?? DateTime.Now
                });

            // Loads the rows into memory and groups them by advice id and combination sequence, so
            // each group lists the EDI codes of one combination.
            var groupedMyList = matchedAdvices.AsEnumerable()
                .ToList()
                .GroupBy(
                    x => new { 어드바이스_일련번호 = x.AdviceId, x.조합순번 },
                    p => new { 어드바이스_일련번호 = p.AdviceId, p.표준코드, p.어드바이스, p.등록일 },
                    (key, g) => new
                    {
                        Id = key.어드바이스_일련번호,
                        조합순번 = key.조합순번,
                        Stuff = g.ToList()
                    })
                .ToList();

            var qualifiedAdvices = new List<PharmacistAdviceViewModel>()
                    {
                    };
            groupedMyList
                .Select(xx => xx.Id)
                .Distinct()
                .ToList()
                .ForEach(distinctedAdvideId =>
                {
                    // Id가 같으면 
                    // 처방전의 모든 약품코드와,groupedMyList 안에 있는 모든 stuff 는 값은데 비교했을때
                    var groupedMyListCount = groupedMyList.AsEnumerable().Count(x => x.Id == distinctedAdvideId);
                    // matchCount counts the groups for this advice that have a code on the
                    // prescription, and groupedMyListCount counts the groups. The advice qualifies only
                    // when the two are equal and greater than zero. For example, three groups with
                    // one code each qualify only if all three codes appear on the prescription.
                    var matchCount = groupedMyList.Where(x => x.Id == distinctedAdvideId)
                        .Count(xx => xx.Stuff.Any(aa => ediCodes.Contains(aa.표준코드)));
                    if (groupedMyListCount == matchCount
                        && matchCount > 0
                       )
                    {
                        // Records one entry per qualifying advice, carrying the date of its first
                        // group's first row and the match count used for ranking.
                        qualifiedAdvices.Add(groupedMyList.FirstOrDefault(x => x.Id == distinctedAdvideId)?.Stuff
                            .Select(zz => new PharmacistAdviceViewModel
                            { Date = zz.등록일, AdviceId = zz.어드바이스_일련번호, MatchCount = matchCount }).FirstOrDefault());

                    }
                });
            // The advice with most matched groups wins; on a tie the earliest date wins.
            var bestAdvice = qualifiedAdvices.OrderByDescending(z => z.MatchCount).ThenBy(z => z.Date).Take(1).FirstOrDefault();
            var vo = new ResponsePharmacyAdvice { AdviceHeader = "약사" };
            if (bestAdvice == null)
            {
                // Default advices are rows of this pharmacy whose 조합명 is DefaultAdviceKey.
                var defaultAdvices = _personalDbContext.약사어드바이스
                    .Where(n => n.약국사업자등록번호 == bizNo && n.조합명 == DefaultAdviceKey)
                    .ToList();

                vo.AdviceContents = SelectDefaultAdviceContents(defaultAdvices, usingTextAdvice);

                return Task.FromResult(vo);
            }

            // The winning advice's text is read again by serial number; if that row is gone, the
            // contents are null but the header is still set.
            var adviceRecord = _personalDbContext.약사어드바이스.FirstOrDefault(n => n.어드바이스_일련번호 == bestAdvice.AdviceId);
            return Task.FromResult(new ResponsePharmacyAdvice { AdviceContents = adviceRecord?.어드바이스, AdviceHeader = "약사" });
        }


        /// <summary>
        /// 기본 어드바이스 내용을 선택
        /// </summary>
        /// <param name="defaultAdvices"></param>
        /// <param name="usingTextAdvice"></param>
        /// <returns></returns>
        public static string SelectDefaultAdviceContents(IEnumerable<약사어드바이스>? defaultAdvices,
            bool usingTextAdvice)
        {
            // Null input is treated as empty. Rows are taken from the highest serial number down,
            // and the first non-blank text (or image, when text mode is off) wins. For example,
            // serials 7 with blank text and 5 with text "a" give "a" in text mode.
            var defaultAdvice = (defaultAdvices ?? Enumerable.Empty<약사어드바이스>())
                .OrderByDescending(n => n.어드바이스_일련번호)
                .Select(n => usingTextAdvice ? n.어드바이스 : n.어드바이스이미지)
                .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));

            // With no usable row, image mode returns an empty string while text mode falls back to
            // DefaultTextAdvice.
            if (defaultAdvice == null)
            {
                if (!usingTextAdvice) return "";
                defaultAdvice = DefaultTextAdvice;
            }

            return defaultAdvice;
        }


        /// <summary>
        /// Uses the full prescription list when 처방전동일약품처리 is set and the de-duplicated list
        /// otherwise, wraps each row with the page options, and converts them one at a time in list
        /// order.
        /// </summary>
        private List<PillViewModel> CreatePillViewModels(PageStrategyParam param)
        {
            return (param.처방전동일약품처리 ? param.PrescriptionList : param.GetPrescriptionListWithoutDuplicate())
                        .Select(item => new RaltavelPillRequest(item, param))
                        .Select(pillRequest =>
                        {
                            var 분할복약안내 = !string.IsNullOrEmpty(pillRequest.단위)
                                ? Regex.Replace(pillRequest.단위, @"\s+", "")
                                : pillRequest.단위;
                            // Blocks until this pill is built before the next row is converted.
                            return Convert(pillRequest).Result;
                        })
                        .ToList();
        }

        /// <summary>
        /// Builds the mapper request from the pharmacy options and the incoming prescription rows;
        /// EDI and dik codes are trimmed unless null or empty, and a null row list becomes an empty
        /// list.
        /// </summary>
        private async Task<List<PrescriptionInfoDto>> GetPrescriptionInfos(MedicationGuideType medicationGuideType,
            DrugInfoOptions userInfo, RalvitraRequest requestBody, string bizNo, int 고갈영양소MaxCount,
            TEXT_LANGUAGE textLanguage = TEXT_LANGUAGE.ko)
        {
            var query = new PrescriptionsRequest
            {
                bizNo = bizNo,
                ERPProgramKind = requestBody.ERPProgramKind,
                GuideType = medicationGuideType,
                TextLanguage = textLanguage,
                고갈영양소출력여부 = userInfo.고갈영양소표시여부,
                고갈영양소MaxCount = 고갈영양소MaxCount,
                약효분류표시여부 = userInfo.약효분류표시여부,
                prescriptionList = requestBody.RescriptionInfoList?.Select(n => new PrescriptionInfoDto
                {
                    Edicode = string.IsNullOrEmpty(n.Edicode) ? n.Edicode : n.Edicode.Trim(),
                    DrugName = n.DrugName,
                    Days = n.Days,
                    NumberDoses = n.NumberDoses,
                    Does = n.Does,
                    PrescriptionMsg = n.PrescriptionMsg,
                    InsuranceKind = n.InsuranceKind,
                    IsBefore = n.IsBefore,
                    Location = n.Location,
                    dik_code = string.IsNullOrEmpty(n.dik_code) ? n.dik_code : n.dik_code.Trim(),
                }).ToList() ?? new List<PrescriptionInfoDto>(),
                allowCatetories = userInfo.복용시주의사항분류,
                allowTextgrams = userInfo.Textgram분류,
                제외할단어 = userInfo.제외할단어
            };

            return await this._prescriptionsMapper.GetPrescriptions(query);
        }

        /// <summary>
        /// Copies the display options into one parameter object that both the pill list and the
        /// summary read; the medication expiration text comes from 복약만료일.Handle using the request's
        /// pharmacy date and dosing days.
        /// </summary>
        private static PageStrategyParam CreatePageStrategyParam(string bizNo, DrugInfoOptions userInfo,
            RalvitraRequest requestBody, List<PrescriptionInfoDto> prescriptionList, int maxPageCount,
            TEXT_LANGUAGE textLanguage)
        {
            return new PageStrategyParam
            {
                PrescriptionList = prescriptionList,
                처방전동일약품처리 = userInfo.처방전동일약품처리,
                영수증동일약품처리 = userInfo.영수증동일약품처리,
                텍스트어드바이스사용여부 = userInfo.텍스트어드바이스사용여부,
                약품위치표기 = userInfo.약품위치표기,
                병원처방용법출력 = userInfo.병원처방용법출력,
                성분명표시 = userInfo.성분명표시,
                A4효능설명 = userInfo.A4효능설명,
                약품식별문자 = userInfo.약품식별문자,
                약이미지크기 = userInfo.약이미지크기,
                복용법영상안내표기 = userInfo.복용법영상안내표기,
                필첵QRCODE표기 = userInfo.필첵QRCODE표기,
                처방용법표기 = userInfo.처방용법표기,
                대체조제표시 = userInfo.대체조제표시,

                BizNo = bizNo,
                MaxPageCount = maxPageCount,
                MedicationExpirationDate = new 복약만료일
                {
                    PharmacyDate = requestBody.PharmacyDate,
                    NumberDosingDays = requestBody.NumberDosingDays
                }.Handle(),
                TextLanguage = textLanguage
            };
        }

        /// <summary>
        /// Assembles one pill view model. Each formatted field comes from a small request object's
        /// Handle, and the pictogram field merges the main-ingredient pictograms with the
        /// pharmacy's own from LoadPharmacyPicto. A 복용법ID that is null or not positive is stored as
        /// null. Layout-specific guidance is added last.
        /// </summary>
        private async Task<PillViewModel> Convert(RaltavelPillRequest request)
        {
            var pill = new PillViewModel
            {
                PrescriptionMsg = request.PrescriptionMsg,
                의약품명 = Get의약품명(request),
                약품분류 = Get약품분류(request),
                약효설명 = Get약효설명(request),
                식별정보 = Make식별정보(request),
                약품이미지 = new RequestIdentity()
                {
                    ProductCode = request.ProductCode,
                    erpProgramKind = request.ERPProgramKind,
                    EdiCode = request.EDI_CODE,
                    PharmBizNo = request.PharmBizNo,
                    약국Base64FileName = request.약국Base64FileName,
                    터울Base64 = request.터울Base64,
                },
                InsuranceMatchType = request.InsuranceMatchType,
                IsBefore = request.IsBefore,
                성분명표시 = request.성분명표시,
                A4효능설명 = request.A4효능설명,
                약품위치 = request.약품위치,
                약품위치표기 = request.약품위치표기,
                효능설명 = new Teoul효능설명
                {
                    약국부가효능설명 = request.약국부가효능설명,
                    약효설명 = request.약효설명,
                    약효설명En = request.약효설명En,
                    약효설명Localized = request.약효설명Localized,
                    TextLanguage = request.TextLanguage
                }.Handle(),
                약이미지크기 = request.약이미지크기,
                IngredientCodeWithoutStrength = request.IngredientCodeWithoutStrength,
                depletionNutrient = request.고갈영양소영문,
                고갈영양소 = new 고갈영양소Request
                {
                    고갈영양소영문 = request.고갈영양소영문,
                    고갈영양소출력여부 = request.고갈영양소출력여부,
                    maxCount = request.고갈영양소MaxCount,
                }.Handle(),
                복용시기방법 = new Teoul복약시기방법
                {
                    병원처방용법출력 = request.병원처방용법출력,
                    hasDuplicatePillInfo = request.hasDuplicatePillInfo,
                    일수 = request.일수,
                    일회투약횟수 = request.일회투약횟수,
                    일회투여량 = request.일회투여량,
                    처방정보 = request.PrescriptionMsg,
                    단위 = request.단위,
                    단위En = request.단위En,
                    제형 = request.제형,
                    약품명 = request.약품명,
                    TextLanguage = request.TextLanguage
                }.Handle(),
                텍스트그램 = await new PictoRequest
                {
                    MedicationGuideType = request.GuideType,
                    TextLanguage = request.TextLanguage,
                    Picto = request.주성분복약안내?.Picto ?? ImmutableHashSet.Create<터울픽토그램>(),
                    PharmacyPicto = this.LoadPharmacyPicto(request),
                    AllowCatetories = request.AllowTextgrams
                }.Handle(),
                복용법영상안내표기 = request.복용법영상안내표기,
                필첵QRCODE표기 = request.필첵QRCODE표기,
                복용법ID = request.복용법ID is null or <= 0 ? null : request.복용법ID.Value,
                처방용법표기 = request.처방용법표기,
                주성분코드 = request.주성분코드,
                ModifyAt = request.ModifyAt,
                EDI_CODE = request.EDI_CODE,
                출력제외 = request.출력제외
            };

            // 약이미지크기 가 실제크기 일 경우에만
            if (request.약이미지크기 == 약이미지크기.실제크기)
            {
                // Long and short axis lengths are copied only for actual-size images; otherwise
                // the size fields stay unset.
                pill.약품크기Width = request.터울약품장축길이;
                pill.약품크기Height = request.터울약품단축길이;
            }

            pill.처방전요약 = new PrescriptionSummaryViewModel(request.일회투여량, request.일회투약횟수, request.일수, request.PrescriptionMsg,
                request.주성분코드);

            // A5 guides get a single newline-joined text, all other guide types get the A4
            // guidance list.
            if (request.GuideType.IsA5())
            {
                await HandleA5Guide(request, pill);
            }
            else
            {
                await HandleA4Guide(request, pill);
            }

            return pill;
        }

        /// <summary>
        /// Missing main-ingredient A5 guides are treated as an empty set; the resulting titles are
        /// ordered by OrderNumber and joined with newlines.
        /// </summary>
        private static async Task HandleA5Guide(RaltavelPillRequest request, PillViewModel pill)
        {
            var informations = await new A5복약안내Request
            {
                약국부가복약지도 = request.약국_간편복약안내,
                AllowCatetories = request.AllowCatetories,
                A5Guides = request.주성분복약안내?.A5 ?? ImmutableHashSet.Create<KoEnString>(),
                TextLanguage = request.TextLanguage
            }.HandleA5주의사항();

            pill.간편복약안내 = string.Join("\n",
                informations.OrderBy(n => n.OrderNumber).Select(n => n.Title).ToList());
        }

        /// <summary>
        /// Missing main-ingredient A4 guides are treated as an empty set, so only the pharmacy's
        /// additions and the allowed categories shape the result.
        /// </summary>
        private static async Task HandleA4Guide(RaltavelPillRequest request, PillViewModel pill)
        {
            pill.A4복약안내 = await new A4복약안내Request
            {
                약국부가복약지도 = request.약국부가복약지도,
                AllowCatetories = request.AllowCatetories,
                A4Guides = request.주성분복약안내?.A4 ?? ImmutableHashSet.Create<KoEnString>(),
                TextLanguage = request.TextLanguage
            }.HandleA4주의사항();
        }


        #region "ERP 값 대신 터울 데이터 들어가는 영역"

        private string Get의약품명(RaltavelPillRequest request)
        {
            return new Teoul의약품명Request
            {
                약품명 = request.약품명,
                약품명En = request.약품명En,
                약품명FromErp = request.약품명FromErp,
                대체조제표시 = request.대체조제표시,
                TextLanguage = request.TextLanguage
            }.Handle();
        }

        /// <summary>
        /// When drug class display is off the empty mark is returned without consulting the class
        /// request.
        /// </summary>
        private string Get약품분류(RaltavelPillRequest request)
        {
            if (!request.약효분류표시여부)
            {
                // 빈값일때 %nbsp; 로 표시 
                return EMPTY_약효분류_MARK;
            }

            return new Teoul분류Request
            {
                약국입력_약효분류 = request.약국부가입력약효분류,
                약품분류 = request.약품분류,
                약품분류En = request.약품분류En,
                약품분류Localized = request.약품분류Localized,
                TextLanguage = request.TextLanguage,
                제외할단어 = request.제외할단어,
            }.Handle();
        }

        /// <summary>
        /// Keeps at most the first two efficacy descriptions.
        /// </summary>
        private List<string> Get약효설명(RaltavelPillRequest request)
        {
            return new Teoul성분약효
            {
                    성분명 = request.성분명,
                    성분명En = request.성분명En,
                    TextLanguage = request.TextLanguage,
                    GuideType = request.GuideType
                }.Handle()
                .Take(2)
                .ToList();
        }

        private 식별정보 Make식별정보(RaltavelPillRequest request)
        {
            // Identification codes default to empty strings when null; colors and marks start
            // empty and are filled from pharmacy values first, then from the Teoul values, so a
            // field stays empty only when both are empty.
            var divide = new 식별정보()
            {
                약품식별문자 = request.약품식별문자,
                앞식별표시코드 = request.터울약정보식별코드앞 ?? "",
                뒤식별표시코드 = request.터울약정보식별코드뒤 ?? "",

                앞면색 = "",
                뒷면색 = "",
                앞식별표시 = "",
                뒤식별표시 = "",
                TextLanguage = request.TextLanguage
            };

            // a. 약국 약정보가 있다면 우선 1
            // else 터울 약정보 있다면 2 
            // else ""

            if (!string.IsNullOrEmpty(request.약국약정보색상앞))
                divide.앞면색 = request.약국약정보색상앞;
            else if (!string.IsNullOrEmpty(request.터울약정보색상앞))
                divide.앞면색 = request.터울약정보색상앞;

            if (!string.IsNullOrEmpty(request.약국약정보색상뒤))
                divide.뒷면색 = request.약국약정보색상뒤;
            else if (!string.IsNullOrEmpty(request.터울약정보색상뒤))
                divide.뒷면색 = request.터울약정보색상뒤;

            if (!string.IsNullOrEmpty(request.약국약정보표시앞))
                divide.앞식별표시 = request.약국약정보표시앞;
            else if (!string.IsNullOrEmpty(request.터울약정보표시앞))
                divide.앞식별표시 = request.터울약정보표시앞;

            if (!string.IsNullOrEmpty(request.약국약정보표시뒤))
                divide.뒤식별표시 = request.약국약정보표시뒤;
            else if (!string.IsNullOrEmpty(request.터울약정보표시뒤))
                divide.뒤식별표시 = request.터울약정보표시뒤;

            return divide;
        }

        #endregion
    }
}
