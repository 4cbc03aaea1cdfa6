/*
 * Splits caution text on <br> and newlines into lines, and turns up to the first three lines into
 * trimmed StringOrderPair titles with order 0.
 */
using AgentModel.Model.MedicationGuide;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentModel.Util
{
    public static class ParsingUtils
    {
        public static List<string> SplitAndReplaceCaution(string rawText) 
        {
            // Empty lines are dropped before "\r" is removed, so a line holding only "\r" remains
            // as an empty string.
            return rawText.Replace("<br>", "\n")
                .Split('\n')
                .Where(n => !string.IsNullOrEmpty(n))
                .Select(n => n.Replace("\r", "")).ToList();
        }

        public static List<StringOrderPair> ConvertCaution(this List<string> filtered) 
        {
            return filtered.Take(3)
                .Select(n => new StringOrderPair() { Title = n.Trim() ?? "", OrderNumber = 0 }).ToList();
        }
    }
}
