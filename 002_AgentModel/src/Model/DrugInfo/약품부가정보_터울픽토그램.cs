/*
 * Maps table 약품부가정보_터울픽토그램, which links a 표준코드 and a 약국사업자등록번호 to one 픽토그램Code with audit fields.
 * No key attribute is declared.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgentModel.Model.DrugInfo
{
    [Table("약품부가정보_터울픽토그램")]
    public class 약품부가정보_터울픽토그램
    {
        /// <summary>
        /// 표준코드
        /// </summary>
        public string 표준코드 { get; set; }

        public string 약국사업자등록번호 { get; set; }
        public string 픽토그램Code { get; set; }

        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime? 등록일 { get; set; } = DateTime.Now;

        /// <summary>
        /// Kept as a string, while 등록일 is a DateTime? stamped at construction.
        /// </summary>
        public string modifyAt { get; set; }
        public string modifyUser { get; set; }
        public int? modifyUserType { get; set; }
        public string modifyUserIPAddress { get; set; }
    }
}
