/*
 * Stores an institution's consent record as a persisted row: the agreed flag, agree and revoke
 * times, the terms version and who agreed. Validation attributes cap the string lengths and
 * require InstitutionNo and ConsentType.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgentModel.Model.PushPush
{
    public class DataConsent : ISyncEntity
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long LocalId { get; set; }

        public DateTime? SyncedAt { get; set; }

        [Required, StringLength(20)]
        public string InstitutionNo { get; set; }

        [Required, StringLength(40)]
        public string ConsentType { get; set; } = "CollectTransfer";

        public bool IsAgreed { get; set; }

        [StringLength(20)]
        public string TermsVersion { get; set; }

        public DateTime? AgreedAt { get; set; }
        public DateTime? RevokedAt { get; set; }

        [StringLength(200)]
        public string AgreedBy { get; set; }

        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        public DateTime CreationDateTime { get; set; } = DateTime.Now;
        public DateTime? ModificationDateTime { get; set; }
    }
}
