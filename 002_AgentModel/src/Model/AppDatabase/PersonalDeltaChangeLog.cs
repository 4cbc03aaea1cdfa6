/*
 * Maps rows of the PersonalDeltaChangeLogs table: a business number, a sync time and six integer
 * counts, one per personal data set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AgentModel.Model.AppDatabase
{
    [Table("PersonalDeltaChangeLogs")]
    public class PersonalDeltaChangeLog
    {
        public int PharmProductMappingCount { get; set; }
        public int PillInfoCount { get; set; }
        public int DrugAdditionalCount { get; set; }
        public int PharmacistAdviceCount { get; set; }
        public int CombinationCount { get; set; }
        public int DrugPictogramCount { get; set; }

        /// <summary>
        /// Id has no Key attribute, but EF Core's naming convention still makes it the primary key.
        /// </summary>
        public int Id { get; set; }
        public string UserBizNo { get; set; }
        public DateTime SyncedAt { get; set; }
    }
}
