/*
 * Each instance is one query summary, kept in ClaimUnclaimedSnapshots. Its index on InstitutionNo
 * and QueriedDateTime is not unique, so every query can add a new row.
 */
namespace AgentModel.Model.PushPush
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// 單次查詢摘要（處方調劑費歷程檔查詢作業（96003）的檔頭區）
    /// </summary>
    public class PharmacyClaimUnclaimedSnapshot : ISyncEntity
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long LocalId { get; set; }
        public DateTime? SyncedAt { get; set; }
        public string InstitutionNo { get; set; }
        public string BranchCode { get; set; }
        public string FromMonth { get; set; }
        public string ToMonth { get; set; }
        public string UnpayableFromMonth { get; set; }
        public string UnclaimedNotes { get; set; }
        public int ReturnedCount { get; set; }
        public int UnpayableCount { get; set; }
        public string Errors { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// Set at construction, so two snapshots created in the same run get different values
        /// unless the caller assigns one.
        /// </summary>
        public DateTime QueriedDateTime { get; set; } = DateTime.Now;

    }
}
