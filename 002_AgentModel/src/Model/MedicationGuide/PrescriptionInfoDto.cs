using AgentModel.Model.DrugInfo;
using AgentModel.Model.Enums;
using AgentModel.Model.NamedPipe;
using System;
using System.Collections.Generic;

namespace AgentModel.Model.MedicationGuide
{
    /// <summary>
    /// Extends the pipe prescription line with guide options and drug data for rendering. Identity
    /// for de-duplication is Edicode plus dik_code, not 주성분코드 or ProductCode.
    /// </summary>
    public class PrescriptionInfoDto : RalvitraRequest.PrescriptionInfo
    {
        public MedicationGuideType GuideType { get; set; }
        public bool HasDuplicatePillInfo { get; set; }
        /// <summary>
        /// Defaults to SITEPREVIEW, unlike RalvitraRequest, which defaults to UNKNOWN.
        /// </summary>
        public ERP_KIND ErpProgramKind { get; set; } = ERP_KIND.SITEPREVIEW;

        /// <summary>
        /// 약품의 분류 정보를 사용자에게 표시할지 여부
        /// true인 경우, 분류 정보(예: 진통제, 항생제 등)를 화면에 표시
        /// </summary>
        public bool 약효분류표시여부 { get; set; }

        /// <summary>
        /// 고갈영양소를 A4에 출력할 버전인지 여부
        /// </summary>
        public bool 고갈영양소출력여부 { get; set; }

        /// <summary>
        ///  고갈영양소 최대 갯수
        /// </summary>
        public int 고갈영양소MaxCount { get; set; }

        /// <summary>
        /// A4에 표시될 음식물 주의점
        /// </summary>
        public string 음식물상호작용주의사항 { get; set; }

        public List<복용시주의사항분류Category> AllowCatetories { get; set; }
        public List<TextgramCategory> AllowTextgrams { get; set; }

        public string 주성분코드 { get; set; }
        public string IngredientCodeWithoutStrength { get; set; }
        public 주성분복약안내 주성분복약안내 { get; set; }
        public string 제외할단어 { get; set; }
        public string ProductCode { get; set; }
        public string PharmBizNo { get; set; }
        public string 단위 { get; set; }
        public string 단위En { get; set; }
        public string 제형 { get; set; }
        public string ProductName { get; set; }  // 상품명(한글)
        public string ProductNameEn { get; set; }  // 상품명(영문)
        public string 성분명 { get; set; }  // 성분명(한글)
        public string 성분명En { get; set; }  // 성분명(영문)
        public string 약품분류 { get; set; }  // 의약품분류(한글)
        public string 약품분류En { get; set; }  // 의약품분류(영문)
        public string 약효설명 { get; set; }  // 효능효과(한글)
        public string 약효설명En { get; set; }  // 효능효과(영문)
        public string 약품분류Localized { get; set; }  // 의약품분류(한글 or중국어)
        public string 약효설명Localized { get; set; }  // 효능효과(한글 or 중국어)

        public string 고갈영양소영문 { get; set; }

        #region 품질개선 - 약국 데이타 관리 시스템(jz_image)으로 명시적으로 표시하였다.
        /// <summary>
        /// 터울약에서 사용하였음.
        /// 약국에서는 1로 표시하였음.
        /// </summary>
        public bool 터울Base64 { get; set; }

        /// <summary>
        /// 약국약 정보 색상 앞면
        /// </summary>
        public string 터울약정보색상앞 { get; set; }

        /// <summary>
        /// 약국약 정보 색상 뒷면
        /// </summary>
        public string 터울약정보색상뒤 { get; set; }

        /// <summary>
        /// 약국약 정보 표시 앞면
        /// </summary>
        public string 터울약정보표시앞 { get; set; }

        /// <summary>
        /// 약국약 정보 표시 뒷면
        /// </summary>
        public string 터울약정보표시뒤 { get; set; }

        /// <summary>
        /// 약국약품 장축길이
        /// </summary>
        public string 터울약품장축길이 { get; set; }

        /// <summary>
        /// 약국약품 단축길이
        /// </summary>
        public string 터울약품단축길이 { get; set; }
        #endregion

        public string 약국Base64FileName { get; set; } //jz_image.dik_file_name += '.jpg'
        public string 약국약정보색상앞 { get; set; } //pharm_gubun.dik_forecolor
        public string 약국약정보색상뒤 { get; set; } //pharm_gubun.dik_backcolor
        public string 약국약정보표시앞 { get; set; } //pharm_gubun.dik_shape
        public string 약국약정보표시뒤 { get; set; } //pharm_gubun.dik_main
        public string 약국부가효능설명 { get; set; }
        public string 약국부가입력약효분류 { get; set; }
        public string 약국부가복약지도 { get; set; }
        public string 약국간편복약안내 { get; set; }
        public int? 복용법id { get; set; }
        /// <summary>
        /// Defaults to false; null must be set explicitly.
        /// </summary>
        public bool? 출력제외 { get; set; } = false;
        public string ModifyAt { get; set; }

        /// <summary>
        /// Two entries are equal when they have the same runtime type and the same Edicode and
        /// dik_code. Nulls are equal only to each other, and string comparison is ordinal,
        /// case-sensitive.
        /// </summary>
        public class PrescriptionInfoDtoComparer : IEqualityComparer<PrescriptionInfoDto>
        {
            public bool Equals(PrescriptionInfoDto x, PrescriptionInfoDto y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (x is null || y is null)
                {
                    return false;
                }

                if (x.GetType() != y.GetType())
                {
                    return false;
                }

                return x.Edicode == y.Edicode && x.dik_code == y.dik_code;
            }

            public int GetHashCode(PrescriptionInfoDto obj)
            {
                // Uses the same two fields as Equals so hashing stays consistent with equality.
                // HashCode.Combine accepts nulls.
                return HashCode.Combine(obj.Edicode, obj.dik_code);
            }
        }
    }
}
