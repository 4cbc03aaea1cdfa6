/*
 * Builds the language choices for a dropdown. GetOptions asks the drug-info database context for
 * its language codes and hands them to Build. Build turns each code into a LanguageOptionItem
 * holding the normalized code, a native display name from GetNativeName and the matching
 * TEXT_LANGUAGE value. Korean is always the first entry, so the result has at least one item even
 * when the context is null or the query throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AgentModel.Model.DrugInfo.DBContext;
using AgentModel.Model.NamedPipe;
using NLog;

namespace AgentModel.Services
{
    /// <summary>
    /// One dropdown entry: Code is the trimmed lowercase code, DisplayName comes from
    /// GetNativeName, and Language is the parsed enum value.
    /// </summary>
    public class LanguageOptionItem
    {
        public string Code { get; set; }

        public string DisplayName { get; set; }

        public TEXT_LANGUAGE Language { get; set; }
    }

    public static class LanguageOptionProvider
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null context skips the query. An exception from the query is only logged, so Build
        /// then receives an empty list and returns just the Korean entry.
        /// </summary>
        public static List<LanguageOptionItem> GetOptions(DrugInfoDBContext drugInfoDbContext)
        {
            List<string> dbLanguageCodes = new List<string>();
            try
            {
                if(drugInfoDbContext != null)
                {
                    dbLanguageCodes = drugInfoDbContext.GetSupportedLanguageCodes();
                }
            }
            catch(Exception e)
            {
                logger.Warn("[다국어] 언어 목록 조회 실패 → 한국어만 노출: " + e.Message);
            }

            return Build(dbLanguageCodes);
        }

        public static List<LanguageOptionItem> Build(IEnumerable<string> languageCodes)
        {
            List<LanguageOptionItem> result = new List<LanguageOptionItem>();

            // 기준 언어(ko)는 항상 최상단에 위치
            result.Add(new LanguageOptionItem()
            {
                Code = TEXT_LANGUAGE.ko.ToString(),
                DisplayName = GetNativeName(TEXT_LANGUAGE.ko.ToString()),
                Language = TEXT_LANGUAGE.ko
            });

            if(languageCodes == null)
            {
                return result;
            }

            // Example: [" EN", "ja", "", "KO", "de", "en"] becomes en, ja, ko, de after trimming,
            // lowercasing and Distinct, then SortRank and name order give ko, en, de, ja.
            var normalized = languageCodes
                .Where(c => string.IsNullOrWhiteSpace(c) == false)
                .Select(c => c.Trim().ToLowerInvariant())
                .Distinct()
                .OrderBy(c => SortRank(c))
                .ThenBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The list is already distinct, so the Any check below can only skip "ko". The enum
            // parse ignores case and also accepts a numeric string, giving the enum value with
            // that number.
            foreach(string code in normalized)
            {
                // 이미 ko 는 상단에 넣었으므로 중복 방지
                if(result.Any(n => n.Code == code))
                {
                    continue;
                }

                if(Enum.TryParse(code, true, out TEXT_LANGUAGE lang) == false)
                {
                    // TEXT_LANGUAGE 에 정의되지 않은 코드는 경고를 남기고 드롭다운에서 제외한다.
                    logger.Warn("[다국어] DB 언어 '" + code + "' 는 TEXT_LANGUAGE 에 정의되지 않아 드롭다운에서 제외합니다.");
                    continue;
                }

                result.Add(new LanguageOptionItem()
                {
                    Code = code,
                    DisplayName = GetNativeName(code),
                    Language = lang
                });
            }

            return result;
        }

        /// <summary>
        /// Gives ko rank 0, en rank 1 and every other code rank 2; Build sorts codes of equal rank
        /// alphabetically.
        /// </summary>
        private static int SortRank(string code)
        {
            if(code == TEXT_LANGUAGE.ko.ToString())
            {
                return 0;
            }

            if(code == TEXT_LANGUAGE.en.ToString())
            {
                return 1;
            }

            return 2;
        }

        /// <summary>
        /// 언어 코드를 해당 언어의 자국어 표기 문자열로 변환합니다.
        /// </summary>
        /// <remarks>
        /// 코드 문자열로 GetCultureInfo(string)을 호출하여 NativeName을 얻습니다.
        /// 사용자 정의 컬처이거나 알 수 없는 코드이면 대문자 코드를 반환합니다.
        /// </remarks>
        public static string GetNativeName(string code)
        {
            // Blank input, null included, is returned unchanged without a culture lookup.
            if(string.IsNullOrWhiteSpace(code))
            {
                return code;
            }

            try
            {
                // The lookup uses the trimmed code, but every fallback below upper-cases the
                // untrimmed input.
                var culture = System.Globalization.CultureInfo.GetCultureInfo(code.Trim());

                // 사용자 정의 컬처는 대문자 코드로 폴백합니다.
                if((culture.CultureTypes & CultureTypes.UserCustomCulture) != 0) 
                {
                    return code.ToUpperInvariant();
                }

                // Example: "fr" has the native name "français", which is returned as "Français";
                // scripts without letter case, such as Korean, come back unchanged.
                string nativeName = culture.NativeName;
                if(string.IsNullOrWhiteSpace(nativeName))
                {
                    return code.ToUpperInvariant();
                }

                // 첫 글자만 대문자로 보정
                return char.ToUpper(nativeName[0], CultureInfo.InvariantCulture) + nativeName.Substring(1);
            }
            catch(CultureNotFoundException)
            {
                // 알 수 없는 코드는 대문자 코드 노출.
                return code.ToUpperInvariant();
            }
        }
    }
}
