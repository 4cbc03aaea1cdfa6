/*
 * Maps table 약사어드바이스: an advice text and image under a 조합명, scoped by 약국사업자등록번호, with audit
 * fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgentModel.Model.DrugInfo
{
    [Table("약사어드바이스")]
    public class 약사어드바이스
    {
        /// <summary>
        /// 어드바이스 ID
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int 어드바이스_일련번호 { get; set; }

        public string 약국사업자등록번호 { get; set; }
        public string 조합명 { get; set; }
        public string 어드바이스 { get; set; }
        public string 어드바이스이미지 { get; set; }

        /// <summary>
        /// Defaults to the local time at construction. ApplyFormatInEditMode keeps the yyyy-MM-dd
        /// pattern in edit fields as well as on display.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime? 등록일 { get; set; } = DateTime.Now;

        /// <summary>
        /// Unlike 등록일, this has no default and stays null until set.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime? modifyAt { get; set; }

        public string modifyUser { get; set; }
        public int? modifyUserType { get; set; }
        public string modifyUserIPAddress { get; set; }
    }
}
