/*
 * Chooses the drug name to print for one prescription line. Non-Korean output uses the English
 * name with no marker stripping. Korean output prefers the ERP-supplied name and can remove
 * substitution markers.
 */
using AgentModel.Model.Enums;
using AgentModel.Model.NamedPipe;
using System;

namespace AgentModel.MedicationGuide.Extension
{
    public class Teoul의약품명Request
    {
        public string 약품명 { get; set; }
        public string 약품명En { get; set; }
        public string 약품명FromErp { get; set; }
        public TEXT_LANGUAGE TextLanguage { get; set; }
        public DisplayType 대체조제표시 { get; set; }
    }
    public static class Teoul의약품명Extension
    {
        public static string Handle(this Teoul의약품명Request request)
        {
			if(request.TextLanguage != TEXT_LANGUAGE.KOREAN)
			{
				// English name first, then the Korean name, then an empty string, so the result is
				// never null.
				return string.IsNullOrEmpty(request.약품명En) ? request.약품명 ?? "" : request.약품명En;
			}

			var result = string.IsNullOrEmpty(request.약품명FromErp) ? (request.약품명 ?? "") : request.약품명FromErp;
			// The full markers are replaced before their shorter tails, so "(대체조제)" is removed
			// whole rather than leaving a stray "(". Markers are stripped only when 대체조제표시 is 미표시.
			if (request.대체조제표시 == DisplayType.미표시)
			{
			//대체조제표시에 따른 약품명 치환
				result = result.Replace("(대체조제)", "")
						.Replace("대체조제)", "")
						.Replace("(대체)", "")
						.Replace("대체)", "")
						.Replace("(대)", "")
						.Replace("대)", "")
						.Replace("[대체]", "");
				}

			return result;
        }
    }
}
