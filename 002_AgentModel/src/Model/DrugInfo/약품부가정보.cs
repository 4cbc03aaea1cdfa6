/*
 * Maps table 약품부가정보: text fields, an ATC code, a 복용법ID, a soft-delete flag and audit data. A row
 * is identified by 표준코드 together with 약국사업자등록번호.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgentModel.Model.DrugInfo
{
    [Table("약품부가정보")]
    public class 약품부가정보
    {
        /// <summary>
        /// Two [Key] attributes with Column Order 1 and 2 form a composite key, ordered 표준코드 first
        /// and 약국사업자등록번호 second. Both values are needed to identify a row.
        /// </summary>
        [Key]
        [Column(Order = 1)]
        public string 표준코드 { get; set; }

        [Key]
        [Column(Order = 2)]
        public string 약국사업자등록번호 { get; set; }

        public string 효능설명 { get; set; }
        public string 복약지도 { get; set; }
        public string 약효분류 { get; set; }
        public string ATC코드 { get; set; }

        /// <summary>
        /// Nullable with no default, unlike 출력제외, so callers must handle null apart from false.
        /// </summary>
        public bool? isDeleted { get; set; }
        public string 고갈영양소영문 { get; set; }

        public string 간편복약안내 { get; set; }

        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime? 등록일 { get; set; } = DateTime.Now;

        public int? 복용법ID { get; set; }

        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime? modifyAt { get; set; }

        public string modifyUser { get; set; }
        public int? modifyUserType { get; set; }
        public string modifyUserIPAddress { get; set; }
        /// <summary>
        /// Setting this skips the drug when printing, which reaches RaltavelPillRequest.출력제외.
        /// </summary>
        public bool? 출력제외 { get; set; } = false;
    }
}
