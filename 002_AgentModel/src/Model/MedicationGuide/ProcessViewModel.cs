/*
 * Bundles the inputs for one guide-building run: business number, drug-info options, the incoming
 * request, page limit, guide type and text language.
 */
using AgentModel.Api.Res;
using AgentModel.Model.NamedPipe;

namespace AgentModel.Model.MedicationGuide
{
    public class ProcessViewModel
    {
        public string BizNo { get; set; }
        public DrugInfoOptions DrugInfoOptions { get; set; }
        public RalvitraRequest RequestBody { get; set; }
        public int GetMaxPageCount { get; set; }
        public MedicationGuideType MedicationGuideType { get; set; }
        public TEXT_LANGUAGE TextLanguage { get; set; }
    }
}
