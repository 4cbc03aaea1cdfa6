/*
 * Carries an advice header and body as two plain strings.
 */
namespace AgentModel.Model.MedicationGuide.PharmacistAdvice
{
    public class ResponsePharmacyAdvice
    {
        public string AdviceContents { get; set; }
        public string AdviceHeader { get; set; }
    }
}
