/*
 * Parameters for a guide preview: a list of drug codes, null until set, and the PrintOptions to
 * apply.
 */
using AgentModel.Model.WebView2Message.vo;
using System.Collections.Generic;

namespace AgentModel.Model.WebView2Message.PostParam
{
    public class PreviewPrescriptionGuideParamType
    {
        public List<string> drugCodes { get; set; }
        public PrintOptions PreviewOptions { get; set; }
    }
}
