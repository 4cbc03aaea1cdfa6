/*
 * Holds one persisted collection schedule: a database-generated key, a remote schedule number,
 * repeat settings with a time of day, and last run and success times. It also carries SyncedAt and
 * the timestamp fields it shares with the other classes here.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgentModel.Model.PushPush
{
    public class CollectSchedule : ISyncEntity
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long LocalId { get; set; }

        public DateTime? SyncedAt { get; set; }
        public int RemoteScheduleId { get; set; }

        [Required, StringLength(20)]
        public string InstitutionNo { get; set; }

        public bool IsAutoCollect { get; set; }
        public REPEAT_TYPE RepeatType { get; set; }
        public REPEAT_DAY_OF_WEEK RepeatDayOfWeek { get; set; }
        /// <summary>
        /// This is a plain int with no range check, so any value is stored as given, including 0 or
        /// 31 in a shorter month.
        /// </summary>
        public int RepeatDayOfMonth { get; set; }
        public TimeSpan CollectTime { get; set; }
        public DateTime? LastRunDateTime { get; set; }
        public DateTime? LastSuccessDateTime { get; set; }
        /// <summary>
        /// The DateTime.Now defaults take local time when the object is constructed; nothing here
        /// refreshes UpdatedAt on later changes.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        public DateTime CreationDateTime { get; set; } = DateTime.Now;
        public DateTime? ModificationDateTime { get; set; }
        public bool IsDeleted { get; set; }
    }
}
