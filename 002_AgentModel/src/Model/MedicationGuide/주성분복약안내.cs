/*
 * Two shapes of guidance data. 주성분복약안내 holds immutable sets of KoEnString A4 and A5 entries and of
 * 터울픽토그램 items. 주성분복약안내Work holds a 주성분코드 with single items and mutable lists of 터울복약안내A4,
 * 터울복약안내A5 and 터울픽토그램.
 */
using AgentModel.Model.DrugInfo;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace AgentModel.Model.MedicationGuide
{
    /// <summary>
    /// 메모리저장소에 생성되어 운영되는 용도
    /// </summary>
    public class 주성분복약안내
    {
        public ImmutableHashSet<KoEnString> A4 { get; set; }
        public ImmutableHashSet<KoEnString> A5 { get; set; }
        public ImmutableHashSet<터울픽토그램> Picto { get; set; }
    }

    public class 주성분복약안내Work
    {
        public string 주성분코드 { get; set; }
        public List<터울복약안내A4> A4s { get; set; }
        public 터울복약안내A4 A4 { get; set; }
        public 터울복약안내A5 A5 { get; set; }
        public List<터울복약안내A5> A5s { get; set; }
        public 터울픽토그램 Picto { get; set; }
        public List<터울픽토그램> Pictos { get; set; }
    }
}
