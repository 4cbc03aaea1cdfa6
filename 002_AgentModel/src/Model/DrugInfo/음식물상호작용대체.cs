/*
 * Holds a 주의사항 key with a 주의사항2 text, a 노출우선순위 and wasNULL. Equality and hashing use only 주의사항2,
 * so in a set two rows with different keys but the same 주의사항2 collapse into one. Two null 주의사항2
 * values are equal and hash to 0.
 */
using System.ComponentModel.DataAnnotations;

namespace AgentModel.Model.DrugInfo
{
    public class 음식물상호작용대체
    {
        [Key]
        public string 주의사항 { get; set; }
        public string 주의사항2 { get; set; }
        public int? 노출우선순위 { get; set; }
        public string wasNULL { get; set; }

        protected bool Equals(음식물상호작용대체 other)
        {
            return 주의사항2 == other.주의사항2;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((음식물상호작용대체) obj);
        }

        public override int GetHashCode()
        {
            if (주의사항2 is null)
                return 0;

            return 주의사항2.GetHashCode();
        }
    }
}
