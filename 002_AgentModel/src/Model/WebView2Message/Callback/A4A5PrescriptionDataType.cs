/*
 * Groups a header summary, a pill list, prescription summaries and a medication expiration date
 * stored as a string. Both lists start as null rather than empty, so readers must check them
 * before iterating.
 */
using AgentModel.Model.MedicationGuide;
using AgentModel.Model.WebView2Message.vo;
using System.Collections.Generic;

namespace AgentModel.Model.WebView2Message.Callback
{
    public class A4A5PrescriptionDataType
    {
        public A4ContentsHeaderSummary A4ContentsHeaderSummary { get; set; }
        public List<PillType> Pills { get; set; } = null;
        public List<PrescriptionSummaryViewModel> 처방전요약s { get; set; } = null;
        public string MedicationExpirationDate { get; set; } = null;
    }
}
