/*
 * Fills each prescription line of a request with drug information, pharmacy-specific extras and
 * ingredient guidance. GetPrescriptions first fills empty Edicode values from earlier
 * name-matching history. It then collects the codes and reads the pharmacy's code-to-ProductCode
 * mappings. Next it runs one raw SQL query on the drug-info context and one EF join on the
 * personal context, and loads guidance keyed by 주성분코드. MapPrescriptions copies these results onto
 * the request's own line objects and returns them in request order. Each context runs one query at
 * a time, and the Task-returning helpers work synchronously and return completed tasks.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using AgentModel.Model;
using System.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using NLog;
using System.Data.Common;
using AgentModel.Model.DrugInfo;
using AgentModel.Model.DrugInfo.DBContext;
using System.Collections.Immutable;
using AgentModel.Interfaces;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using AgentModel.Model.NamedPipe;
using AgentModel.Model.MedicationGuide;

namespace AgentModel.MedicationGuide;

public partial class RaltavelPrescriptionsMapper : IRaltavelPrescriptionsMapper
{
    /// <summary>
    /// Used only to warn when a localized guidance lookup fails and the English fallback is used.
    /// </summary>
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Matches any run of whitespace, so NormalizeDrugName can collapse it to a single space.
    /// </summary>
    private static readonly Regex MultiSpaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

    // ===== 공통 쿼리 생성부 =====
    private const string BasePrescriptionQuery = @"
     select p.EdiCode              as EDI_CODE
     , p.ProductCode          as ProductCode
     , p.MasterIngredientCode as 주성분코드
     , p.IngredientCodeWithoutStrength as IngredientCodeWithoutStrength
     , p.Name                 as 약품명
     , p.NameEng             as 약품명En
     , p.Base64              as 터울Base64
     , p.색상앞               as 터울약정보색상앞
     , p.색상뒤               as 터울약정보색상뒤
     , p.표시앞               as 터울약정보표시앞
     , p.표시뒤               as 터울약정보표시뒤
     , p.약품장축길이           as 터울약품장축길이
     , p.약품단축길이           as 터울약품단축길이
     , p.식별표시코드앞          as 터울약정보식별코드앞
     , p.식별표시코드뒤          as 터울약정보식별코드뒤
     , p.Unit                as 단위
     , p.UnitEn             as 단위En
     , p.DosageFormName     as 제형
     , p.DepletedNutrients  as 고갈영양소영문
     , '' as 음식물상호작용주의사항
     , m.성분명한글            as 성분명
     , m.성분명               as 성분명En
     , effect.터울버전         as 약효설명
     , effect.EnglishText   as 약효설명En
     , kind.약품분류           as 약품분류
     , kind.EnglishText    as 약품분류En
     , kindl.약품분류         as 약품분류Localized
     , effectl.약효설명       as 약효설명Localized";

    /// <summary>
    /// Drug-info database, used for the raw prescription query and for ingredient guidance and its
    /// localized rows.
    /// </summary>
    private readonly DrugInfoDBContext _pharmInfoDbContext;
    /// <summary>
    /// Per-pharmacy database; every query on it is filtered by the pharmacy business number.
    /// </summary>
    private readonly PersonalDBContext _personalDbContext;

    public RaltavelPrescriptionsMapper(DrugInfoDBContext pharmInfoDbContext, PersonalDBContext personalDbContext)
    {
        _pharmInfoDbContext = pharmInfoDbContext;
        _personalDbContext = personalDbContext;
    }

    /// <summary>
    /// Builds a SQL string literal by doubling embedded quotes, e.g. O'Neil becomes 'O''Neil'; a
    /// null value gives ''.
    /// </summary>
    private static string SqlQuote(string value) => $"'{value?.Replace("'", "''")}'";

    /// <summary>
    /// 공통 Raw SQL 실행부 – WHERE 절만 외부에서 받는다
    /// </summary>
    private List<RaltavelPrescriptionQueryModel> GetPrescriptionsByCode(ImmutableHashSet<string> codes, string pharmCodeStrings, SqliteParameter biz, TEXT_LANGUAGE textLanguage = TEXT_LANGUAGE.ko)
    {
        // Turns the code set into an IN list, e.g. {A1, B2} becomes 'A1','B2';
        // GetPrescriptionModels calls this only with a non-empty set, so the list is never empty.
        string edis = string.Join(",", codes?.Select(n => SqlQuote(n)));

        // Bound to @lang in the localized joins; the value is the enum member name, e.g. ko.
        var langParam = new Microsoft.Data.Sqlite.SqliteParameter("lang", textLanguage.ToString());

        #region Query
        // code_mapping holds the EDI mapping rows for the requested codes. The inner select takes
        // products reached through those rows, plus any extra condition passed in
        // pharmCodeStrings. A product reached only through that extra condition gets a null
        // EdiCode from the left join. A product mapped to several requested codes yields one row
        // per code. Every later join is a left join, so missing ingredient, classification or
        // localized rows give null columns and never drop the product.
        var query = $@"
                        WITH code_mapping AS (
                            SELECT * FROM ProductCodeEdiMappings
                            WHERE EdiCode IN ({edis})
                        )
                        {BasePrescriptionQuery}
                        FROM (
                            SELECT 
                                cm.EdiCode as EdiCode,
                                u.*
                            FROM (
                                SELECT p.* 
                                FROM ProductInfos p
                                WHERE p.ProductCode in (select ProductCode from code_mapping)
                                {pharmCodeStrings}
                            ) u
                            LEFT OUTER JOIN code_mapping cm ON u.ProductCode = cm.ProductCode
                        ) p
                        LEFT OUTER JOIN 터울주성분 m ON p.MasterIngredientCode = m.심평원성분코드
                        LEFT OUTER JOIN 터울약품분류 kind ON m.약품분류ID = kind.약품분류ID
                        LEFT OUTER JOIN 터울약효설명 effect ON m.약효설명ID = effect.약효설명ID
                        LEFT OUTER JOIN 터울약품분류_다국어 kindl ON kindl.약품분류ID = m.약품분류ID AND kindl.언어 = @lang
                        LEFT OUTER JOIN 터울약효설명_다국어 effectl ON effectl.약효설명ID = m.약효설명ID AND effectl.언어 = @lang";
        #endregion

        // Rows are read-only query models, so tracking is turned off.
        return _pharmInfoDbContext.RaltavelPrescriptionQueryModel
                            .FromSqlRaw(query, biz, langParam)
                            .AsNoTracking().ToList();
    }

    /// <summary>
    /// Passes straight through to GetPrescriptionsByCode with the same arguments.
    /// </summary>
    private List<RaltavelPrescriptionQueryModel> EdiOnlyCase(ImmutableHashSet<string> edis, string pharmCodeStrings, Microsoft.Data.Sqlite.SqliteParameter biz, TEXT_LANGUAGE textLanguage = TEXT_LANGUAGE.ko)
    {
        return GetPrescriptionsByCode(edis, pharmCodeStrings, biz, textLanguage);
    }

    /// <summary>
    /// Reads pharmacy-entered extras for the requested codes. It left-joins them to the pharmacy's
    /// identification rows, both filtered to the same business number.
    /// </summary>
    private List<PersonalPrescriptionViewModel> GetPersonalDbEdiCase(ImmutableHashSet<string> edis, string bizNo)
    {
        var query = _personalDbContext.약품부가정보
                        .Where(n => n.약국사업자등록번호 == bizNo && edis.Contains(n.표준코드));

        var query2 = _personalDbContext.낱알식별정보.Where(i => i.약국사업자등록번호 == bizNo);

        // GroupJoin with SelectMany and DefaultIfEmpty is a left outer join. A code with no
        // identification row still yields one model, with empty strings for the identification
        // text. A code with several identification rows yields several models, and
        // MapPrescriptions keeps the first.
        var p = query.GroupJoin
                     (
                         query2,
                         n => n.표준코드,
                         i => i.표준코드,
                         (n, ii) => new { n, ii }
                     )
                     .SelectMany(n => n.ii.DefaultIfEmpty(), (n, i) => new PersonalPrescriptionViewModel()
                     {
                         EDI_CODE = n.n.표준코드,
                         약국_간편복약안내 = n.n.간편복약안내,
                         약국부가복약지도 = n.n.복약지도,
                         약국부가효능설명 = n.n.효능설명,
                         약국부가입력약효분류 = n.n.약효분류,
                         복용법ID = n.n.복용법ID,
                         약국약정보색상앞 = i.색상앞 ?? "",
                         약국약정보색상뒤 = i.색상뒤 ?? "",
                         약국약정보표시앞 = i.표시앞 ?? "",
                         약국약정보표시뒤 = i.표시뒤 ?? "",
                         약국Base64FileName = i.Base64FileName ?? "",
                         modifyAt = i.modifyAt,
                         출력제외 = n.n.출력제외
                     });

        // Materializing here runs the query on the personal context before the next step starts.
        return p.ToList();
    }
    /// <summary>
    /// Writes into the DTO named source. Drug-info columns are always overwritten. Pharmacy fields
    /// are set only when a personal row exists; otherwise the DTO keeps its values.
    /// </summary>
    private static void Mapping(PrescriptionInfoDto source, RaltavelPrescriptionQueryModel item, PersonalPrescriptionViewModel? personal)
    {
        source.ProductCode = item.ProductCode;
        source.주성분코드 = item.주성분코드;
        source.ProductName = item.약품명;
        source.ProductNameEn = item.약품명En;
        source.IngredientCodeWithoutStrength = item.IngredientCodeWithoutStrength;
        source.성분명 = item.성분명;
        source.성분명En = item.성분명En;
        source.약품분류 = item.약품분류;
        source.약품분류En = item.약품분류En;
        source.약효설명 = item.약효설명;
        source.약효설명En = item.약효설명En;
        source.약품분류Localized = item.약품분류Localized;
        source.약효설명Localized = item.약효설명Localized;
        source.단위 = item.단위;
        source.단위En = item.단위En;
        source.제형 = item.제형;
        source.터울Base64 = item.터울Base64;
        source.터울약정보색상앞 = item.터울약정보색상앞;
        source.터울약정보색상뒤 = item.터울약정보색상뒤;
        source.터울약정보표시앞 = item.터울약정보표시앞;
        source.터울약정보표시뒤 = item.터울약정보표시뒤;
        source.터울약품장축길이 = item.터울약품장축길이;
        source.터울약품단축길이 = item.터울약품단축길이;
        source.고갈영양소영문 = item.고갈영양소영문;

        if (personal is not null)
        {
            source.약국Base64FileName = personal.약국Base64FileName;
            source.약국약정보색상앞 = personal.약국약정보색상앞;
            source.약국약정보색상뒤 = personal.약국약정보색상뒤;
            source.약국약정보표시앞 = personal.약국약정보표시앞;
            source.약국약정보표시뒤 = personal.약국약정보표시뒤;
            source.약국부가복약지도 = personal.약국부가복약지도;
            source.약국부가효능설명 = personal.약국부가효능설명;
            source.약국부가입력약효분류 = personal.약국부가입력약효분류;
            source.약국간편복약안내 = personal.약국_간편복약안내;
            source.복용법id = personal.복용법ID;
            source.ModifyAt = personal.modifyAt;
            source.출력제외 = personal.출력제외;
        }
    }
    /// <summary>
    /// Matches the request codes against PharmCode, because a request line may carry a pharmacy
    /// code instead of an EDI code.
    /// </summary>
    private List<PharmProductMapping> GetPharmProductMappingByBizNo(string bizNo, ImmutableHashSet<string> edis)
    {
        return _personalDbContext.PharmProductMappings.AsNoTracking()
                                                  .Where(n => bizNo == n.BizNo && edis.Contains(n.PharmCode)).ToList();
    }

    /// <summary>
    /// Receives the first work item of an ingredient group and the whole group, and gathers the
    /// group's non-null A4, A5 and Picto values into lists on that first item. Each work item
    /// carries only one of the three, so nothing is lost.
    /// </summary>
    private readonly Func<주성분복약안내Work, List<주성분복약안내Work>, 주성분복약안내Work> _replaceWithA4 = (a, b) =>
    {
        a.A4s = b.Where(n => n.A4 != null).Select(n => n.A4!).ToList();
        a.A5s = b.Where(n => n.A5 != null).Select(n => n.A5!).ToList();
        a.Pictos = b.Where(n => n.Picto != null).Select(n => n.Picto!).ToList();
        return a;
    };

    // ================== 공개 메서드 ==================
    public async Task<List<PrescriptionInfoDto>> GetPrescriptions(PrescriptionsRequest request)
    {
        // 빈 edicode 품명 보정 (데이터 미리 수집 방식)
        await ResolveEmptyEdicodesByDrugNameAsync(request);

        // Runs after the name-based fill, so codes filled in there are included.
        ImmutableHashSet<string> edis = ExtractCodes(request);
        var pharmMapping = GetPharmProductMapping(request.bizNo, edis);
        var prescriptionModels = await GetPrescriptionModels(request, edis, pharmMapping);
        var personalModels = await GetPersonalModels(request.bizNo, edis);
        // Guidance is loaded only for ingredient codes of drug rows actually found.
        var ingredientGuide = GetMainIngredientGuide(prescriptionModels.Select(n => n.주성분코드).ToImmutableHashSet(), request.TextLanguage);

        // Only after all queries finish is anything copied onto the request lines.
        return MapPrescriptions(request, prescriptionModels, personalModels, pharmMapping, ingredientGuide);
    }

    /// <summary>
    /// 빈 edicode 품명 보정 (데이터 미리 수집 방식 – Attach / Views 호완)
    /// WorkType=2(GetAutoCompliteDrugIfNull) 또는 WorkType=5(GetAutoCompliteDrug) 이력에서 약품명 매칭
    /// DB Context를 병렬 접근하지 않도록 모든 데이터를 먼저 수집한 후 메모리에서 처리
    /// </summary>
    private async Task ResolveEmptyEdicodesByDrugNameAsync(PrescriptionsRequest request)
    {
        // Nothing to resolve without lines, and the history lookup needs a business number.
        if (request?.prescriptionList is null || request.prescriptionList.Count == 0) return;
        if (string.IsNullOrWhiteSpace(request.bizNo)) return;

        // Only lines with no code but a usable drug name are candidates.
        var emptyEdiLines = request.prescriptionList
            .Where(x => x != null && string.IsNullOrEmpty(x.Edicode) && !string.IsNullOrWhiteSpace(x.DrugName))
            .ToList();

        if (emptyEdiLines.Count == 0) return;

        // Both raw and normalized names are searched, e.g. "  Foo   10mg " also looks up "Foo
        // 10mg", so a history row matches in either form.
        var rawNames = emptyEdiLines.Select(x => x.DrugName).Distinct().ToList();
        var normalizedNames = rawNames.Select(NormalizeDrugName).Distinct().ToList();
        var nameCandidates = rawNames.Concat(normalizedNames).Distinct().ToList();

        // 1단계: MissingCodeWorkHistories 조회
        var histories = await _personalDbContext.MissingCodeWorkHistories.AsNoTracking()
            .Where(h => h.BizNo == request.bizNo
                && h.OriginalDrugName != null
                && nameCandidates.Contains(h.OriginalDrugName!)
                && (h.WorkType == MissingCodeWorkType.GetAutoCompliteDrugIfNull
                    || h.WorkType == MissingCodeWorkType.GetAutoCompliteDrug))
            .Select(h => new { OrigName = h.OriginalDrugName!, h.WorkType, h.ProductCode, h.CreationDateTime })
            .ToListAsync();

        // No matching history leaves every line unchanged.
        if (histories.Count == 0) return;

        // 이름 기준 최신 이력을 1건씩 선택
        var latestByName = histories
            .GroupBy(r => r.OrigName)
            .Select(g => g.OrderByDescending(r => r.CreationDateTime).First())
            .ToList();

        // drugName -> productCode 매핑
        var drugNameMap = new Dictionary<string, string>();
        foreach (var v in latestByName)
        {
            // Only entries of these work types with a product code go into the map; other latest
            // entries leave their name unresolved.
            if ((v.WorkType == MissingCodeWorkType.GetAutoCompliteDrugIfNull || v.WorkType == MissingCodeWorkType.GetAutoCompliteDrug) && !string.IsNullOrEmpty(v.ProductCode))
            {
                // Grouping by name leaves one row per name, so each key is written once.
                drugNameMap[v.OrigName] = v.ProductCode;
            }
        }

        // Names whose latest row has no product code stay unresolved; with none left there is
        // nothing to map.
        if (drugNameMap.Count == 0) return;

        // 2단계: PharmProductMappings 조회 (TC 매핑)
        var distinctProductCodes = drugNameMap.Values.Distinct().ToList();
        
        // Only pharmacy codes starting with "TC" for this business and these products are used as
        // replacement codes.
        var tcMappings = await _personalDbContext.PharmProductMappings.AsNoTracking()
                                                  .Where(m => m.BizNo == request.bizNo && distinctProductCodes.Contains(m.ProductCode) && m.PharmCode.StartsWith("TC"))
                                                  .Select(m => new { m.ProductCode, m.PharmCode })
                                                  .ToListAsync();

        if (tcMappings.Count == 0) return;

        // A product with several TC codes keeps the first row returned; the query sets no order.
        var productToPharm = tcMappings.GroupBy(p => p.ProductCode).ToDictionary(g => g.Key, g => g.First().PharmCode);

        // Chains name → ProductCode → TC code. Names whose product has no TC code are dropped.
        var nameToEdi = drugNameMap.Where(kv => productToPharm.ContainsKey(kv.Value))
                                             .ToDictionary(kv => kv.Key, kv => productToPharm[kv.Value]);

        // The exact name is tried first, then its normalized form. Lines are changed in place, so
        // later steps treat the filled codes as ordinary request codes.
        foreach (var line in emptyEdiLines)
        {
            if (nameToEdi.TryGetValue(line.DrugName, out var ediCode))
            {
                line.Edicode = ediCode;
            }
            else
            {
                var normalized = NormalizeDrugName(line.DrugName);
                if (nameToEdi.TryGetValue(normalized, out var ediCode2))
                {
                    line.Edicode = ediCode2;
                }
            }
        }
    }

    /// <summary>
    /// Null or empty input comes back unchanged. Otherwise it trims and collapses whitespace runs,
    /// e.g. "A\t\tB " becomes "A B".
    /// </summary>
    private static string NormalizeDrugName(string s)
        => string.IsNullOrEmpty(s) ? s : MultiSpaceRegex.Replace(s.Trim(), " ");

    #region 주성분
    /// <summary>
    /// Trimmed and de-duplicated; lines without a code add nothing.
    /// </summary>
    private ImmutableHashSet<string> ExtractCodes(PrescriptionsRequest request)
        => request.prescriptionList
            .Where(n => !string.IsNullOrEmpty(n.Edicode))
            .Select(n => n.Edicode!.Trim())
            .ToImmutableHashSet();

    /// <summary>
    /// Maps pharmacy code to ProductCode. ToDictionary throws if two rows share a PharmCode.
    /// </summary>
    private Dictionary<string, string> GetPharmProductMapping(string bizNo, ImmutableHashSet<string> edis)
        => GetPharmProductMappingByBizNo(bizNo, edis).ToDictionary(k => k.PharmCode, v => v.ProductCode);


    /// <summary>
    /// Korean-language overload of the guidance lookup.
    /// </summary>
    private Dictionary<string, 주성분복약안내> GetMainIngredientGuide(ImmutableHashSet<string> codes)
        => GetMainIngredientGuide(codes, TEXT_LANGUAGE.ko);

    /// <summary>
    /// 주성분코드별 A4/A5 복약안내와 픽토그램 일괄 조회 (삭제된 행 제외).
    /// Localized and 중요도 come from the _다국어 rows of the language; without a row they stay null.
    /// </summary>
    private Dictionary<string, 주성분복약안내> GetMainIngredientGuide(ImmutableHashSet<string> codes, TEXT_LANGUAGE textLanguage)
    {
        // Null and empty ingredient codes are dropped. With none left, no query runs and an empty
        // dictionary comes back.
        var keys = codes.Where(n => !string.IsNullOrEmpty(n)).ToList();
        if (keys.Count == 0) return new Dictionary<string, 주성분복약안내>();

        // A4, A5 and pictogram guidance are read in three separate queries. Each excludes rows
        // whose IsDeleted is true; null counts as not deleted. The ID is cast to int? to match the
        // nullable mapping column, so mapping rows with a null ID match nothing.
        var a4 = (from m in _pharmInfoDbContext.터울주성분A4복약안내매핑.AsNoTracking()
                  join g in _pharmInfoDbContext.터울복약안내A4.AsNoTracking() on m.복약안내A4ID equals (int?)g.복약안내A4ID
                  where keys.Contains(m.심평원성분코드) && (g.IsDeleted == null || g.IsDeleted == false)
                  select new 주성분복약안내Work { 주성분코드 = m.심평원성분코드, A4 = g }).ToList();
        var a5 = (from m in _pharmInfoDbContext.터울주성분A5복약안내매핑.AsNoTracking()
                  join g in _pharmInfoDbContext.터울복약안내A5.AsNoTracking() on m.복약안내A5ID equals (int?)g.복약안내A5ID
                  where keys.Contains(m.심평원성분코드) && (g.IsDeleted == null || g.IsDeleted == false)
                  select new 주성분복약안내Work { 주성분코드 = m.심평원성분코드, A5 = g }).ToList();
        var pictos = (from m in _pharmInfoDbContext.터울주성분픽토그램매핑.AsNoTracking()
                      join p in _pharmInfoDbContext.터울픽토그램.AsNoTracking() on m.픽토그램Code equals p.Code
                      where keys.Contains(m.심평원성분코드) && (p.IsDeleted == null || p.IsDeleted == false)
                      select new 주성분복약안내Work { 주성분코드 = m.심평원성분코드, Picto = p }).ToList();

        // All three lists are combined first so the localized lookups see every A4 and A5 ID in
        // one pass.
        var works = a4.Concat(a5).Concat(pictos).ToList();
        var a4Localized = GetA4Localized(works, textLanguage);
        var a5Localized = GetA5Localized(works, textLanguage);

        // Groups by ingredient code and builds one guidance entry per code. Localized and 중요도 stay
        // null when no localized row exists for an ID.
        return works.GroupBy(n => n.주성분코드)
            .Select(g => _replaceWithA4(g.First(), g.ToList()))
            .ToDictionary(w => w.주성분코드, w => new 주성분복약안내
            {
                A4 = w.A4s.Select(n =>
                {
                    a4Localized.TryGetValue(n.복약안내A4ID, out var loc);
                    return new KoEnString { Id = n.복약안내A4ID, Ko = n.터울버전, En = n.EnglishText, Category = n.분류, RegisteredDate = n.등록일, Localized = loc?.복약안내문, 중요도 = loc?.중요도 };
                }).ToImmutableHashSet(),
                A5 = w.A5s.Select(n =>
                {
                    a5Localized.TryGetValue(n.복약안내A5ID, out var loc);
                    return new KoEnString { Id = n.복약안내A5ID, Ko = n.터울버전, En = n.EnglishText, Category = n.분류, RegisteredDate = n.등록일, Localized = loc?.복약안내문, 중요도 = loc?.중요도 };
                }).ToImmutableHashSet(),
                Picto = w.Pictos.ToImmutableHashSet()
            });
    }

    /// <summary>
    /// 터울복약안내A4_다국어 일괄 조회 → ID 재 매핑.
    /// 행이 없으면 결과 키 없음 (EF 폴백 쪽에서 영문 노출).
    /// </summary>
    private Dictionary<int, 터울복약안내A4_다국어> GetA4Localized(List<주성분복약안내Work> list, TEXT_LANGUAGE textLanguage)
    {
        // An empty result is also the fallback value: callers look up IDs and get null for
        // anything missing.
        var result = new Dictionary<int, 터울복약안내A4_다국어>();
        // For English, no localized rows are read, so Localized stays null.
        if (textLanguage == TEXT_LANGUAGE.en) return result;
        // Only positive IDs are looked up, each once.
        var ids = list.Where(n => n.A4 is not null && n.A4.복약안내A4ID > 0).Select(n => n.A4!.복약안내A4ID).Distinct().ToList();
        if (ids.Count == 0) return result;
        string lang = textLanguage.ToString();
        try
        {
            foreach (var loc in _pharmInfoDbContext.터울복약안내A4_다국어.AsNoTracking().Where(n => n.언어 == lang && (n.IsDeleted == null || n.IsDeleted == false) && ids.Contains(n.복약안내A4ID)).ToList())
            {
                // If several localized rows share an ID, the first one returned is kept.
                if (!result.ContainsKey(loc.복약안내A4ID)) result[loc.복약안내A4ID] = loc;
            }
        }
        catch (Exception ex)
        {
            // A failed query is logged and an empty result is returned, so guidance is still built
            // without localized text.
            logger.Warn($"[다국어] 터울복약안내A4_다국어 조회 실패(lang={lang}) → 영문 폴백: {ex.Message}");
        }
        return result;
    }
    /// <summary>
    /// 터울복약안내A5_다국어 일괄 조회 → ID 재 매핑.
    /// 행이 없으면 결과 키 없음 (EF 폴백 쪽에서 영문 노출).
    /// </summary>
    private Dictionary<int, 터울복약안내A5_다국어> GetA5Localized(List<주성분복약안내Work> list, TEXT_LANGUAGE textLanguage)
    {
        // Same pattern as GetA4Localized, for A5 IDs.
        var result = new Dictionary<int, 터울복약안내A5_다국어>();
        // English needs no localized rows.
        if (textLanguage == TEXT_LANGUAGE.en) return result;
        var ids = list.Where(n => n.A5 is not null && n.A5.복약안내A5ID > 0).Select(n => n.A5!.복약안내A5ID).Distinct().ToList();
        if (ids.Count == 0) return result;
        string lang = textLanguage.ToString();
        try
        {
            foreach (var loc in _pharmInfoDbContext.터울복약안내A5_다국어.AsNoTracking().Where(n => n.언어 == lang && (n.IsDeleted == null || n.IsDeleted == false) && ids.Contains(n.복약안내A5ID)).ToList())
            {
                // The first row per ID is kept.
                if (!result.ContainsKey(loc.복약안내A5ID)) result[loc.복약안내A5ID] = loc;
            }
        }
        catch (Exception ex)
        {
            // On failure the A5 guidance is built without localized text.
            logger.Warn($"[다국어] 터울복약안내A5_다국어 조회 실패(lang={lang}) → 영문 폴백: {ex.Message}");
        }
        return result;
    }

    /// <summary>
    /// prescription 모델 준비 (Raw SQL)
    /// </summary>
    private Task<List<RaltavelPrescriptionQueryModel>> GetPrescriptionModels(PrescriptionsRequest request, ImmutableHashSet<string> edis, Dictionary<string, string> pharmProductMapping)
    {
        // Product codes reached through pharmacy codes widen the query, e.g. {P1, P2} becomes "or
        // p.ProductCode in ('P1','P2')". With no mappings the clause is empty.
        var map = pharmProductMapping.Values.ToImmutableHashSet();
        string mapped = map.Any() ? $"or p.ProductCode in ({string.Join(",", map.Select(n => SqlQuote(n)))})" : "";
        
        // Attach 방식(Views/동시성)에서는 DbContext 병렬 접근 시 무한 메모리 국한됨 리스크가 있으므로
        // 해당 조 쿼리는 단일 런드리 수행됨
        var bizNoParam = new SqliteParameter("bizNo", request.bizNo);

        // With no codes, no SQL runs and an empty list is returned.
        var list = edis.Any() ? EdiOnlyCase(edis, mapped, bizNoParam, request.TextLanguage) : [];
        return Task.FromResult(list);
    }

    /// <summary>
    /// PersonalDb prescription 모델 준비 (EF 쿼리)
    /// </summary>
    private Task<List<PersonalPrescriptionViewModel>> GetPersonalModels(string bizNo, ImmutableHashSet<string> edis)
    {
        // Runs synchronously on the personal context, after the drug-info query has finished.
        var list = GetPersonalDbEdiCase(edis, bizNo);
        return Task.FromResult(list);
    }

    /// <summary>
    /// 조제품묶음에 대한 순차 처리
    /// </summary>
    private List<PrescriptionInfoDto> MapPrescriptions(
        PrescriptionsRequest request,
        List<RaltavelPrescriptionQueryModel> prescriptionModels,
        List<PersonalPrescriptionViewModel> personalModels,
        Dictionary<string, string> pharmMapping,
        Dictionary<string, 주성분복약안내> ingredientGuide)
    {
        // Holds the same DTO objects as the request, in request order, each once.
        var source = new List<PrescriptionInfoDto>();

        foreach (var dto in request.prescriptionList)
        {
            // 공통 속성
            dto.GuideType = request.GuideType;
            // Request-wide settings are copied onto every line, including lines that are not
            // matched later.
            dto.제외할단어 = request.제외할단어;
            dto.AllowCatetories = request.allowCatetories;
            dto.AllowTextgrams = request.allowTextgrams;
            dto.ErpProgramKind = request.ERPProgramKind;
            dto.고갈영양소출력여부 = request.고갈영양소출력여부;
            dto.고갈영양소MaxCount = request.고갈영양소MaxCount;
            dto.약효분류표시여부 = request.약효분류표시여부;
            dto.PharmBizNo = request.bizNo;

            // Edicode 없으면 단순 추가
            if (string.IsNullOrEmpty(dto.Edicode))
            {
                // Lines without a code pass through with the request-wide settings only.
                source.Add(dto);
                continue;
            }

            var ediCode = dto.Edicode;
            // EDI 코드
            if (prescriptionModels.Any(n => n.EDI_CODE == ediCode))
            {
                Mapping(dto, prescriptionModels.First(n => n.EDI_CODE == ediCode),
                         personalModels.FirstOrDefault(n => n.EDI_CODE == ediCode));
            }
            else if (!string.IsNullOrEmpty(dto.Edicode) && pharmMapping.TryGetValue(dto.Edicode, out var productCode))
            {
                // 약국코드 매핑
                if (prescriptionModels.Any(n => n.ProductCode == productCode))
                {
                    // The pharmacy code was mapped to a ProductCode. Extras are still looked up by
                    // the pharmacy code, because the personal query filtered on the request codes.
                    // If no drug row has that product, the line gets no drug data but still
                    // reaches the guidance check.
                    Mapping(dto, prescriptionModels.First(n => n.ProductCode == productCode),
                             personalModels.FirstOrDefault(n => n.EDI_CODE == ediCode));
                }
            }
            else
            {   // 매칭 실패
                // Codes that are neither an EDI match nor a pharmacy mapping skip the drug data
                // and guidance.
                source.Add(dto);
                continue;
            }
            // 주성분 복약안내
            if (!string.IsNullOrEmpty(dto.주성분코드) && ingredientGuide.TryGetValue(dto.주성분코드!, out var guide))
                dto.주성분복약안내 = guide;

            // 주성분코드 is set only by Mapping, so guidance attaches only to lines that found a drug
            // row.
            source.Add(dto);
        }
        return source;
    }
    #endregion
}
