/*
 * Holds a BizNo, PharmCode and ProductCode triple with a registration date. Two instances are
 * equal exactly when all three strings match, and GetHashCode combines the same three, so equal
 * objects hash alike in sets and dictionaries.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgentModel.Model.DrugInfo
{
    public class PharmProductMapping
    {
        public string BizNo { get; set; }

        public string PharmCode { get; set; }

        public string ProductCode { get; set; }

        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime? 등록일 { get; set; } = DateTime.Now;

        protected bool Equals(PharmProductMapping other)
        {
            return BizNo == other.BizNo && PharmCode == other.PharmCode && ProductCode == other.ProductCode;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((PharmProductMapping) obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(BizNo, PharmCode, ProductCode);
        }
    }
}
