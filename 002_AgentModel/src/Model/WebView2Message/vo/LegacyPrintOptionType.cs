/*
 * A flat set of print options, each a nullable bool, int, string, list or enum with a public
 * get/set and no logic. Every property therefore starts as null, and null stays distinct from
 * false, zero or the enum's first value. Nothing here checks ranges or how options relate to each
 * other, and the class does not say what a null option means, which is left to the code that reads
 * it. Seven properties here share name and type with PillOption and PillType, which lets them be
 * copied across by name.
 */
using System.Collections.Generic;

namespace AgentModel.Model.WebView2Message.vo
{
    public class LegacyPrintOptionType
    {
        public int? PrintType { get; set; }
        public int? 복약안내문타입 { get; set; }
        public int? A5복약안내문타입 { get; set; }
        /// <summary>
        /// Plain int?, so no range is enforced, and zero, negative or very large counts pass
        /// through unchanged.
        /// </summary>
        public int? 최대출력매수 { get; set; }
        public int? 최대출력매수A5 { get; set; }
        public bool? 양면인쇄여부 { get; set; }
        public bool? 환자이름표시마킹여부 { get; set; }
        public bool? 질병기호미표시여부 { get; set; }
        public bool? 병원정보미표시여부 { get; set; }
        public bool? 발행기관_진료과표시여부 { get; set; }
        /// <summary>
        /// Typed as DisplayType? while most neighbouring 여부 options are bool?, so the property's
        /// type, not its name, says which values it takes.
        /// </summary>
        public Enums.DisplayType? 의사명표시여부 { get; set; }
        public bool? 약국정보표시방법 { get; set; }
        public bool? 처방전동일약품처리 { get; set; }
        public Enums.DisplayType? 영수증동일약품처리 { get; set; }
        public bool? 영수증출력여부 { get; set; }
        public bool? 드럭머거표시여부 { get; set; }
        public bool? 기본도장이미지사용여부 { get; set; }
        public bool? 처방전교부번호표시여부 { get; set; }
        public bool? 고갈영양소표시여부 { get; set; }
        public bool? 약효분류표시여부 { get; set; }
        /// <summary>
        /// These three options are each a single string, so any splitting into several categories
        /// or words happens outside this class.
        /// </summary>
        public string? 복용시주의사항분류 { get; set; }
        public string? Textgram분류 { get; set; }
        public string? 제외할단어 { get; set; }
        public Enums.DisplayType? 병원처방용법출력 { get; set; }
        public Enums.DisplayType? 약품식별문자 { get; set; }
        public string? 외용제문구A5 { get; set; }
        public string? 외용제문구A4 { get; set; }
        public Enums.DisplayType? 대체조제표시 { get; set; }
        /// <summary>
        /// Like the other counts, no limit is checked here.
        /// </summary>
        public int? A5ExtraTypeMaxPillCount { get; set; }
        public string? FontSizeDefinition { get; set; }

        public Enums.DisplayAgeType? 환자나이표시 { get; set; }
        public Enums.DisplayType? 복약만료일 { get; set; }
        public Enums.DisplayType? 접수번호 { get; set; }
        /// <summary>
        /// 복용법유형 and 전산약봉투복용법유형 further down are separate properties of the same PillTakeType and
        /// can hold different values.
        /// </summary>
        public MedicationGuide.PillTakeType? 복용법유형 { get; set; }
        public Enums.DisplayType? 급여비급여표시 { get; set; }
        public Enums.DisplayType? 조제약사표시 { get; set; }
        public Enums.전산약봉투상단옵션? 전산약봉투상단 { get; set; }
        public Enums.복약안내상단영역위치? 복약안내상단영역위치 { get; set; }
        public Enums.전산약봉투상세복약안내? 전산약봉투상세복약안내 { get; set; }
        public Enums.DisplayType? 조제일표기 { get; set; }
        public Enums.DisplayType? 약국연락처표기 { get; set; }
        public Enums.DisplayType? 전산약봉투기본형총량표시 { get; set; }
        public Enums.DisplayType? 처방내역총량표시 { get; set; }
        public Enums.DisplayType? 외용제표시 { get; set; }
        public Enums.DisplayType? 약국명표시 { get; set; }
        public Enums.영수증표시위치? 영수증표시위치 { get; set; }
        public Enums.DisplayType? 영수증사업자표시 { get; set; }
        /// <summary>
        /// Both lists start null, not empty, so readers should check before iterating.
        /// </summary>
        public List<string>? 복용법옵션 { get; set; }
        public List<string>? 복용법옵션체크영역 { get; set; }
        public Enums.DisplayType? A4효능설명 { get; set; }
        public Enums.DisplayType? 성분명표시 { get; set; }
        public Enums.약이미지크기? 약이미지크기 { get; set; }
        public Enums.DisplayType? 복용법영상안내표기 { get; set; }
        public Enums.DisplayType? 처방용법표기 { get; set; }
        public Enums.DisplayType? 본인부담할증률표시 { get; set; }

        public MedicationGuide.PillTakeType? 전산약봉투복용법유형 { get; set; }
        public Enums.DisplayType? 발행기관전화번호표기 { get; set; }
        public Enums.DisplayType? 병동표기 { get; set; }
        public Enums.DisplayType? 병실표기 { get; set; }
        public Enums.DisplayType? 차트번호표기 { get; set; }
        public Enums.DisplayType? 진료과표기 { get; set; }
        public Enums.DisplayType? 의사표기 { get; set; }
        public Enums.DisplayType? 다음병원예약일표기 { get; set; }
        public MedicationGuide.만2세미만나이표시? 만2세미만나이표시 { get; set; }
        public Enums.DisplayType? 최근내방일 { get; set; }
        public Enums.DisplayType? 약품위치표기 { get; set; }
        public Enums.DisplayType? 필첵QRCODE표기 { get; set; }
        public Enums.DisplayType? 본인부담금표기 { get; set; }
        public Enums.DisplayType? 처방내역출력여부 { get; set; }
        public string? 약배경색 { get; set; }
        public Enums.DisplayType? 영수증번호표기 { get; set; }
        public Enums.DisplayType? 미수금표기 { get; set; }
        public Enums.DisplayType? 조제일자표기 { get; set; }
        public Enums.DisplayType? 비급여금액표기 { get; set; }
        public Enums.DisplayType? 카드수납액표기 { get; set; }
        public Enums.DisplayType? 현금수납액표기 { get; set; }
        public Enums.DisplayType? 현금영수증발생여부 { get; set; }
        public Enums.DisplayType? 환자성명표기 { get; set; }
        public Enums.DisplayType? 약제비총액표기 { get; set; }
        public Enums.DisplayType? 보험자부담금표기 { get; set; }
        public Enums.DisplayType? 현금영수증수납액표기 { get; set; }
        public Enums.DisplayType? 총수납금액표기 { get; set; }
        public Enums.DisplayType? 영수증발행일표기 { get; set; }
        public Enums.DisplayType? 신분확인번호마스킹 { get; set; }
        public Enums.DisplayType? 현금승인번호마스킹 { get; set; }

        public Enums.DisplayType? 사업자등록번호마스킹 { get; set; }
        /// <summary>
        /// These two options use types from the NamedPipe namespace rather than Enums.
        /// </summary>
        public NamedPipe.TEXT_LANGUAGE? TextLanguage { get; set; }
        public NamedPipe.A5_PRINT_PRESCRIPTION_AREA_TYPE? A5PrescriptionListAreaType { get; set; }


        public Enums.DisplayType? 사업자등록번호표기여부 { get; set; }
        public Enums.DisplayType? 사업장소재지표기여부 { get; set; }
        public Enums.DisplayType? 영수증_약국명표시여부 { get; set; }
        public Enums.DisplayType? 영수증_약사명표시여부 { get; set; }
        public Enums.DisplayType? 영수증_도장표시여부 { get; set; }
        /// <summary>
        /// Free-form strings rather than enums, so any value is accepted.
        /// </summary>
        public string? SizeOption { get; set; }
        public string? MedicineTypeOption { get; set; }
        public int? QuantityLimit { get; set; }

        /// <summary>
        /// Three independent flags, so nothing in this class stops OneTimePrint and ContinuousPrint
        /// from both being true or both being null.
        /// </summary>
        public bool? ShowPrintAlert { get; set; }
        public bool? OneTimePrint { get; set; }
        public bool? ContinuousPrint { get; set; }
    }
}
