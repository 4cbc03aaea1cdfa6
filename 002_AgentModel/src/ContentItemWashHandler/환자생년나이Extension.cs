/*
 * Appends 년생 to birthYear unchanged; a null birthYear gives just 년생.
 */
using AgentModel.MedicationGuide;

namespace AgentModel.ContentItemWashHandler
{
    public static class 환자생년나이Extension
    {
        public static string Handle(this 환자생년나이 request)
        {
            return request.birthYear + "년생";
        }
    }

    public class 환자생년나이
    {
        public string birthYear { get; set; }
    }
}
