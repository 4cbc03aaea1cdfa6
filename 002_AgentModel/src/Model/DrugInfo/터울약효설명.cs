/*
 * Maps an efficacy description row, keyed by 약효설명ID, and inherits the 터울PharmInfoBase audit
 * fields.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace AgentModel.Model.DrugInfo
{
    public class 터울약효설명 : 터울PharmInfoBase
    {
        [Key]
        public int 약효설명ID { get; set; }

        public string 터울버전 { get; set; }
        public string EnglishText { get; set; }
    }
}
