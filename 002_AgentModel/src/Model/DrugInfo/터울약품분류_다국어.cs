using System.Runtime.CompilerServices;

namespace AgentModel.Model.DrugInfo
{
    /// <summary>
    /// 약품분류 다국어 컬럼.
    /// PK: (약품분류ID, 언어)
    /// </summary>
    public class 터울약품분류_다국어 : 터울PharmInfoBase
    {
        public int 약품분류ID { get; set; }
        public string 언어 { get; set; }
        public string? 약품분류 { get; set; }
    }
}
