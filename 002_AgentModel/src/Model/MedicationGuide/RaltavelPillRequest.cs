/*
 * Builds a per-drug request object in its only constructor. Page display options are copied from a
 * PageStrategyParam, and drug, dosage, appearance and guidance data from a PrescriptionInfoDto.
 * Every value stays a settable property, so callers can adjust it after construction. Two
 * appearance groups sit side by side, the 터울 fields and the 약국 fields. A few properties are never
 * filled by the constructor and must be set separately.
 */
using AgentModel.Model.DrugInfo;
using AgentModel.Model.Enums;
using AgentModel.Model.NamedPipe;
using System.Collections.Generic;

namespace AgentModel.Model.MedicationGuide
{
    public class RaltavelPillRequest
    {
        /// <summary>
        /// The false initializer runs first, and the constructor then always replaces it with
        /// item.출력제외.
        /// </summary>
        public bool? 출력제외 { get; set; } = false;

        /// <summary>
        /// There is no parameterless constructor, so every instance needs both arguments. A null
        /// param throws NullReferenceException on the first line, and a null item throws at the
        /// first item read.
        /// </summary>
        public RaltavelPillRequest(PrescriptionInfoDto item, PageStrategyParam param)
        {
            // These eleven values come from param, so every request built from one param shares
            // the same page display options.
            TextLanguage = param.TextLanguage;
            약이미지크기 = param.약이미지크기;
            약품위치표기 = param.약품위치표기;
            처방용법표기 = param.처방용법표기;
            대체조제표시 = param.대체조제표시;
            병원처방용법출력 = param.병원처방용법출력;
            A4효능설명 = param.A4효능설명;
            성분명표시 = param.성분명표시;
            약품식별문자 = param.약품식별문자;
            복용법영상안내표기 = param.복용법영상안내표기;
            필첵QRCODE표기 = param.필첵QRCODE표기;
            // From here on, every value is read from item.
            PrescriptionMsg = item.PrescriptionMsg;
            // Source names differ: 약품명FromErp comes from item.DrugName, while 약품명 and 약품명En come
            // from item.ProductName and item.ProductNameEn.
            약품명FromErp = item.DrugName;
            약품명 = item.ProductName;
            약품명En = item.ProductNameEn;
            주성분코드 = item.주성분코드;
            IngredientCodeWithoutStrength = item.IngredientCodeWithoutStrength;
            ProductCode = item.ProductCode;
            EDI_CODE = item.Edicode;
            GuideType = item.GuideType;
            ERPProgramKind = item.ErpProgramKind;
            hasDuplicatePillInfo = item.HasDuplicatePillInfo;
            고갈영양소출력여부 = item.고갈영양소출력여부;
            고갈영양소MaxCount = item.고갈영양소MaxCount;
            약효분류표시여부 = item.약효분류표시여부;
            성분명 = item.성분명;
            성분명En = item.성분명En;
            약품분류 = item.약품분류;
            약품분류En = item.약품분류En;
            약효설명 = item.약효설명;
            약효설명En = item.약효설명En;
            약품분류Localized = item.약품분류Localized;
            약효설명Localized = item.약효설명Localized;
            주성분복약안내 = item.주성분복약안내;
            // Dosage values are renamed on the way in: Days becomes 일수, NumberDoses becomes 일회투약횟수
            // and Does becomes 일회투여량. All three are held as strings.
            일수 = item.Days;
            일회투약횟수 = item.NumberDoses;
            일회투여량 = item.Does;
            PrescriptionMsg = item.PrescriptionMsg;
            단위 = item.단위;
            단위En = item.단위En;
            PharmBizNo = item.PharmBizNo;
            // The 터울 appearance group. 터울약정보식별코드앞 and 터울약정보식별코드뒤 are not assigned here and stay
            // null.
            터울Base64 = item.터울Base64;
            터울약정보색상앞 = item.터울약정보색상앞;
            터울약정보색상뒤 = item.터울약정보색상뒤;
            터울약정보표시앞 = item.터울약정보표시앞;
            터울약정보표시뒤 = item.터울약정보표시뒤;
            터울약품장축길이 = item.터울약품장축길이;
            터울약품단축길이 = item.터울약품단축길이;
            // The 약국 group mirrors the 터울 one, but it takes a file name where the 터울 group has a
            // bool flag, and it adds the 약국부가 text fields.
            약국Base64FileName = item.약국Base64FileName;
            약국약정보색상앞 = item.약국약정보색상앞;
            약국약정보색상뒤 = item.약국약정보색상뒤;
            약국약정보표시앞 = item.약국약정보표시앞;
            약국약정보표시뒤 = item.약국약정보표시뒤;
            약국부가복약지도 = item.약국부가복약지도;
            약국부가효능설명 = item.약국부가효능설명;
            약국부가입력약효분류 = item.약국부가입력약효분류;
            제형 = item.제형;
            약국_간편복약안내 = item.약국간편복약안내;
            고갈영양소영문 = item.고갈영양소영문;
            AllowCatetories = item.AllowCatetories;
            AllowTextgrams = item.AllowTextgrams;
            제외할단어 = item.제외할단어;
            IsBefore = item.IsBefore;
            // Further renames: InsuranceKind becomes InsuranceMatchType, Location becomes 약품위치,
            // and 복용법id becomes 복용법ID.
            InsuranceMatchType = item.InsuranceKind;
            약품위치 = item.Location;
            복용법ID = item.복용법id;
            ModifyAt = item.ModifyAt;
            출력제외 = item.출력제외;
        }

        public TEXT_LANGUAGE TextLanguage { get; set; }
        public ERP_KIND ERPProgramKind { get; set; }
        public MedicationGuideType GuideType { get; set; }
        public string PharmBizNo { get; set; }
        public INSURANCE_MATCH_TYPE InsuranceMatchType { get; set; }
        public string 주성분코드 { get; set; }
        public string IngredientCodeWithoutStrength { get; set; }
        public string ProductCode { get; set; }
        public string EDI_CODE { get; set; }
        public string 약품명 { get; set; }
        public string PrescriptionMsg { get; set; }
        public string 약품명En { get; set; }
        public string 약품명FromErp { get; set; }
        public string 성분명 { get; set; }
        public string 성분명En { get; set; }
        public string 약품분류Localized { get; set; }
        public string 약효설명Localized { get; set; }
        public string 약품분류 { get; set; }
        public string 약품분류En { get; set; }
        public string 약효설명 { get; set; }
        public string 약효설명En { get; set; }
        public 약이미지크기 약이미지크기 { get; set; }
        public bool 터울Base64 { get; set; }
        public string 터울약정보식별코드앞 { get; set; }
        public string 터울약정보식별코드뒤 { get; set; }
        public string 터울약정보색상앞 { get; set; }
        public string 터울약정보색상뒤 { get; set; }
        public string 터울약정보표시앞 { get; set; }
        public string 터울약정보표시뒤 { get; set; }
        public string 터울약품장축길이 { get; set; }
        public string 터울약품단축길이 { get; set; }
        // 약국에서 입력한 약정보
        public string 약국Base64FileName { get; set; }
        public string 약국약정보색상앞 { get; set; }
        public string 약국약정보색상뒤 { get; set; }
        public string 약국약정보표시앞 { get; set; }
        public string 약국약정보표시뒤 { get; set; }
        public string 약국부가효능설명 { get; set; }
        public string 약국부가입력약효분류 { get; set; }
        public string 약국부가복약지도 { get; set; }
        public 주성분복약안내 주성분복약안내 { get; set; }
        public List<복용시주의사항분류Category> AllowCatetories { get; set; }
        public List<TextgramCategory> AllowTextgrams { get; set; }
        public DisplayType 약품식별문자 { get; set; }
        public string 제형 { get; set; }
        public string 약국_간편복약안내 { get; set; }
        public string 고갈영양소영문 { get; set; }
        public bool hasDuplicatePillInfo { get; set; }
        public bool 고갈영양소출력여부 { get; set; }
        public bool 약효분류표시여부 { get; set; }
        /// <summary>
        /// Arrives from item together with 고갈영양소출력여부, and no range check is applied to the count
        /// here.
        /// </summary>
        public int 고갈영양소MaxCount { get; set; }
        /// <summary>
        /// Not set by the constructor, so it stays null until a caller assigns it.
        /// </summary>
        public string 처방정보 { get; set; }
        public string 일회투여량 { get; set; }
        public string 일회투약횟수 { get; set; }
        public string 일수 { get; set; }
        public string 단위 { get; set; }
        public string 단위En { get; set; }
        public string 제외할단어 { get; set; }
        public bool IsBefore { get; set; }
        public DisplayType 성분명표시 { get; set; }
        public DisplayType A4효능설명 { get; set; }
        public DisplayType 약품위치표기 { get; set; }
        public string 약품위치 { get; set; }
        public DisplayType 병원처방용법출력 { get; set; }
        public DisplayType 복용법영상안내표기 { get; set; }
        public int? 복용법ID { get; set; }
        public DisplayType 필첵QRCODE표기 { get; set; }
        public DisplayType 처방용법표기 { get; set; }
        public DisplayType 대체조제표시 { get; set; }
        /// <summary>
        /// A string, taken as is from item.ModifyAt.
        /// </summary>
        public string ModifyAt { get; set; }
    }
}
