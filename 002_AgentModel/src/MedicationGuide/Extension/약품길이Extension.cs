/*
 * Picks the drug length text: 터울약품길이 when non-empty, otherwise 약정원식별_약품길이, which may itself be
 * null.
 */
namespace AgentModel.MedicationGuide.Extension
{
    public class 약품길이
    {
        // 정원식별 용어운룰상 터울약품길이가 1순위
        public string 터울약품길이 { get; set; }
        public string 약정원식별_약품길이 { get; set; }
    }
    public static class 약품길이Extension
    {
        public static string Handle(this 약품길이 request)
        {
            if (!string.IsNullOrEmpty(request.터울약품길이))
            {
                return request.터울약품길이;
            }
            return request.약정원식별_약품길이;
        }
    }
}
