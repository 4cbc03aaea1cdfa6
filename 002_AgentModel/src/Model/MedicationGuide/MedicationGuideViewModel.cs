/*
 * Holds the data for one printed medication guide: a header summary, one view model per pill and a
 * list of prescription summaries. Only PrescriptionSummaryViewModel has logic. Its constructor
 * normalises the dose, count and days strings through UnitConverter and multiplies them into a
 * total amount. All four of its read-only values are fixed at construction.
 */
using AgentModel.Api.Res;
using AgentModel.MedicationGuide;
using AgentModel.Model.Enums;
using AgentModel.Model.NamedPipe;
using System.Collections.Generic;
using System.Globalization;

namespace AgentModel.Model.MedicationGuide
{
    /// <summary>
    /// Root of the guide; the collections start empty rather than null, so callers can add items
    /// without null checks.
    /// </summary>
    public class MedicationGuideViewModel
    {
        public string MedicationExpirationDate { get; set; }
        public A4ContentsHeaderSummary A4ContentsHeaderSummary { get; set; } = new A4ContentsHeaderSummary();
        public List<PillViewModel> Pills { get; set; } = new List<PillViewModel>();
        public List<PrescriptionSummaryViewModel> 처방전요약s { get; set; } = new List<PrescriptionSummaryViewModel>();
    }

    public class A4ContentsHeaderSummary
    {
        public string 약사의어드바이스 { get; set; }
        public string 어드바이스헤더 { get; set; } = "약사";
        public List<string> 주의해서섭취해야할영양소와음식 { get; set; } = new List<string>();
        public List<string> 보충하면좋은영양소 { get; set; } = new List<string>();
    }

    public class PillViewModel
    {
        public 약이미지크기 약이미지크기 { get; set; }

        /// <summary>
        /// 약품크기 (장축) (단위 : mm)
        /// </summary>
        public string 약품크기Width { get; set; }

        /// <summary>
        /// 약품단축 (단축) (단위 : mm)
        /// </summary>
        public string 약품크기Height { get; set; }

        public string 의약품명 { get; set; }
        public RequestIdentity 약품이미지 { get; set; }

        public string EDI_CODE { get; set; }

        public 식별정보 식별정보 { get; set; }
        public List<string> 약효설명 { get; set; } = new List<string>();
        public List<StringOrderPair> 텍스트그램 { get; set; } = new List<StringOrderPair>();
        public List<StringOrderPair> A4복약안내 { get; set; } = new List<StringOrderPair>();

        public DisplayType 성분명표시 { get; set; }
        public string 약품분류 { get; set; }
        public string 효능설명 { get; set; }
        public DisplayType A4효능설명 { get; set; }

        public DisplayType 약품위치표기 { get; set; }
        public string 약품위치 { get; set; }

        public string depletionNutrient { get; set; }  // 고갈영양소

        public string 고갈영양소 { get; set; }  // 고갈영양소

        public string IngredientCodeWithoutStrength { get; set; }
        public string 간편복약안내 { get; set; }

        public string 복용시기방법 { get; set; }
        public PrescriptionSummaryViewModel 처방전요약 { get; set; }

        /// <summary>
        /// 영상안내 출력여부
        /// </summary>
        public DisplayType 복용법영상안내표기 { get; set; }
        public DisplayType 필첵QRCODE표기 { get; set; }
        public int? 복용법ID { get; set; }
        public bool IsBefore { get; set; }
        public INSURANCE_MATCH_TYPE InsuranceMatchType { get; set; }
        public DisplayType 처방용법표기 { get; set; }
        public string PrescriptionMsg { get; set; }

        /// <summary>
        /// 출력제외 is nullable but starts as false, so it is null only when a caller sets it so.
        /// </summary>
        public bool? 출력제외 { get; set; } = false;
        public string 주성분코드 { get; set; }
        public string ModifyAt { get; set; }
    }

    public class PrescriptionSummaryViewModel
    {
        public string 주성분코드 { get; set; }
        public string PrescriptionMsg { get; set; }
        public bool IsBefore { get; set; }

        public string 의약품명 { get; set; }

        /// <summary>
        /// 일회투여량, 일회투약횟수, 일수 and 총량 have getters only, so only the constructor can set them; a null
        /// or empty input leaves its field null.
        /// </summary>
        public string 일회투여량 { get; }

        public string 일회투약횟수 { get; }

        public string 일수 { get; }

        public string 총량 { get; }

        /// <summary>
        /// Trace: does "1.5", numberDoes "3", days "7" gives total 1.5, then 4.5, then 31.5, so 총량
        /// is "31.5". A count that fails int parsing after conversion is skipped rather than
        /// zeroing total. If does is empty, total stays 0 and 총량 is "0" whatever the counts are.
        /// </summary>
        public PrescriptionSummaryViewModel(string does, string numberDoes, string days, string PrescriptionMsg, string 주성분코드)
        {
            float total = 0;
            this.PrescriptionMsg = PrescriptionMsg;
            this.주성분코드 = 주성분코드;
            if (!string.IsNullOrEmpty(does))
            {
                // Invariant culture with AllowThousands reads "1,000" as 1000 and treats "." as
                // the decimal point regardless of the machine locale.
                if (float.TryParse(does.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out total))
                {
                    // The "##0.####" format drops trailing zeros and rounds to four decimals, so
                    // 0.50 prints "0.5" and 2 prints "2".
                    일회투여량 = total.ToString("##0.####", CultureInfo.InvariantCulture);
                }
                else
                {
                    // When the amount is not numeric, the converted form is parsed into total; if
                    // that also fails, total stays 0, so 총량 becomes "0" whatever the counts are.
                    일회투여량 = UnitConverter.ConvertNumber(does) ?? "";
                    float.TryParse(일회투여량.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out total);
                }
            }

            if (!string.IsNullOrEmpty(numberDoes))
            {
                // The count must parse as int after ConvertIntNumber to scale total. A null
                // conversion becomes "", so once the input is non-empty the field is never null.
                일회투약횟수 = UnitConverter.ConvertIntNumber(numberDoes) ?? "";
                if (int.TryParse(일회투약횟수, out var inumberDoes))
                {
                    total *= inumberDoes;
                }
            }

            if (!string.IsNullOrEmpty(days))
            {
                // Days follow the same rule: an unparseable value is kept as text but leaves total
                // unchanged.
                일수 = UnitConverter.ConvertIntNumber(days) ?? "";
                if (int.TryParse(일수, out var idays))
                {
                    total *= idays;
                }
            }
            // 총량 uses the same format as 일회투여량, so 2.5 × 3 × 10 prints "75".
            총량 = total.ToString("##0.####", CultureInfo.InvariantCulture);
        }
    }
}
