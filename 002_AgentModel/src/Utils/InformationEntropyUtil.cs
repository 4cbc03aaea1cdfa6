/*
 * Cuts each comma-separated disease code to at most maxlength characters after removing spaces and
 * tabs. Blank entries are dropped, and the remaining codes are joined with commas; blank input
 * returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentModel.Utils
{
    public static class InformationEntropyUtil
    {
        public static string ReduceDiseaseCode(
            string diseaseCodeString,
            int maxlength = 3)
        {
            if(string.IsNullOrWhiteSpace(diseaseCodeString))
            {
                return string.Empty;
            }
            var diseaseCodeList = diseaseCodeString.Split(',');
            var reducedCodeList = new List<string>();
            foreach(var diseaseCode in diseaseCodeList)
            {
                if(string.IsNullOrWhiteSpace(diseaseCode) == false)
                {
                    var reducedCode = diseaseCode.Replace(" ", string.Empty);
                    reducedCode = reducedCode.Replace("\t", string.Empty);
                    // Example with maxlength 3: " A01.2, B20 ,,C" yields "A01", "B20" and "C",
                    // joined as "A01,B20,C".
                    if(reducedCode.Length <= maxlength)
                    {
                        reducedCodeList.Add(reducedCode);
                    }
                    else
                    {
                        reducedCodeList.Add(reducedCode.Substring(0, maxlength));
                    }
                    
                }
            }

            return string.Join(",", reducedCodeList);
        }
    }
}
