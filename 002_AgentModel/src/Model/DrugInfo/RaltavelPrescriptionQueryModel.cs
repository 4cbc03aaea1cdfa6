/*
 * A flat query row keyed by ProductCode that carries text columns, many in base, En and Localized
 * variants. It also holds a pill-appearance group and a food-interaction text.
 */
using System.ComponentModel.DataAnnotations;

namespace AgentModel.Model.DrugInfo
{
    /// <summary>
    /// 쿼리 결과는 낱알식별문자 중복가능
    /// </summary>
    public class RaltavelPrescriptionQueryModel
    {
        [Key]
        public string ProductCode { get; set; }
        /// <summary>
        /// RaltavelPillRequest has a property with this same upper-snake name, which its
        /// constructor fills from PrescriptionInfoDto.Edicode.
        /// </summary>
        public string EDI_CODE { get; set; }
        public string 주성분코드 { get; set; }
        public string IngredientCodeWithoutStrength { get; set; }
        public string 성분명 { get; set; }
        public string 성분명En { get; set; }
        public string 약품분류 { get; set; }
        public string 약품분류En { get; set; }
        public string 약효설명 { get; set; }
        public string 약효설명En { get; set; }
        public string 약품분류Localized { get; set; }
        public string 약효설명Localized { get; set; }
        public string 단위 { get; set; }
        public string 단위En { get; set; }
        /// <summary>
        /// 분류번호
        /// 보통 2자
        /// 첫째 자리: 일반의약품, 전문의약품
        /// 둘째 자리: 3-주사제, 5-내복약(정제류), 7-내복약(캅셀류), 9-외용약
        /// </summary>
        public string 제형 { get; set; }
        public string 고갈영양소영문 { get; set; }
        public string 약품명 { get; set; }
        public string 약품명En { get; set; }

        // 낱알식별정보
        public bool 터울Base64 { get; set; }
        public string 터울약정보색상앞 { get; set; }
        public string 터울약정보색상뒤 { get; set; }
        public string 터울약정보표시앞 { get; set; }
        public string 터울약정보표시뒤 { get; set; }
        public string 터울약품장축길이 { get; set; }
        public string 터울약품단축길이 { get; set; }

        // 약사 어드바이스
        public string 음식물상호작용주의사항 { get; set; }
    }
}
