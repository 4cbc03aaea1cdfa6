/*
 * Pairs a ProductCode with a DikCode plus audit data. Equality and hashing look only at the two
 * codes, so CreationDateTime, ModifiedBy and DataSource never affect whether two mappings match.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AgentModel.Model.DrugInfo
{
    public class ProductCodeDikMapping
    {
        public string ProductCode { get; set; }
        public string DikCode { get; set; }

        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}")]
        public DateTime? CreationDateTime { get; set; }

        public string ModifiedBy { get; set; }
        public ProductInfoDataSource? DataSource { get; set; }

        protected bool Equals(ProductCodeDikMapping other)
        {
            return ProductCode == other.ProductCode && DikCode == other.DikCode;
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((ProductCodeDikMapping)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A 17/31 mix. With both codes null the result is (527 + 0) * 31 + 0 = 16337. The
                // unchecked block lets the multiplications wrap instead of throwing in a checked
                // build.
                return ((17 * 31) + (ProductCode != null ? ProductCode.GetHashCode() : 0)) * 31 +
                       (DikCode != null ? DikCode.GetHashCode() : 0);
            }
        }
    }
}
