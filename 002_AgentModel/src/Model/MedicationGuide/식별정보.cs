/*
 * Groups pill identification text for the 앞 and 뒤 sides, giving each side a colour, a mark and a
 * mark code, with a DisplayType and TEXT_LANGUAGE for rendering.
 */
using AgentModel.Model.Enums;
using AgentModel.Model.NamedPipe;

namespace AgentModel.Model.MedicationGuide
{
    public class 식별정보
    {
        public DisplayType 약품식별문자 { get; set; }
        public TEXT_LANGUAGE TextLanguage { get; set; }
        public string 앞면색 { get; set; }
        public string 뒷면색 { get; set; }
        public string 앞식별표시 { get; set; }
        public string 뒤식별표시 { get; set; }
        public string 앞식별표시코드 { get; set; }
        public string 뒤식별표시코드 { get; set; }
    }
}
