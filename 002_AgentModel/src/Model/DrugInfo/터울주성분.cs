/*
 * Declares 터울주성분, the main ingredient table keyed by the string 심평원성분코드, and three join tables.
 * The join tables link that code to A4 guidance ids, A5 guidance ids and pictogram codes, and
 * their composite keys are declared in DrugInfoDBContext.OnModelCreating.
 */
using System;
using System.ComponentModel.DataAnnotations;
namespace AgentModel.Model.DrugInfo
{
    public class 터울주성분 : 터울PharmInfoBase
    {
        [Key]
        public string 심평원성분코드 { get; set; }
        public string 성분명 { get; set; }
        /// <summary>
        /// 약품분류ID and 약효설명ID are plain nullable ids with no navigation property, so any join to
        /// those tables is written in queries.
        /// </summary>
        public int? 약품분류ID { get; set; }
        public int? 약효설명ID { get; set; }
        /// <summary>
        /// 고갈영양소(영문)
        /// </summary>
        public string? 고갈영양소영문 { get; set; }
        public string? 성분명한글 { get; set; }
    }

	// Join table linking 터울주성분 to 터울복약안내A4
	public class 터울주성분A4복약안내매핑
	{
		public string 심평원성분코드 { get; set; }
		public int? 복약안내A4ID { get; set; }
		[DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
		public System.Nullable<System.DateTime> 등록일 { get; set; } = DateTime.Now;
	}

	// Join table linking 터울주성분 to 터울복약안내A5
	public class 터울주성분A5복약안내매핑
	{
		public string 심평원성분코드 { get; set; }
		public int? 복약안내A5ID { get; set; }
		[DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
		public System.Nullable<System.DateTime> 등록일 { get; set; } = DateTime.Now;
	}

	// Join table linking 터울주성분 to 터울픽토그램
	public class 터울주성분픽토그램매핑
	{
		/// <summary>
		/// Unlike the other two join tables, this one does not inherit the base fields and has no
		/// 등록일.
		/// </summary>
		public string 심평원성분코드 { get; set; }
		public string? 픽토그램Code { get; set; }
	}
}
