/*
 * Selects up to three textgram (pictogram) titles for a medication guide and trims them to fit the
 * layout. Handle takes the pharmacy set when it has entries and otherwise the default set. It
 * drops deleted entries and entries whose category, found from the first character of Code, is not
 * allowed. It then orders by OrderSeq and importance and keeps the first three. A character budget
 * applies last: 22 for the A5 family in any language, 50 for other non-Korean guides, and none for
 * other Korean guides.
 */
using AgentModel.Model.DrugInfo;
using AgentModel.Model.Enums;
using AgentModel.Model;
using AgentModel.Model.MedicationGuide;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AgentModel.Model.NamedPipe;

namespace AgentModel.MedicationGuide.Extension
{
    public class PictoRequest
    {
        public MedicationGuideType MedicationGuideType { get; set; }
        public TEXT_LANGUAGE TextLanguage { get; set; }
        public System.Collections.Immutable.ImmutableHashSet<Model.DrugInfo.터울픽토그램> Picto { get; set; }
        public System.Collections.Immutable.ImmutableHashSet<Model.DrugInfo.터울픽토그램> PharmacyPicto { get; set; }
        public List<Model.Enums.TextgramCategory> AllowCatetories { get; set; } = new List<Model.Enums.TextgramCategory>();
    }

    public static class PictoExtention
    {
        /// <summary>
        /// Running character limit for non-Korean textgrams on non-A5 guides; the first title is
        /// always kept, even when it is longer than this.
        /// </summary>
        public const int A4NonKoreanTextgramCharBudget = 50;


        public static Task<List<StringOrderPair>> Handle(this PictoRequest request)
        {
            // Empty pharmacy set falls back to Picto; if both are null the result is an empty
            // list.
            var pictoResult = ((request.PharmacyPicto?.Any() == true) ? request.PharmacyPicto : request.Picto) ?? System.Collections.Immutable.ImmutableHashSet<Model.DrugInfo.터울픽토그램>.Empty;

            var convertedPicto = pictoResult.Where(n =>
                {
                    // A null IsDeleted counts as not deleted.
                    if (n.IsDeleted == null || n.IsDeleted == false)
                    {
                        return request.AllowCatetories.Contains(GetCategory(n.Code));
                    }
                    return false;
                })
                .Select(n =>
                {
                    // 중요도 of exactly 1 sets Is; a missing 중요도 sorts as 0 and a missing OrderSeq as
                    // 0, so entries without OrderSeq come first.
                    return new StringOrderPair()
                    {
                        Title = request.TextLanguage == TEXT_LANGUAGE.KOREAN ? n.Title : n.EnglishText,
                        Is = n.중요도 == 1,
                        OrderNumber = n.중요도 ?? 0,
                        OrderSeq = n.OrderSeq ?? 0,
                    };
                })
                .OrderBy(n => n.OrderSeq)
                .ThenByDescending(n => n.OrderNumber)
                .Take(3)
                .ToList();

            var fiteredPicto = new List<StringOrderPair>();
            if (request.MedicationGuideType.IsA5())
            {
                // Here the running total includes the current title before the check, so a title
                // that makes it reach 22 is dropped. For example, lengths 10, 11, 5 give sums 10
                // and 21 (both kept), then 26, which stops the loop. A single title of 22 or more
                // yields an empty list.
                var sum = 0;
                foreach (var picto in convertedPicto)
                {
                    sum += picto.Title?.Length ?? 0;
                    if (sum >= 22)
                    {
                        break;
                    }
                    fiteredPicto.Add(picto);
                }
            }
            else if(request.TextLanguage != TEXT_LANGUAGE.KOREAN)
            {
                // A4 복약안내는 3개 초과부터 폰트 크기가 줄어들기 때문에 영문 텍스트그램은 50자 기준으로 잘라냄.
                // 방어 로직으로, 한 개의 텍스트그램 글자수가 50자보다 크다면 강제로 한 개 출력함
                var sum = 0;
                // Here the check comes before adding, and only once something is kept. For
                // example, lengths 30, 25 keep the first and stop at 55 > 50; a lone 60-character
                // title is still kept.
                foreach (var picto in convertedPicto)
                {
                    var len = picto.Title?.Length ?? 0;
                    if (fiteredPicto.Count > 0 && sum + len > A4NonKoreanTextgramCharBudget)
                    {
                        break;
                    }
                    sum += len;
                    fiteredPicto.Add(picto);
                }
            }
            else
            {
                // Korean non-A5 guides keep all selected entries, which is at most three.
                fiteredPicto = convertedPicto;
            }

            return Task.FromResult(fiteredPicto);
        }

        /// <summary>
        /// Looks up the category by the first character of code; Substring throws on a null or
        /// empty code. An unknown prefix yields the enum's default value, which passes the filter
        /// only if that value is in AllowCatetories.
        /// </summary>
        private static TextgramCategory GetCategory(string code)
        {
            // 텍스트그램과 픽토, A4, A5 공통의 category를 TextgramContent로 표시해줌
            DefaultTextgramCategory.CategoryDictionary.TryGetValue(code.Substring(0, 1), out var actual);
            return actual;
        }
    }
}
