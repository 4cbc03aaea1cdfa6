/*
 * Each instance is one returned-claim detail row, kept in PushPushLocalDBContext.ClaimReturns.
 * Rows are unique per InstitutionNo, ReceiptNo and ReasonCode, so one receipt can hold several
 * rows when it has different reason codes.
 */
namespace AgentModel.Model.PushPush
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// 退件明細（processInquiry96003）
    /// </summary>
    public class PharmacyClaimReturn : ISyncEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long LocalId { get; set; }
        public DateTime? SyncedAt { get; set; }
        public string InstitutionNo { get; set; }
        public string ReceiptNo { get; set; }  // 對應 <prsc_no>
        public string ReceiptDate { get; set; }
        public string ReceiptMonth { get; set; }
        public string InsurerCode { get; set; }   // 對應 <insureCode>
        public string TreatMonth { get; set; }
        public string ClaimUnitCode { get; set; }
        public int ClaimCount { get; set; }  // 對應 <prsc_dum_count>，單位：張
        /// <summary>
        /// Stored as REAL through the decimal-to-double converter in the context.
        /// </summary>
        public decimal TotalAmount { get; set; }  // 對應 <total_point>，單位：點
        /// <summary>
        /// 本地解碼後的繁體中文說明（依 processInquiry96003 錯誤代碼表）
        /// </summary>
        public string Reason { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// Defaults to an empty string because it is part of the unique index; a null value would
        /// not block duplicates in SQLite.
        /// </summary>
        public string ReasonCode { get; set; } = string.Empty;  // 對應 <ErrFlag>
        public DateTime FirstSeenDateTime { get; set; } = DateTime.Now;
        public DateTime LastSeenDateTime { get; set; } = DateTime.Now;

    }
}
