/*
 * Pairs Ko and En text with a 복용시주의사항분류Category and extra data. Equality and hashing use Ko, En
 * and Category only, so Id, RegisteredDate, Localized and 중요도 never affect matching. In the
 * ImmutableHashSet members of 주성분복약안내, entries differing only in those fields collapse to one.
 */
using System;

namespace AgentModel.Model.MedicationGuide
{
    using AgentModel.Model.DrugInfo;

    public class KoEnString
    {
        /// <summary>
        /// Ko, En 을 해쉬한 값
        /// </summary>
        public int Id { get; set; }
        public string Ko { get; set; }
        public string En { get; set; }
        public 복용시주의사항분류Category? Category { get; set; }
        public DateTime? RegisteredDate { get; set; }
        public string Localized { get; set; }
        public double? 중요도 { get; set; }

        protected bool Equals(KoEnString other)
        {
            return Ko == other.Ko && En == other.En && Category == other.Category;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((KoEnString) obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Ko, En, Category);
        }
    }
}
