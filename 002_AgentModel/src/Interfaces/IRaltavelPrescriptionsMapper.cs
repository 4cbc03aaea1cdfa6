using System.Collections.Generic;
using System.Threading.Tasks;
using AgentModel.Model;
using AgentModel.Model.MedicationGuide;

namespace AgentModel.Interfaces
{
    public interface IRaltavelPrescriptionsMapper
    {
        Task<List<PrescriptionInfoDto>> GetPrescriptions(PrescriptionsRequest request);
    }
}
