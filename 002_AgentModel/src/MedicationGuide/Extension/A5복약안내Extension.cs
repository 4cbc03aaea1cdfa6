/*
 * Builds the ordered A5 caution lines for a medication guide from candidate guide phrases, the
 * allowed categories, the output language and an optional pharmacy note. HandleA5주의사항 chooses one
 * of three sources. For a non-Korean language it uses localized or English phrase text ranked by
 * importance. For Korean with a pharmacy note it uses only that note. Otherwise it uses Korean
 * phrase text in registration order. Each branch passes its strings through ConvertCaution and
 * returns an already completed Task.
 */
using AgentModel.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using AgentModel.Model;
using AgentModel.Model.MedicationGuide;

namespace AgentModel.MedicationGuide.Extension
{
    public class A5복약안내Request
    {
        /// <summary>
        /// A guide passes only when its Category has a value contained here; left as the default
        /// empty list, both phrase branches return nothing.
        /// </summary>
        public List<Model.DrugInfo.복용시주의사항분류Category> AllowCatetories { get; set; } = new List<Model.DrugInfo.복용시주의사항분류Category>();

        public string 약국부가복약지도 { get; set; }

        public Model.NamedPipe.TEXT_LANGUAGE TextLanguage { get; set; }
        
        public System.Collections.Immutable.ImmutableHashSet<KoEnString> A5Guides {get;set;}
    }

    public static class A5복약안내Extension
    {
        public static Task<List<StringOrderPair>> HandleA5주의사항(this A5복약안내Request request)
        {
            // Language is tested first, so a non-Korean request never uses 약국부가복약지도. LINQ's Where
            // throws on a null source, so A5Guides must be set in this branch and in the last one.
            if(request.TextLanguage != Model.NamedPipe.TEXT_LANGUAGE.KOREAN)
            {
                // ERP에서 직접 넘어오는게 아니기 때문에 약국 부가복약지도도 국문으로 처리함
                var a5 = (request.A5Guides).Where(phase =>
                {
                    if (phase.Category.HasValue && request.AllowCatetories.Contains(phase.Category.Value))
                    {
                        return true;
                    }
                    return false;
                });

                // Keeps each phrase beside its chosen text so the sort can use it. Higher 중요도
                // comes first and a missing one comes last; ties go to the earlier RegisteredDate
                // (a missing date first), then Id. For example, importances 3, null, 5 come out as
                // 5, 3, null.
                var localizedText = a5.Select(phase =>
                                {
                                    // Localized text wins when it has non-whitespace content;
                                    // otherwise En is used, and pairs whose text is still blank
                                    // are dropped next.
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
                // In the Korean case the pharmacy note replaces the guide phrases entirely.
                return Task.FromResult(ParsingUtils.SplitAndReplaceCaution(request.약국부가복약지도).ConvertCaution());
            }
            else
            {
                var a5 = request.A5Guides.Where(phase =>
                {
                    if (phase.Category.HasValue && request.AllowCatetories.Contains(phase.Category.Value))
                    {
                        return true;
                    }
                    return false;
                });
                // Korean output ignores 중요도 and keeps blank Ko values. It is ordered only by
                // registration date, with missing dates first, then Id.
                var koText = a5.OrderBy(phase => phase.RegisteredDate ?? System.DateTime.MinValue)
                             .ThenBy(phase => phase.Id)
                             .Select(phase => phase.Ko)
                             .ToList();

                return Task.FromResult(koText.ConvertCaution());

            }
        }
    }
}
