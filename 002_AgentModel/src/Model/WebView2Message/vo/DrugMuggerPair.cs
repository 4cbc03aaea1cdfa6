/*
 * Plain data holders with public get/set auto-properties and no logic, validation or defaults.
 * Every list and reference property therefore starts as null, and nullable value properties let an
 * unset option stay distinct from zero or the enum's default. RowType inherits all PillType
 * properties and adds one. PillOption repeats the seven display-option properties of PillType with
 * the same names and types, so those values can be copied across by name.
 */
using System.Collections.Generic;

namespace AgentModel.Model.WebView2Message.vo
{
    public class TargetingContent
    {
        public int? CompainId { get; set; }
        public int? Cost { get; set; }
        public int? ContentId { get; set; }
        public string ImageUrl { get; set; }
        public Enums.DisplayType? 광고글자표기 { get; set; }
    }

    public class DrugMuggerPair
    {
        public string DrugmuggerPairEdiCode { get; set; }
        public string DrugmuggerText { get; set; }
        /// <summary>
        /// Starts null, so a DrugMuggerPair with no ads may carry either null or an empty list, and
        /// readers should check for both.
        /// </summary>
        public List<TargetingContent> DrugMuggerADs { get; set; }
    }

    public class SummaryType
    {
        public string 약사의어드바이스 { get; set; }
        public string 어드바이스헤더 { get; set; }
        /// <summary>
        /// Both lists start null rather than empty.
        /// </summary>
        public List<string> 주의해서섭취해야할영양소와음식 { get; set; }
        public List<string> 보충하면좋은영양소 { get; set; }
        public string Contents { get; set; }
    }

    public class PillType
    {
        public Enums.약이미지크기? 약이미지크기 { get; set; }
        public Enums.DisplayType? 성분명표시 { get; set; }
        public Enums.DisplayType? A4효능설명 { get; set; }
        public Enums.DisplayType? 약품위치표기 { get; set; }
        public Enums.DisplayType? 복용법영상안내표기 { get; set; }

        public Enums.DisplayType? 필첵QRCODE표기 { get; set; }
        public Enums.DisplayType? 처방용법표기 { get; set; }

        public string 약품크기Width { get; set; }
        public string 약품크기Height { get; set; }
        public string 의약품명 { get; set; }
        public AgentModel.MedicationGuide.RequestIdentity 약품이미지 { get; set; }
        public MedicationGuide.식별정보? 식별정보 { get; set; }
        public List<string>? 약효설명 { get; set; }
        public string 약품분류 { get; set; }
        public string 효능설명 { get; set; }
        public string 약품위치 { get; set; }
        public string depletionNutrient { get; set; }
        public string 고갈영양소 { get; set; }
        public List<MedicationGuide.StringOrderPair>? 텍스트그램 { get; set; }
        public string 간편복약안내 { get; set; }
        public string 복용시기방법 { get; set; }
        public MedicationGuide.PrescriptionSummaryViewModel? 처방전요약 { get; set; }
        /// <summary>
        /// Nullable, so a missing ID stays distinguishable from an ID of 0.
        /// </summary>
        public int? 복용법ID { get; set; }
        public List<MedicationGuide.StringOrderPair>? A4복약안내 { get; set; }
        public bool? IsBefore { get; set; }
        public NamedPipe.INSURANCE_MATCH_TYPE? InsuranceMatchType { get; set; }
        public string PrescriptionMsg { get; set; }
        public string IngredientCodeWithoutStrength { get; set; }
        public string 주성분코드 { get; set; }
    }

    /// <summary>
    /// Adds only CellType, so a RowType can be passed anywhere a PillType is expected and carries
    /// all of its properties.
    /// </summary>
    public class RowType : PillType
    {
        public int? CellType { get; set; }
    }

    /// <summary>
    /// These seven properties also appear, with identical names and types, in PillType and in
    /// LegacyPrintOptionType.
    /// </summary>
    public class PillOption
    {
        public Enums.약이미지크기? 약이미지크기 { get; set; }
        public Enums.DisplayType? 성분명표시 { get; set; }
        public Enums.DisplayType? A4효능설명 { get; set; }
        public Enums.DisplayType? 약품위치표기 { get; set; }
        public Enums.DisplayType? 복용법영상안내표기 { get; set; }
        public Enums.DisplayType? 필첵QRCODE표기 { get; set; }
        public Enums.DisplayType? 처방용법표기 { get; set; }
    }
}
