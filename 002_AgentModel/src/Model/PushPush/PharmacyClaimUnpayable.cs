/*
 * Each instance is one unpayable-item detail row, kept in ClaimUnpayables. It is unique per
 * InstitutionNo, ReceiptNo, StatementSeq and ReasonCode, and its decimal total is stored as REAL.
 */
namespace AgentModel.Model.PushPush
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// 不給付明細（processInquiry96003，<p2> 區塊）
    /// </summary>
    public class PharmacyClaimUnpayable : ISyncEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long LocalId { get; set; }
        public DateTime? SyncedAt { get; set; }
        public string InstitutionNo { get; set; }
        public string InsurerCode { get; set; }   // 對應 <insureCode>
        public string ReceiptNo { get; set; }
        public decimal TotalAmount { get; set; }  // 對應 <total_point>
        /// <summary>
        /// 本地解碼後的繁體中文說明（依 processInquiry96003 錯誤代碼表）
        /// </summary>
        public string Reason { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// StatementSeq and ReasonCode default to empty strings because both are key columns of the
        /// unique index. Null values there would let SQLite accept duplicate rows.
        /// </summary>
        public string StatementSeq { get; set; } = string.Empty;
        public string ReasonCode { get; set; } = string.Empty;  // 對應 <ErrFlag>
        public DateTime FirstSeenDateTime { get; set; } = DateTime.Now;
        public DateTime LastSeenDateTime { get; set; } = DateTime.Now;

    }
}
