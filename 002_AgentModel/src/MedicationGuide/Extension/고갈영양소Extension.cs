/*
 * Formats a comma-separated list of nutrients depleted by a drug as a short Korean string. It
 * honors an on/off flag, keeps only the first maxCount entries, and maps known English names to
 * Korean. Names it does not know are passed through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentModel.MedicationGuide.Extension
{
    public class 고갈영양소Request
    {
        public string 고갈영양소영문 { get; set; }
        public bool 고갈영양소출력여부 { get; set; }
        /// <summary>
        /// Defaults to 2; zero or a negative value makes Take yield nothing, so the result is an
        /// empty string.
        /// </summary>
        public int maxCount { get; set; } = 2;
    }
    public static class 고갈영양소Extension
    {
        /// <summary>
        /// Keys are matched exactly and case-sensitively, with the default string comparer, after
        /// trimming.
        /// </summary>
        static Dictionary<string, string> DepletionTranslated = new Dictionary<string, string>()
            {
                {"Zinc","아연"},
                {"Pyridoxine","비타민B6"},
                {"Biotin","비타민B7"},
                {"Magnesium","마그네슘"},
                {"Vitamin C","비타민C"},
                {"Niacin","비타민B3"},
                {"Calcium","칼슘"},
                {"Vitamin D","비타민D"},
                {"Probiotics","프로바이오틱스"},
                {"Folate","비타민B9"},
                {"Vitamin A","비타민A"},
                {"Iron","철분"},
                {"Selenium","셀레늄"},
                {"Glutathione","글루타티온"},
                {"Coenzyme Q10","코엔자임큐10"},
                {"Riboflavin","비타민B2"},
                {"Methylcobalamin","비타민B12"},
                {"Potassium","칼륨"},
                {"Melatonin","멜라토닌"},
                {"Beta-Carotene","베타-카로틴"},
                {"Thiamine","비타민B1"},
            };

        public static string Handle(this 고갈영양소Request request)
        {
            if (request.고갈영양소출력여부 == false)
            {
                return "";
            }

            if (string.IsNullOrEmpty(request.고갈영양소영문))
            {
                return "";
            }

            IEnumerable<string> Arr_IngredientsStr;
            // A single entry is not trimmed, so surrounding spaces stop it from matching a key.
            if (request.고갈영양소영문.Contains(",") == false)
            {
                Arr_IngredientsStr = (new List<string>() { request.고갈영양소영문 });
            }
            else
            {
                // Empty pieces, as in "Zinc,,Iron", stay in and count toward maxCount.
                Arr_IngredientsStr = request.고갈영양소영문.Split(',').Select(n => n.Trim());
            }

            var resultList = Arr_IngredientsStr.Take(request.maxCount).Select(n =>
            {
                if (DepletionTranslated.TryGetValue(n, out var actual))
                {
                    return actual;
                }
                else
                {
                    return n;
                }
            }).ToList();

            // Joined with a bare comma, so "Zinc, Iron, Calcium" with the default maxCount gives
            // "아연,철분".
            return string.Join(",", resultList);
        }
    }
}
