/*
 * Holds the print and display settings carried by PrescriptionPrintData.PrintOptions and by
 * PreviewPrescriptionGuideParamType.PreviewOptions. Every property is nullable or a reference type
 * and starts at null, so null means the option was not given, and any reader has to supply its own
 * fallback. Settings use int?, bool?, string, lists and a range of enums, with DisplayType? the
 * most common. Later properties repeat earlier ones with an A5 suffix, so the suffixed and
 * unsuffixed values are stored separately.
 */
using AgentModel.Model.Enums;
using AgentModel.Model.MedicationGuide;
using AgentModel.Model.NamedPipe;
using System.Collections.Generic;

namespace AgentModel.Model.WebView2Message.vo
{
    public class PrintOptions
    {
        /// <summary>
        /// A bare int? with no enum, so the valid numbers are not constrained here.
        /// </summary>
        public int? PrintType { get; set; } = null;
        public int? 복약안내문타입 { get; set; } = null;
        public int? A5복약안내문타입 { get; set; } = null;
        /// <summary>
        /// 최대출력매수 and 최대출력매수A5 are separate int? counts; nothing here checks that either is
        /// positive, so 0 or a negative number is stored as given.
        /// </summary>
        public int? 최대출력매수 { get; set; } = null;
        public int? 최대출력매수A5 { get; set; } = null;
        /// <summary>
        /// Several yes/no options are bool?, while most later ones are DisplayType?, so check the
        /// type before copying one setting onto another.
        /// </summary>
        public bool? 양면인쇄여부 { get; set; } = null;
        public bool? 환자이름표시마킹여부 { get; set; } = null;
        public bool? 질병기호미표시여부 { get; set; } = null;
        public bool? 특수질병기호표시여부 { get; set; } = null;
        public bool? 병원정보미표시여부 { get; set; } = null;
        public bool? 발행기관_진료과표시여부 { get; set; } = null;
        public DisplayType? 의사명표시여부 { get; set; } = null;
        public bool? 약국정보표시방법 { get; set; } = null;
        public bool? 처방전동일약품처리 { get; set; } = null;
        public DisplayType? 영수증동일약품처리 { get; set; } = null;
        public bool? 영수증출력여부 { get; set; } = null;
        public bool? 드럭머거표시여부 { get; set; } = null;
        public bool? 기본도장이미지사용여부 { get; set; } = null;
        public bool? 처방전교부번호표시여부 { get; set; } = null;
        public bool? 고갈영양소표시여부 { get; set; } = null;
        public bool? 약효분류표시여부 { get; set; } = null;
        /// <summary>
        /// These are free-text strings with no format defined in this class; an empty string and
        /// null are different values.
        /// </summary>
        public string 복용시주의사항분류 { get; set; } = null;
        public string Textgram분류 { get; set; } = null;
        public string 제외할단어 { get; set; } = null;
        public DisplayType? 병원처방용법출력 { get; set; } = null;
        public DisplayType? 약품식별문자 { get; set; } = null;
        /// <summary>
        /// These are two separate text properties, one per suffix, so setting the A5 text leaves
        /// the A4 text null.
        /// </summary>
        public string 외용제문구A5 { get; set; } = null;
        public string 외용제문구A4 { get; set; } = null;
        public DisplayType? 대체조제표시 { get; set; } = null;
        /// <summary>
        /// Another plain int? count with no bounds enforced here.
        /// </summary>
        public int? A5ExtraTypeMaxPillCount { get; set; } = null;
        public string FontSizeDefinition { get; set; } = null;
        public DisplayAgeType? 환자나이표시 { get; set; } = null;
        public DisplayType? 복약만료일 { get; set; } = null;
        public DisplayType? 접수번호 { get; set; } = null;
        /// <summary>
        /// PillTakeType? appears twice, here and as 전산약봉투복용법유형, and the two are set independently.
        /// </summary>
        public PillTakeType? 복용법유형 { get; set; } = null;
        public DisplayType? 급여비급여표시 { get; set; } = null;
        public DisplayType? 조제약사표시 { get; set; } = null;
        public 전산약봉투상단옵션? 전산약봉투상단 { get; set; } = null;
        /// <summary>
        /// The property and its enum type share the name 복약안내상단영역위치, as do 영수증표시위치, 약이미지크기,
        /// 만2세미만나이표시 and A4텍스트크기 below; C# resolves each use by context.
        /// </summary>
        public 복약안내상단영역위치? 복약안내상단영역위치 { get; set; } = null;
        public 전산약봉투상세복약안내? 전산약봉투상세복약안내 { get; set; } = null;
        public DisplayType? 조제일표기 { get; set; } = null;
        public DisplayType? 약국연락처표기 { get; set; } = null;
        public DisplayType? 전산약봉투기본형총량표시 { get; set; } = null;
        public DisplayType? 처방내역총량표시 { get; set; } = null;
        public DisplayType? 외용제표시 { get; set; } = null;
        public DisplayType? 약국명표시 { get; set; } = null;
        public 영수증표시위치? 영수증표시위치 { get; set; } = null;
        public DisplayType? 영수증사업자표시 { get; set; } = null;
        /// <summary>
        /// Both lists start as null rather than empty, so callers must check them before adding or
        /// iterating.
        /// </summary>
        public List<string> 복용법옵션 { get; set; } = null;
        public List<string> 복용법옵션체크영역 { get; set; } = null;
        public DisplayType? A4효능설명 { get; set; } = null;
        public DisplayType? 성분명표시 { get; set; } = null;
        public 약이미지크기? 약이미지크기 { get; set; } = null;
        public DisplayType? 복용법영상안내표기 { get; set; } = null;
        public DisplayType? 처방용법표기 { get; set; } = null;
        public DisplayType? 본인부담할증률표시 { get; set; } = null;
        public DisplayType? 경증외래본인부담할증률표시 { get; set; } = null;
        public PillTakeType? 전산약봉투복용법유형 { get; set; } = null;
        public DisplayType? 발행기관전화번호표기 { get; set; } = null;
        public DisplayType? 병동표기 { get; set; } = null;
        public DisplayType? 병실표기 { get; set; } = null;
        public DisplayType? 차트번호표기 { get; set; } = null;
        public DisplayType? 진료과표기 { get; set; } = null;
        public DisplayType? 의사표기 { get; set; } = null;
        public DisplayType? 다음병원예약일표기 { get; set; } = null;
        public 만2세미만나이표시? 만2세미만나이표시 { get; set; } = null;
        public DisplayType? 최근내방일 { get; set; } = null;
        public DisplayType? 다음내방일 { get; set; } = null;
        public DisplayType? 약품위치표기 { get; set; } = null;
        /// <summary>
        /// RalvitraServerData declares a non-nullable DisplayType with the same name, so that copy
        /// always holds a value, while this one may be null.
        /// </summary>
        public DisplayType? 필첵QRCODE표기 { get; set; } = null;
        public DisplayType? 본인부담금표기 { get; set; } = null;
        public DisplayType? 처방내역출력여부 { get; set; } = null;
        public string 약배경색 { get; set; } = null;
        public DisplayType? DisplayBiggerIngredient { get; set; } = null;
        public DisplayType? DisplayInjections { get; set; } = null;
        public DisplayType? 고당할인금액표기 { get; set; } = null;
        public DisplayType? 영수증번호표기 { get; set; } = null;
        public DisplayType? 미수금표기 { get; set; } = null;
        public DisplayType? 조제일자표기 { get; set; } = null;
        public DisplayType? 비급여금액표기 { get; set; } = null;
        public DisplayType? 카드수납액표기 { get; set; } = null;
        public DisplayType? 현금수납액표기 { get; set; } = null;
        public DisplayType? 현금영수증발생여부 { get; set; } = null;
        public DisplayType? 환자성명표기 { get; set; } = null;
        public DisplayType? 약제비총액표기 { get; set; } = null;
        public DisplayType? 보험자부담금표기 { get; set; } = null;
        public DisplayType? 현금영수증수납액표기 { get; set; } = null;
        public DisplayType? 총수납금액표기 { get; set; } = null;
        public DisplayType? 영수증발행일표기 { get; set; } = null;
        public DisplayType? 신분확인번호마스킹 { get; set; } = null;
        public DisplayType? 현금승인번호마스킹 { get; set; } = null;
        public DisplayType? 사업자등록번호마스킹 { get; set; } = null;
        /// <summary>
        /// TextLanguage and A5PrescriptionListAreaType use their own enums rather than DisplayType,
        /// so their null case sits beside those enums' named values.
        /// </summary>
        public TEXT_LANGUAGE? TextLanguage { get; set; } = null;
        public A5_PRINT_PRESCRIPTION_AREA_TYPE? A5PrescriptionListAreaType { get; set; } = null;
        public DisplayType? 사업자등록번호표기여부 { get; set; } = null;
        public DisplayType? 사업장소재지표기여부 { get; set; } = null;
        public DisplayType? 영수증_약국명표시여부 { get; set; } = null;
        public DisplayType? 영수증_약사명표시여부 { get; set; } = null;
        public DisplayType? 영수증_약국명표시여부A5 { get; set; } = null;
        public DisplayType? 영수증_약사명표시여부A5 { get; set; } = null;
        public DisplayType? 영수증_도장표시여부 { get; set; } = null;
        public DisplayType? 영수증_도장표시여부A5 { get; set; } = null;
        public DisplayType? 야간공휴체크출력여부 { get; set; } = null;
        public DisplayType? 건강생활유지비표시여부 { get; set; } = null;
        public DisplayType? 키오스크카드수납액표기 { get; set; } = null;
        public DisplayType? DisplayPM2000Night { get; set; } = null;
        public DisplayType? DisplayPM2000MedicationSummary { get; set; } = null;
        /// <summary>
        /// These three flags are bool? rather than DisplayType?, so they take true or false, not an
        /// enum member.
        /// </summary>
        public bool? IsPrintEvrezaBottomGuideBanner { get; set; } = null;
        public bool? IsPrintEvrezaBottomguide { get; set; } = null;
        public bool? IsPrintEvrezaBillBanner { get; set; } = null;
        public DisplayType? 용법용량표시여부 { get; set; } = null;
        public A4텍스트크기? A4텍스트크기 { get; set; } = null;
        public bool? 텍스트어드바이스사용여부 { get; set; } = null;
        /// <summary>
        /// From here to the end, each property repeats an earlier one with an A5 suffix and the
        /// same type; for example, 영수증번호표기A5 pairs with 영수증번호표기. Setting one never changes the
        /// other.
        /// </summary>
        public DisplayType? 영수증번호표기A5 { get; set; } = null;
        public DisplayType? 환자성명표기A5 { get; set; } = null;
        public DisplayType? 조제일자표기A5 { get; set; } = null;
        public DisplayType? 약제비총액표기A5 { get; set; } = null;
        public DisplayType? 본인부담금표기A5 { get; set; } = null;
        public DisplayType? 보험자부담금표기A5 { get; set; } = null;
        public DisplayType? 비급여금액표기A5 { get; set; } = null;
        public DisplayType? 미수금표기A5 { get; set; } = null;
        public DisplayType? 카드수납액표기A5 { get; set; } = null;
        public DisplayType? 현금영수증수납액표기A5 { get; set; } = null;
        public DisplayType? 현금수납액표기A5 { get; set; } = null;
        public DisplayType? 총수납금액표기A5 { get; set; } = null;
        public DisplayType? 현금영수증발생여부A5 { get; set; } = null;
        public DisplayType? 영수증발행일표기A5 { get; set; } = null;
        public DisplayType? 사업자등록번호표기여부A5 { get; set; } = null;
        public DisplayType? 사업장소재지표기여부A5 { get; set; } = null;
        public DisplayType? 고당할인금액표기A5 { get; set; } = null;
        public DisplayType? 야간공휴체크출력여부A5 { get; set; } = null;
        public DisplayType? 건강생활유지비표시여부A5 { get; set; } = null;
        public DisplayType? 경증외래본인부담할증률표시A5 { get; set; } = null;
        public DisplayType? 키오스크카드수납액표기A5 { get; set; } = null;
        /// <summary>
        /// The three masking options repeat 신분확인번호마스킹, 현금승인번호마스킹 and 사업자등록번호마스킹; a null here does
        /// not take the unsuffixed value within this class.
        /// </summary>
        public DisplayType? 신분확인번호마스킹A5 { get; set; } = null;
        public DisplayType? 현금승인번호마스킹A5 { get; set; } = null;
        public DisplayType? 사업자등록번호마스킹A5 { get; set; } = null;
        public DisplayType? 영수증사업자표시A5 { get; set; } = null;
        public DisplayType? 영수증동일약품처리A5 { get; set; } = null;
        /// <summary>
        /// This is a bool?, like its counterpart 영수증출력여부, unlike the DisplayType? properties around
        /// it.
        /// </summary>
        public bool? 영수증출력여부A5 { get; set; } = null;
        public 영수증표시위치? 영수증표시위치A5 { get; set; } = null;
        /// <summary>
        /// The last pair, matching 기본도장이미지사용여부 as a bool?.
        /// </summary>
        public bool? 기본도장이미지사용여부A5 { get; set; } = null;
    }
}
