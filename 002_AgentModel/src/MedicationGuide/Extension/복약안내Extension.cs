using AgentModel.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using AgentModel.Model;
using AgentModel.Model.MedicationGuide;

namespace AgentModel.MedicationGuide.Extension
{
    /// <summary>
    /// Input for the cautions on A4 sheets.
    /// </summary>
    public class A4복약안내Request
    {
        public List<Model.DrugInfo.복용시주의사항분류Category> AllowCatetories { get; set; } = new List<Model.DrugInfo.복용시주의사항분류Category>();

        public string 약국부가복약지도 { get; set; }

        public Model.NamedPipe.TEXT_LANGUAGE TextLanguage { get; set; }
        
        public System.Collections.Immutable.ImmutableHashSet<KoEnString> A4Guides { get; set; }
    }

    public static class 복약안내Extension
    {
        /// <summary>
        /// For a non-Korean sheet, allowed guides are sorted by 중요도 descending, with a missing
        /// value last, then by registration date and Id. Each uses its localized text, falling back
        /// to English, and entries with blank text are dropped. For a Korean sheet, a non-empty
        /// pharmacy note replaces the guides entirely.
        /// </summary>
        public static Task<List<StringOrderPair>> HandleA4주의사항(this A4복약안내Request request)
        {
            if(request.TextLanguage != Model.NamedPipe.TEXT_LANGUAGE.KOREAN)
            {
                // ERP에서 직접 넘어오는게 아니기 때문에 약국 부가복약지도도 국문으로 처리함
                var a4 = request.A4Guides.Where(phase =>
                {
                    // A guide with no category is never shown, and an empty AllowCatetories hides
                    // every guide.
                    if (phase.Category.HasValue && request.AllowCatetories.Contains(phase.Category.Value))
                    {
                        return true;
                    }
                    return false;
                });
                var localizedText = a4.Select(phase =>
                                {
                                    if (!string.IsNullOrWhiteSpace(phase.Localized))
                                    {
                                        return (phase, text: phase.Localized);
                                    }
                                    else
                                    {
                                        return (phase, text: phase.En);
                                    }
                                })
                                    .Where(a => !string.IsNullOrWhiteSpace(a.text))
                                    .OrderByDescending(a => a.phase.중요도 ?? double.MinValue)
                                    .ThenBy(a => a.phase.RegisteredDate ?? System.DateTime.MinValue)
                                    .ThenBy(a => a.phase.Id)
                                    .Select(a => a.text)
                                    .ToList();
                return Task.FromResult(localizedText.ConvertCaution());
            }
            else if(!string.IsNullOrEmpty(request.약국부가복약지도))
            {
                return Task.FromResult(ParsingUtils.SplitAndReplaceCaution(request.약국부가복약지도).ConvertCaution());
            }
            else
            {
                var a4 = request.A4Guides.Where(phase =>
                {
                    if (phase.Category.HasValue && request.AllowCatetories.Contains(phase.Category.Value))
                    {
                        return true;
                    }
                    return false;
                });
                // Korean guides ignore 중요도 and keep registration order; blank Ko text is not
                // filtered out here.
                var koText = a4.OrderBy(phase => phase.RegisteredDate ?? System.DateTime.MinValue)
                             .ThenBy(phase => phase.Id)
                             .Select(phase => phase.Ko)
                             .ToList();

                return Task.FromResult(koText.ConvertCaution());

            }
        }
    }
}
