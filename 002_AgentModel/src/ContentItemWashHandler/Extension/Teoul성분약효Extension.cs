/*
 * Turns an ingredient request into display strings. Handle picks the Korean or English ingredient
 * text, splits it on commas and trims each item. It then asks GetSuffix whether an item should be
 * tagged with a count of the remaining items, based on the guide layout and language. Split and
 * GetSuffix share no state and depend only on their arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;
using AgentModel.Model;
using AgentModel.Model.NamedPipe;
using AgentModel.Util;
using System.Runtime;

namespace AgentModel.ContentItemWashHandler.Extension
{
    public static class Teoul성분약효Extension
    {
        public static readonly char 성분_SEPARATOR = ',';

        public static List<String> Handle(this Teoul성분약효 request)
        {
            if (request == null) return new List<string>();

            // Non-Korean output cuts the English text at "<br/>" and keeps at most the first two
            // segments, joined with ", ". The comma split below then breaks them apart again,
            // along with any commas already inside a segment.
            String 성분 = request.TextLanguage == TEXT_LANGUAGE.KO ?
                request.성분명 :
                string.IsNullOrEmpty(request.성분명En) ?
                "" :
                 String.Join(", ", request.성분명En.Split(new[] { "<br/>" }, StringSplitOptions.RemoveEmptyEntries).Take(2));

            // A null Korean name or an empty English name ends here with an empty list.
            if (string.IsNullOrEmpty(성분)) return new List<string>();

            // The HashSet drops repeated strings, so the count in a suffix can exceed the number
            // of strings returned.
            var data = new HashSet<string>();

            var items = Split(성분);
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var suffix = GetSuffix(items, i, request.GuideType, request.TextLanguage);
                data.Add(!string.IsNullOrEmpty(suffix) ? $"{item} {suffix}" : item ?? "");
            }
            return new List<string>(data);
        }

        private static List<String> Split(String rawText)
        {
            var items = new List<string>();
            if (!String.IsNullOrEmpty(rawText))
                items.AddRange(rawText.Split(성분_SEPARATOR).Select(item => item.Trim()));
            return items;
        }

        /// <summary>
        /// Only index 1 ever gets a suffix. A5_BOX counts every item but the first: KO
        /// ["A","B","C"] gives "B 외 2". Other layouts need at least three items and count past the
        /// first two, so the same input gives "B 외 1" and two items get no suffix. English uses
        /// "and N more" with the same counts.
        /// </summary>
        private static String GetSuffix(List<String> infos, int i, MedicationGuideType guideType, TEXT_LANGUAGE textLanguage)
        {

            if (guideType == MedicationGuideType.A5_BOX)
            {
                if (textLanguage == TEXT_LANGUAGE.KO)
                {
                    if (infos.Count <= 1 || i != 1)
                        return "";
                    return $"외 {infos.Count - 1}";

                }
                else
                {
                    if (infos.Count <= 1 || i != 1)
                        return "";
                    return $"and {infos.Count - 1} more";

                }
            }
            else
            {
                if (textLanguage == TEXT_LANGUAGE.KO)
                {
                    if (infos.Count <= 2 || i != 1)
                        return "";
                    return $"외 {infos.Count - 2}";
                }
                else
                {
                    if (infos.Count <= 2 || i != 1)
                        return "";
                    return $"and {infos.Count - 2} more";
                }
            }
        }
    }
}
