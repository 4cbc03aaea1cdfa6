/*
 * Normalizes dosage unit text from drug data into nine display words (매, 캡슐, 정, 포, 병, 개, mL, g,
 * 앰플) and formats numeric strings for printing. ConvertUnit is the core: it can pull the unit
 * field out of a pipe-separated record, then matches it exactly against alias lists in a fixed
 * order. IsValidUnit accepts only results that land in those lists. IsValid제형ToDisplay단위 tells by
 * dosage form whether a unit should be shown. All members are static and share only read-only
 * lists.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AgentModel.MedicationGuide
{
    public static class UnitConverter
    {
        /// <summary>
        /// Alias lists map each exact, case-sensitive spelling to the word used as the region's
        /// replacement; no spelling appears in two lists, so check order does not change results.
        /// </summary>
        private static readonly ICollection<string> To매 = new List<string>() { "㎠/1매", "cm/매", "㎠/매", "mm/매" };
        private static readonly ICollection<string> To캡슐 = new List<string>() { "C", "캅셀", "캡슐" };
        private static readonly ICollection<string> To정 = new List<string>() { "T", "정" };
        private static readonly ICollection<string> To포 = new List<string>() { "포", "g/1포", "ml/1포", "g/포", "mg/포", "mL/포" };
        private static readonly ICollection<string> To병 = new List<string>() { "병" };
        private static readonly ICollection<string> To개 = new List<string>() { "개", "mL/개" };
        private static readonly ICollection<string> ToMl = new List<string>() { "mL", "ml", "mL/병" };
        private static readonly ICollection<string> ToG = new List<string>() { "g", "g/백", "g/통" };
        private static readonly ICollection<string> To앰플 = new List<string>() { "앰플", "amp", "A" };

        /// <summary>
        /// Dosage forms for which no unit is displayed; matched by exact string.
        /// </summary>
        private static readonly ICollection<string> 단위생략제형 = new List<string>()
        {
            "가글액제",
            "겔제",
            "경피흡수제(패취제)",
            "관장제",
            "라카",
            "로션",
            "분무제",
            "샴푸",
            "안겔",
            "안연고",
            "에어로솔",
            "연고",
            "점안제",
            "크림",
            "페이스트",
            "플라스타",
            "흡입제",
            "액제",
        };

        /// <summary>
        /// True when the converted unit is one of the target words; ConvertUnit returns the target
        /// word, so for example "T" becomes "정" and "cm/매" becomes "매", and both pass.
        /// </summary>
        public static bool IsValidUnit(string source)
        {

            // Unknown units come back unchanged from ConvertUnit and fail here. For example, "kg"
            // gives false, and null or empty gives "", which also gives false.
            var 투여량단위 = ConvertUnit(source);
            if (투여량단위 == "매")
                return true;
            if (To캡슐.Contains(투여량단위))
                return true;
            if (To정.Contains(투여량단위))
                return true;
            if (To포.Contains(투여량단위))
                return true;
            if (To병.Contains(투여량단위))
                return true;
            if (To개.Contains(투여량단위))
                return true;
            if (ToMl.Contains(투여량단위))
                return true;
            if (ToG.Contains(투여량단위))
                return true;
            if (To앰플.Contains(투여량단위))
                return true;
            return false;
        }

        /// <summary>
        /// False only for an exact match in 단위생략제형; null or any unlisted form gives true.
        /// </summary>
        public static bool IsValid제형ToDisplay단위(string 제형)
        {
            if (단위생략제형.Contains(제형))
                return false;

            return true;
        }

        /// <summary>
        /// Returns "" for null or empty input; an unmatched unit is returned as extracted.
        /// </summary>
        public static string ConvertUnit(string source)
        {
            if (string.IsNullOrEmpty(source))
                return "";

            var sourceUnit = "";
            // A pipe-separated source is treated as a record whose fourth field is the unit.
            if (source.Contains('|'))
            {
                var arrSource = source.Split('|');
                // With four or fewer fields sourceUnit stays empty, and the method returns "".
                if (arrSource.Length > 4)
                    sourceUnit = arrSource[3];
            }
            else
            {
                sourceUnit = source;
            }
            
            #region 매
            // On an exact match, Replace turns the whole string into the target word, for example
            // "mm/매" into "매".
            foreach (string unit in To매)
            {
                if(sourceUnit == unit)
                {
                    return sourceUnit.Replace(unit, "매");
                }
            }
            #endregion

            #region 캡슐
            foreach (string unit in To캡슐)
            {
                if (sourceUnit == unit)
                {
                    return sourceUnit.Replace(unit, "캡슐");
                }
            }
            #endregion


            #region 정
            foreach (string unit in To정)
            {
                if (sourceUnit == unit)
                {
                    return sourceUnit.Replace(unit, "정");
                }
            }
            #endregion

            #region 포
            foreach (string unit in To포)
            {
                if (sourceUnit == unit)
                {
                    return sourceUnit.Replace(unit, "포");
                }
            }
            #endregion

            #region 병
            foreach (string unit in To병)
            {
                if (sourceUnit == unit)
                {
                    return sourceUnit.Replace(unit, "병");
                }
            }
            #endregion

            #region 개
            foreach (string unit in To개)
            {
                if (sourceUnit == unit)
                {
                    return sourceUnit.Replace(unit, "개");
                }
            }
            #endregion

            #region mL
            foreach (string unit in ToMl)
            {
                if (sourceUnit == unit)
                {
                    return sourceUnit.Replace(unit, "mL");
                }
            }
            #endregion

            #region g
            foreach (string unit in ToG)
            {
                if (sourceUnit == unit)
                {
                    return sourceUnit.Replace(unit, "g");
                }
            }
            #endregion

            #region 앰플
            foreach (string unit in To앰플)
            {
                if (sourceUnit == unit)
                {
                    return sourceUnit.Replace(unit, "앰플");
                }
            }
            #endregion

            // Reached when no list matched, including "t" in lower case, since comparison is
            // ordinal.
            return sourceUnit;
        }

        /// <summary>
        /// Drops any fractional part by splitting at the first dot: "12.7" gives "12". A
        /// non-numeric or empty integer part, as in ".5", parses to 0 and gives "0". Strings
        /// without a dot are returned as they are.
        /// </summary>
        public static string ConvertIntNumber(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";

            if (s.Contains("."))
            {
                int v;
                int.TryParse(s.Split('.')[0], out v);
                return v.ToString();
            }
            else
            {
                return s;
            }
        }

        /// <summary>
        /// "3.0" gives "3", "1.256" gives "1.25" (truncated, not rounded), and "1.2" gives "1.2".
        /// Unlike the ".0" branch, decimal.Parse throws on a malformed number.
        /// </summary>
        public static string ConvertNumber(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";

            // Only a trailing ".0" takes this branch, so "10.0" gives "10"; "1.50" goes to the
            // decimal branch and gives "1.5".
            if (s.EndsWith(".0"))
            {
                int v;
                // A failed parse leaves v at 0, so "x.0" gives "0".
                int.TryParse(s.Substring(0, s.Length - 2), out v);
                return v.ToString();
            }
            else if (s.Contains("."))
            {
                // Parses and prints with the invariant culture, so the dot is always the
                // decimal separator.
                return ((int)(decimal.Parse(s, CultureInfo.InvariantCulture) * 100) / 100.0).ToString(CultureInfo.InvariantCulture);

            }
            else
            {
                return s;
            }
        }
    }
}
