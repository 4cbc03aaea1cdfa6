/*
 * Records a single consent event for an institution: the agreed flag and terms version at that
 * moment, and who acted and when. OccurredAt and UpdatedAt both default to the local time at
 * construction.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgentModel.Model.PushPush
{
    public class DataConsentHistory : ISyncEntity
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

        /// <summary>
        /// Unlike DataConsent, this class has one non-nullable timestamp in place of AgreedAt and
        /// RevokedAt.
        /// </summary>
        public DateTime OccurredAt { get; set; } = DateTime.Now;

        [StringLength(200)]
        public string ActedBy { get; set; }

        public DateTime UpdatedAt { get; set; } = DateTime.Now;
    }
}
