using System;

using AgentModel.Model;
using AgentModel.Model.NamedPipe;

namespace AgentModel.ContentItemWashHandler.Extension
{
    /// <summary>
    /// Input for the ingredient list; either name may be null.
    /// </summary>
    public class Teoul성분약효
    {
        public String? 성분명 { get; set; }
        public String? 성분명En { get; set; }
        public TEXT_LANGUAGE TextLanguage { get; set; }
        public MedicationGuideType GuideType { get; set; }
    }
}
