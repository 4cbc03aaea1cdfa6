/*
 * Declares 터울PharmInfoBase, the soft-delete and audit fields that every 터울 content table inherits,
 * together with 터울약품분류, the drug classification table keyed by 약품분류ID.
 */
using System.ComponentModel.DataAnnotations;

namespace AgentModel.Model.DrugInfo
{
    using System;

    public class 터울PharmInfoBase
    {
        /// <summary>
        /// New objects start as not deleted and stamped with the local time. When EF loads a row,
        /// the stored values replace these defaults.
        /// </summary>
        public Nullable<bool> IsDeleted { get; set; } = false;

        /// <summary>
        /// 등록일
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public System.Nullable<System.DateTime> 등록일 { get; set; } = DateTime.Now;

        /// <summary>
        /// 수정일
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public  Nullable<System.DateTime> 수정일 { get; set; } = DateTime.Now;

        public string? ModifiedBy { get; set; }
    }

    public class 터울약품분류 : 터울PharmInfoBase
    {
        [Key]
        public int 약품분류ID { get; set; }
        public string 약품분류 { get; set; }

        /// <summary>
        /// 영문 테스트 (선택)
        /// </summary>
        public string? EnglishText { get; set; }
    }
}
