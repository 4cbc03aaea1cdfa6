using System.Runtime.CompilerServices;

namespace AgentModel.Model.DrugInfo
{
    /// <summary>
    /// 복약안내A4 다국어 컬럼.
    /// PK: (복약안내A4ID, 언어)
    /// </summary>
    public class 터울복약안내A4_다국어 : 터울PharmInfoBase
    {
        public int 복약안내A4ID { get; set; }

        /// <summary>ISO 639-1 (2자) 코드 — 예: "en", "id", "th", "vi"</summary>
        public string 언어 { get; set; }

        /// <summary>번역된 복약안내문</summary>
        public string? 복약안내문 { get; set; }

        /// <summary>언어별 분류</summary>
        public 복용시주의사항분류Category? 분류 { get; set; }

        /// <summary>중요도</summary>
        public double? 중요도 { get; set; }
    }
}
