using System.Runtime.CompilerServices;

namespace AgentModel.Model.DrugInfo
{
    /// <summary>
    /// 약효설명 다국어 컬럼.
    /// PK: (약효설명ID, 언어)
    /// </summary>
    public class 터울약효설명_다국어 : 터울PharmInfoBase
    {
        public int 약효설명ID { get; set; }
        public string 언어 { get; set; }
        public string? 약효설명 { get; set; }
    }
}
