/*
 * Maps an entity to the 조합 table. Its identity in Equals and GetHashCode comes only from
 * 어드바이스_일련번호, 조합순번 and 표준코드, so the audit fields and 등록일 do not take part.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AgentModel.Model.DrugInfo
{
    using System;

    [Table("조합")]
    public class 조합
    {
        public System.Nullable<int> 어드바이스_일련번호 { get; set; }
        public System.Nullable<int> 조합순번 { get; set; }
        public string 표준코드 { get; set; }

        [System.ComponentModel.DataAnnotations.DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public System.Nullable<System.DateTime> modifyAt { get; set; }
        public string modifyUser { get; set; }
        public Nullable<int> modifyUserType { get; set; }
        public string modifyUserIPAddress { get; set; }

        [System.ComponentModel.DataAnnotations.DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public System.Nullable<System.DateTime> 등록일 { get; set; } = DateTime.Now;

        protected bool Equals(조합 other)
        {
            return 어드바이스_일련번호 == other.어드바이스_일련번호
                   && 조합순번 == other.조합순번 && string.Equals(표준코드, other.표준코드);
        }

        public override bool Equals(object? obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Requiring the exact same runtime type means an instance of a derived class never
            // equals a 조합.
            return obj.GetType() == this.GetType() && Equals((조합)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Uses the same three fields as Equals, so equal objects hash alike. A null int?
                // hashes to 0, and unchecked lets the multiplications wrap around. For 1, 2 and a
                // null 표준코드, the hash goes 1, then (397)^2 = 399, then (399*397)^0 = 158403.
                var hashCode = 어드바이스_일련번호.GetHashCode();
                hashCode = (hashCode * 397) ^ 조합순번.GetHashCode();
                hashCode = (hashCode * 397) ^ (표준코드 != null ? 표준코드.GetHashCode() : 0);
                return hashCode;
            }
        }

        public override string ToString()
        {
            return
                $"{nameof(어드바이스_일련번호)}: {어드바이스_일련번호}, {nameof(조합순번)}: {조합순번}, {nameof(표준코드)}: {표준코드}";
        }
    }
}
