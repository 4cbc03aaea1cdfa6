/*
 * Input for the efficacy-text selector: a pharmacy-supplied HTML description, Korean and English
 * defaults, a localized variant, and the output language.
 */
using System;
using AgentModel.Model;
using AgentModel.Model.NamedPipe;

namespace AgentModel.ContentItemWashHandler.Extension
{
    public class Teoul효능설명
    {
        public String? 약국부가효능설명 { get; set; }
        public String? 약효설명 { get; set; }
        public String? 약효설명En { get; set; }
        public String? 약효설명Localized { get; set; }
        public TEXT_LANGUAGE TextLanguage { get; set; }


    }
}
