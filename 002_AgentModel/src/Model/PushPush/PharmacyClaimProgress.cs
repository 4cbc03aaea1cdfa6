/*
 * Each instance is one status record for a dispensing-fee claim, stored in the local SQLite
 * database through PushPushLocalDBContext.ClaimProgresses. The context gives it a unique index on
 * InstitutionNo, ReceiptNo, BillSeqNo and ReviewRound, plus a plain index on SyncedAt. Its decimal
 * amounts are stored as REAL by the converter in OnModelCreating.
 */
namespace AgentModel.Model.PushPush
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// 發送調劑費歷史（processInquiry96003）— 狀態時間軸
    /// </summary>
    public class PharmacyClaimProgress : ISyncEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long LocalId { get; set; }
        /// <summary>
        /// Nullable, and indexed on its own in the context, so rows can be filtered by whether or
        /// when they were synced.
        /// </summary>
        public DateTime? SyncedAt { get; set; }
        public string InstitutionNo { get; set; }
        public string BranchCode { get; set; }
        public string ReceiptNo { get; set; }
        public string ClaimNo { get; set; }
        public string ReceiptDate { get; set; }
        public string ReceiptMonth { get; set; }
        public string TreatMonth { get; set; }
        public string ClaimType { get; set; }
        public string ClaimUnitCode { get; set; }   // 對應 <groupCode>
        public string InsurerCode { get; set; }      // 對應 <insureCode>
        public string TreatFormType { get; set; }
        public string TreatFieldCode { get; set; }
        public string Status { get; set; }
        public string ReturnType { get; set; }
        public string ReturnDate { get; set; }
        public string NotifiedDate { get; set; }
        public string PaidDate { get; set; }
        public string MediaCode { get; set; }
        /// <summary>
        /// 本次申報通數（見第二節判讀說明）
        /// </summary>
        public int ClaimCount { get; set; }
        public int UnpayableCount { get; set; }
        public int AnalysisReviewCount { get; set; }
        /// <summary>
        /// Stored as a double in the database and read back as a decimal, so amounts beyond about
        /// 15 significant digits lose precision.
        /// </summary>
        public decimal ClaimAmount { get; set; }
        public decimal VeteransClaimAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public DateTime? ModificationDateTime { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// These two default to an empty string instead of null because they belong to the unique
        /// index. SQLite treats NULLs in a unique index as distinct, so null values would let
        /// duplicate rows through.
        /// </summary>
        public string BillSeqNo { get; set; } = string.Empty;
        public string ReviewRound { get; set; } = string.Empty;

        /// <summary>
        /// Both timestamps start at construction time. This class never changes them afterwards.
        /// </summary>
        public DateTime FirstSeenDateTime { get; set; } = DateTime.Now;
        public DateTime LastSeenDateTime { get; set; } = DateTime.Now;

    }
}
