using System;
using System.ComponentModel.DataAnnotations;

namespace AgentModel.Model.DrugInfo
{
    /// <summary>
    /// Master product record keyed by the standard code, with pill appearance and image processing
    /// flags.
    /// </summary>
    public class ProductInfo : IRaltavelImage
    {
        /// <summary>
        /// 표준코드
        /// </summary>
        [Key]
        public string ProductCode { get; set; }

        /// <summary>
        /// 품목일련번호
        /// </summary>
        public string ItemStandardCode { get; set; }

        /// <summary>
        /// 보험코드
        /// </summary>
        public string EdiCode { get; set; }

        /// <summary>
        /// 제품명
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Edited product name kept beside the original Name.
        /// </summary>
        public string NameEdited { get; set; }

        /// <summary>
        /// 영문제품명
        /// </summary>
        public string NameEng { get; set; }

        /// <summary>
        /// 제조사코드
        /// </summary>
        public int? ManufacturerId { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// 주성분코드
        /// </summary>
        public string MasterIngredientCode { get; set; }

        /// <summary>
        /// 전체성분코드
        /// </summary>
        public string IngredientCode { get; set; }

        /// <summary>
        /// 전체성분에서 농도,양을 제외한 성분코드
        /// </summary>
        public string IngredientCodeWithoutStrength { get; set; }

        /// <summary>
        /// 분류번호
        /// 보통 2자
        /// 첫째 자리: 일반의약품, 전문의약품
        /// 둘째 자리: 3-주사제, 5-내복약(정제류), 7-내복약(캅셀류), 9-외용약
        /// </summary>
        public string DosageForm { get; set; }

        /// <summary>
        /// 분류번호 title
        /// 예: 3-주사제, 5-내복약(정제류), 7-내복약(캅셀류), 9-외용약
        /// </summary>
        public string DosageFormName { get; set; }

        public string DosageType { get; set; }

        /// <summary>
        /// 제품코드
        /// </summary>
        public string MfdsCode { get; set; }

        /// <summary>
        /// ATC코드
        /// </summary>
        public string AtcCode { get; set; }

        /// <summary>
        /// ML계산용
        /// FirstNumber//Number2Value//Number3Value//Number6Value
        /// </summary>
        public string Standard { get; set; }

        /// <summary>
        /// ML계산용
        /// FirstNumber//Number2Value//Number3Value//Number6Value
        /// </summary>
        public string Unit { get; set; }

        public string UnitEn { get; set; }

        /// <summary>
        /// 제품코딩팀에서 알려준 제형 구분
        /// S : solid, 고형, DF_DS_DD 을 "정제, 환제, 좌제, 검", 캡슐 따위와 같은 고체 물질을 형상화함.
        /// NS : non-solid, 액상, 크림, 가스 따위로 변화되는 비고체 기형
        /// </summary>
        public string CoverType { get; set; }

        /// <summary>
        /// Stored as a single string; the code shown does not define its format.
        /// </summary>
        public string DepletedNutrients { get; set; }

        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}")]
        public DateTime? CreationDateTime { get; set; }

        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}")]
        public DateTime? ModificationDate { get; set; }

        public string ModifiedBy { get; set; }
        public ProductInfoDataSource? DataSource { get; set; }

        /// <summary>
        /// Defaults to false on new objects; rows loaded from the database take their stored value.
        /// </summary>
        public bool? IsUpdated { get; set; } = false;

        public string 약품장축길이 { get; set; }
        public string 약품단축길이 { get; set; }
        public string 표시앞 { get; set; }
        public string 표시뒤 { get; set; }
        public string 색상앞 { get; set; }
        public string 색상뒤 { get; set; }
        public string 식별표시코드앞 { get; set; }
        public string 식별표시코드뒤 { get; set; }

        /// <summary>
        /// Fixed file names shared by every product; 낱알식별정보 takes them from its columns instead.
        /// </summary>
        public string GetBase64FileName() => "base64.txt";
        public string GetResizeFileName() => "resized.png";
        public string GetRemoveBgFileName() => "removebg.png";
        public string GetCropFileName() => "crop.png";
        public string GetConfirmFileName() => "confirm.png";

        /// <summary>
        /// One flag per image step for the front side; the Back flags track the reverse side
        /// separately.
        /// </summary>
        public bool? Resize { get; set; } = false;
        public bool? RemoveBg { get; set; } = false;
        public bool? Crop { get; set; } = false;
        public bool? Confirm { get; set; } = false;
        public bool? Base64 { get; set; } = false;
        public bool? BackResize { get; set; } = false;
        public bool? BackRemoveBg { get; set; } = false;
        public bool? BackCrop { get; set; } = false;
        public bool? BackConfirm { get; set; } = false;
        public bool? BackBase64 { get; set; } = false;

        /// <summary>
        /// Leaves out pill appearance and image flags.
        /// </summary>
        public override string ToString()
            => $"{nameof(ProductCode)}: {ProductCode}, {nameof(ManufacturerId)}: {ManufacturerId}, {nameof(AtcCode)}: {AtcCode}, {nameof(Name)}: {Name},  {nameof(MasterIngredientCode)}: {MasterIngredientCode}, {nameof(MfdsCode)}: {MfdsCode}, {nameof(Unit)}: {Unit}";
    }
}
