using System.Runtime.CompilerServices;

namespace AgentModel.Model.DrugInfo
{
    /// <summary>
    /// 복약안내A5 다국어 컬럼.
    /// PK: (복약안내A5ID, 언어)
    /// </summary>
    public class 터울복약안내A5_다국어 : 터울PharmInfoBase
    {
        public int 복약안내A5ID { get; set; }
        public string 언어 { get; set; }
        public string? 복약안내문 { get; set; }
        public 복용시주의사항분류Category? 분류 { get; set; }
        public double? 중요도 { get; set; }
    }
}
