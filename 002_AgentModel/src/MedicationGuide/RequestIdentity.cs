/*
 * Identifies a medication-guide request. ProductCode, EdiCode, PharmBizNo and the 터울Base64 flag
 * are required in object initializers. The pharmacy file name and drug image data are optional,
 * and the ERP kind defaults to SITEPREVIEW.
 */
using System;
using System.Text.Json;
using AgentModel.ContentItemWashHandler;
using AgentModel.ContentItemWashHandler.Extension;
using AgentModel.Model.NamedPipe;
using AgentModel.Util;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Newtonsoft.Json.Linq;

namespace AgentModel.MedicationGuide
{
    public class RequestIdentity
    {
        public required String ProductCode { get; set; }
        public required String EdiCode { get; set; }
        public required String PharmBizNo { get; set; }

        public required Boolean 터울Base64 { get; set; }

        public String? 약국Base64FileName { get; set; }

        public String? drugImageBase64 { get; set; }
        public ERP_KIND erpProgramKind { get; set; } = ERP_KIND.SITEPREVIEW;
    }

}
