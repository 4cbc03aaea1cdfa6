/*
 * Chooses the drug-class text for one request and then cleans it. Non-Korean text takes
 * 약품분류Localized, or else 약품분류En. Korean text prefers 약국입력_약효분류 over 약품분류. A match on any
 * comma-separated 제외할단어 replaces the result with a fixed marker string. An empty result becomes an
 * unclassified label in the request language.
 */
using AgentModel.MedicationGuide;


namespace AgentModel.ContentItemWashHandler.Extension
{
    public static class Teoul분류RequestExtension
    {
        public static string Handle(this Teoul분류Request request)
        {
            string 약효분류Final = "";

            // 약효분류 결정: MED SL > Localized > EN
            if (request.TextLanguage != AgentModel.Model.NamedPipe.TEXT_LANGUAGE.KOREAN)
            {
                // IsNullOrWhiteSpace is used here, so a localized value made only of spaces falls
                // back to the English one, and a null English value becomes empty.
                약효분류Final = string.IsNullOrWhiteSpace(request.약품분류Localized)
                    ? request.약품분류En ?? ""
                    : request.약품분류Localized;
            }
            else if (!string.IsNullOrEmpty(request.약국입력_약효분류))
            {
                약효분류Final = request.약국입력_약효분류; // MED SL 저장 옵션에서 약국이 입력한 약효분류
            }
            else
            {
                약효분류Final = request.약품분류 ?? "";
            }

            // "제외할 단어" - 문자열 파싱 (쉼표 구분)
            if (!string.IsNullOrEmpty(request.제외할단어))
            {
                string[] excludedWords = request.제외할단어.Split(',');
                foreach (string item in excludedWords)
                {
                    // Empty pieces are skipped because Contains("") is always true. Pieces are not
                    // trimmed, so "a, b" looks for " b" with its leading space.
                    if (!string.IsNullOrEmpty(item) && 약효분류Final.Contains(item))
                    {
                        약효분류Final = "%nbsp;";
                        break;
                    }
                }
            }

            if (string.IsNullOrEmpty(약효분류Final))
            {
                return request.TextLanguage != AgentModel.Model.NamedPipe.TEXT_LANGUAGE.KOREAN ? "Unclassified" : "분류미확인";
            }

            return 약효분류Final;
        }
    }

    public class Teoul분류Request
    {
        public string 약국입력_약효분류 { get; set; }
        public string 약품분류 { get; set; }
        public string 약품분류En { get; set; }
        public string 약품분류Localized { get; set; }
        public string 제외할단어 { get; set; }
        public AgentModel.Model.NamedPipe.TEXT_LANGUAGE TextLanguage { get; set; }
    }
}
